using System;
using System.IO;

/// <summary>
/// Reads a CSV file line by line into a caller-supplied array; dispose it to close the file.
/// </summary>
public class CSVReader : IDisposable
{
	private StreamReader reader;

	public CSVReader(string path)
	{
		FileStream fileStream = File.Open (path, FileMode.Open, FileAccess.Read);
		BufferedStream bufferedStream = new BufferedStream (fileStream);

		reader = new StreamReader (bufferedStream);
	}

	/// <summary>
	/// Returns false at end of file. posts must have room for every field in the line, or an
	/// IndexOutOfRangeException is thrown.
	/// </summary>
	public bool ReadNextLine(string[] posts)
	{
		string line = reader.ReadLine();

		if( line == null )
		{
			return false;
		}

		SplitPosts(line,posts);

		return true;
	}

	/// <summary>
	/// A quote starts the field again just after itself, so quote characters are never copied.
	/// Commas inside quotes stay in the text. Example: a,"b,c" gives a and b,c.
	/// </summary>
	private static void SplitPosts(string text,string[] posts)
	{
		bool insideQuotes = false;
		int numCharsInPost = 0;
		int postsCount = 0;
		int postStart = 0;

		for(int i = 0;i < text.Length;i++)
		{
			if(text[i] == ',' && !insideQuotes)
			{
				posts[postsCount] = text.Substring(postStart,numCharsInPost);
				postsCount++;

				postStart = i + 1;
				numCharsInPost = 0;
			}
			else if( text[i] == '"' )
			{
				if( !insideQuotes )
				{
					postStart = i + 1;
					numCharsInPost = 0;
				}

				insideQuotes = !insideQuotes;
			}
			else
			{
				numCharsInPost++;
			}
		}

		posts[postsCount] = text.Substring(postStart,numCharsInPost);
		postsCount++;
	}

	public void Close()
	{
		reader.Close();
	}

	private bool disposed = false;

	protected virtual void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				if (reader != null)
				{
					reader.Dispose();
				}
			}

			disposed = true;
		}
	}

	public void Dispose()
	{
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}
}

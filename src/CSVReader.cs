using System;
using System.IO;
using System.Text;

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
	/// An opening quote starts the field again just after itself, and inside quotes a doubled
	/// quote gives one quote character; no other quote character is copied.
	/// Commas inside quotes stay in the text. Example: a,"b,c" gives a and b,c.
	/// </summary>
	private static void SplitPosts(string text,string[] posts)
	{
		bool insideQuotes = false;
		StringBuilder post = new StringBuilder();
		int postsCount = 0;

		for(int i = 0;i < text.Length;i++)
		{
			if(text[i] == ',' && !insideQuotes)
			{
				posts[postsCount] = post.ToString();
				postsCount++;

				post.Length = 0;
			}
			else if( text[i] == '"' )
			{
				if( insideQuotes && i + 1 < text.Length && text[i + 1] == '"' )
				{
					post.Append('"');
					i++;
					continue;
				}

				if( !insideQuotes )
				{
					post.Length = 0;
				}

				insideQuotes = !insideQuotes;
			}
			else
			{
				post.Append(text[i]);
			}
		}

		posts[postsCount] = post.ToString();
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

using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Where the game keeps its files. Content shipped with the game is read from the streaming
/// assets folder; the player's files live under the persistent data folder, and throw-away files
/// under the cache folder. The folders that callers write into are created on first use.
/// </summary>
public static class Paths
{
	private const string tempFolderName = "tmp";
	private const string tempFileExtension = ".tmp";
	private static readonly char[] invalidFileNameChars =
		"\\/:*?\"<>|".ToCharArray().Concat(Path.GetInvalidFileNameChars()).Distinct().ToArray();

	/// <summary>
	/// The installed application itself (the package file on a device).
	/// </summary>
	public static string AppDataPath
	{
		get { return Application.dataPath; }
	}

	public static string AppTemporaryDataPath
	{
		get { return CreateIfMissing(Application.temporaryCachePath); }
	}

	/// <summary>
	/// The content that InstallAssets extracts from the package's assets/ folder.
	/// </summary>
	public static string AppContentDataPath
	{
		get { return Combine(AppTemporaryDataPath, "assets"); }
	}

	public static Uri AppContentDataUri
	{
		get { return new Uri(Path.GetFullPath(AppContentDataPath)); }
	}

	public static string DocumentsPath
	{
		get { return CreateIfMissing(Application.persistentDataPath); }
	}

	public static string HomePath
	{
		get { return CreateIfMissing(Application.persistentDataPath); }
	}

	public static string DownloadedTracksPath
	{
		get { return CreateIfMissing(Combine(DocumentsPath, "DownloadedTracks")); }
	}

	public static string AssetBundlesPath
	{
		get { return CreateIfMissing(Combine(DocumentsPath, "AssetBundles")); }
	}

	public static string UserReplaysPath
	{
		get { return Combine(DocumentsPath, "Replays"); }
	}

	public static string SocialPicturesPath
	{
		get { return CreateIfMissing(SocialPicturesPathNoCreate); }
	}

	public static string SocialPicturesPathNoCreate
	{
		get { return Combine(Application.temporaryCachePath, "SocialPictures"); }
	}

	private static string TempFolderPath
	{
		get { return CreateIfMissing(Combine(AppTemporaryDataPath, tempFolderName)); }
	}

	public static string Combine(params string[] parts)
	{
		return Path.Combine(parts);
	}

	/// <summary>
	/// Creates a new empty file with a unique name in the game's temp folder and returns its path.
	/// </summary>
	public static string CreateTempFile()
	{
		string path = Combine(TempFolderPath, Guid.NewGuid().ToString("N") + tempFileExtension);
		File.Create(path).Dispose();
		return path;
	}

	/// <summary>
	/// Deletes a file or folder if it exists. Failures are logged, never thrown.
	/// </summary>
	public static void DeleteSafely(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return;
		}
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			else if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
		}
		catch (Exception e)
		{
			Debug.LogWarning("Could not delete " + path + ": " + e.Message);
		}
	}

	/// <summary>
	/// Removes the files CreateTempFile made in earlier runs. Called at start-up, before any temp
	/// file of this run exists.
	/// </summary>
	public static void ClearOldTempFiles()
	{
		foreach (string file in Directory.GetFiles(TempFolderPath))
		{
			DeleteSafely(file);
		}
	}

	/// <summary>
	/// Removes temp files that older versions left directly in the cache folder.
	/// </summary>
	public static void RemoveOldTempFolderFiles()
	{
		foreach (string file in Directory.GetFiles(AppTemporaryDataPath, "*" + tempFileExtension))
		{
			DeleteSafely(file);
		}
	}

	/// <summary>
	/// Drops every character that is not allowed in a file name on any of the game's platforms.
	/// </summary>
	public static string RemoveInvalidCharacters(string fileName)
	{
		if (fileName == null)
		{
			return null;
		}
		return new string(fileName.Where(c => Array.IndexOf(invalidFileNameChars, c) < 0).ToArray());
	}

	private static string CreateIfMissing(string path)
	{
		if (!Directory.Exists(path))
		{
			Directory.CreateDirectory(path);
		}
		return path;
	}
}

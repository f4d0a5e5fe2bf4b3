using System;
using System.IO;

/// <summary>
/// A file stream that writes beside its target and puts the finished file in place when it is
/// disposed, so a crash mid-write never leaves a half-written target behind.
/// </summary>
public class AtomicFileWriter : FileStream
{
	private readonly string targetPath;
	private readonly string writePath;
	private bool committed;

	private AtomicFileWriter(string targetPath, string writePath)
		: base(writePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None)
	{
		this.targetPath = targetPath;
		this.writePath = writePath;
	}

	public static AtomicFileWriter Open(string path)
	{
		string fullPath = Path.GetFullPath(path);
		string directory = Path.GetDirectoryName(fullPath);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}
		return new AtomicFileWriter(fullPath, fullPath + "." + Guid.NewGuid().ToString("N") + ".writing");
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing && !committed)
		{
			committed = true;
			File.Move(writePath, targetPath, true);
		}
	}
}

using ICSharpCode.SharpZipLib.Core;

namespace Drasania.ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// This delegate is used to handle failures that occur when scanning a directory tree.
	/// </summary>
	public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);
	/// <summary>
	/// This delegate is used to handle failures that occur when scanning a file.
	/// </summary>
	public delegate void FileFailureHandler (object sender, ScanFailureEventArgs e);
	/// <summary>
	/// This delegate is invoked before starting to process a directory.
	/// </summary>
	public delegate void ProcessDirectoryHandler(object sender, DirectoryEventArgs e);
	/// <summary>
	/// This delegate is invoked before starting to process a file.
	/// </summary>
	public delegate void ProcessFileHandler (object sender, ScanEventArgs e);
	/// <summary>
	/// The delegate invoked when a processing operation is completed.
	/// </summary>
	public delegate void CompletedFileHandler (object sender, ScanEventArgs e);
	/// <summary>
	/// This delegate is invoked during processing to indicate progress.
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);
}

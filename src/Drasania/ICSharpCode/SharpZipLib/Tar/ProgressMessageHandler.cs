using ICSharpCode.SharpZipLib.Tar;

namespace Drasania.ICSharpCode.SharpZipLib.Tar
{
	/// <summary>
	/// Used to report progress of tar archive operations.
	/// </summary>
	public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}

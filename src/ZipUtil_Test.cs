/*
 * Round-trips a short text through ZipUtil's Compress/Decompress and PackFile/UnpackFile, writing
 * through an atomic file writer into a temporary file and reading it back to compare byte by byte.
 */
using System.IO;
using System.Text;
using System.Security;

using t=System.Threading;

public class ZipUtil_Test : SharpUnit.TestCase
{
	ASCIIEncoding encoding;

	public ZipUtil_Test() {}
	
	public override void SetUp() {
		encoding = new ASCIIEncoding();
	}
	
	public override void TearDown() {
		encoding = null;
	}
	
	[SharpUnit.UnitTest]
	public void TestCompression() {
		byte[] buffer = encoding.GetBytes("This is a test");
		string file = Paths.CreateTempFile();
		using (MemoryStream input = new MemoryStream(buffer)) {
			using (MemoryStream result = new MemoryStream()) {
				bool success = true;
				// The reading block comes after the writer's using block has disposed it, so the
				// file is read only once writing has ended.
				using (AtomicFileWriter output = AtomicFileWriter.Open(file)) {
					success = ZipUtil.Compress("test", (Stream)input, (Stream)output);
				}
				SharpUnit.Assert.True(success, "Compression failed");
				using (FileStream unpackInput = File.OpenRead(file)) {
					success = ZipUtil.Decompress("test", unpackInput, result);
				}
				SharpUnit.Assert.True(success, "Decompression failed");
				// GetBuffer can return a backing array longer than the data written, so only the
				// first 14 input bytes are compared.
				byte[] resulArray = result.GetBuffer();
				for (int i = 0; i < buffer.Length; ++i) {
					byte b = buffer[i];
					byte compared = resulArray[i];
					SharpUnit.Assert.Equal(b, compared, "element " + i + " didn't match, wants " + b + " got " + compared);
				}
			}
		}
		// The temporary file is removed after both streams are closed.
		File.Delete(file);
	}

	[SharpUnit.UnitTest]
	public void TestPacking() {
		byte[] buffer = encoding.GetBytes("This is a test");
		string file = Paths.CreateTempFile();
		using (MemoryStream input = new MemoryStream(buffer)) {
			using (MemoryStream result = new MemoryStream()) {
				bool success = true;
				using (AtomicFileWriter output = AtomicFileWriter.Open(file)) {
					// Same round trip as above, but through the pack and unpack entry points, both
					// given the same "test" name.
					success = ZipUtil.PackFile("test", (Stream)input, (Stream)output);
				}
				SharpUnit.Assert.True(success, "Packing failed");
				using (FileStream unpackInput = File.OpenRead(file)) {
					success = ZipUtil.UnpackFile("test", (Stream)unpackInput, (Stream)result);
				}
				SharpUnit.Assert.True(success, "Unpacking failed");
				byte[] resulArray = result.GetBuffer();
				for (int i = 0; i < buffer.Length; ++i) {
					byte b = buffer[i];
					byte compared = resulArray[i];
					SharpUnit.Assert.Equal(b, compared, "element " + i + " didn't match, wants " + b + " got " + compared);
				}
			}
		}
		File.Delete(file);
	}
}

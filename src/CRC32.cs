using System.IO;

/// <summary>
/// The CRC-32 that zip archives store (polynomial 0xEDB88320), returned as an int.
/// </summary>
public static class CRC32
{
	private static readonly uint[] table = CreateTable();

	private static uint[] CreateTable()
	{
		var result = new uint[256];
		for (uint i = 0; i < 256; i++)
		{
			uint c = i;
			for (int k = 0; k < 8; k++)
			{
				c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			}
			result[i] = c;
		}
		return result;
	}

	/// <summary>
	/// The checksum of the stream from its position to its end.
	/// </summary>
	public static int Compute(Stream stream)
	{
		uint crc = 0xFFFFFFFFu;
		var buffer = new byte[0x4000];
		int n;
		while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
		{
			for (int i = 0; i < n; i++)
			{
				crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
			}
		}
		return unchecked((int)(crc ^ 0xFFFFFFFFu));
	}
}

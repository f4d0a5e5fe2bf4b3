using System.IO;

/// <summary>
/// Reads ints in the byte order opposite to BinaryReader's: the .trk loaders fall back to it for
/// track files written on a machine of the other byte order.
/// </summary>
public class LittleEndianBinaryReader : BinaryReader
{
	public LittleEndianBinaryReader(Stream input) : base(input)
	{
	}

	public override int ReadInt32()
	{
		byte[] bytes = ReadBytes(4);
		if (bytes.Length < 4)
		{
			throw new EndOfStreamException();
		}
		return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
	}
}

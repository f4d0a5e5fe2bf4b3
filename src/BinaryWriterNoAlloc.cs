using System.IO;

/// <summary>
/// A BinaryWriter whose int writes go through one reused buffer instead of a new one per call.
/// The bytes are the same little-endian ones BinaryWriter writes, so BinaryReader reads them back.
/// </summary>
public class BinaryWriterNoAlloc : BinaryWriter
{
	private readonly byte[] buffer = new byte[4];

	public BinaryWriterNoAlloc(Stream output) : base(output)
	{
	}

	public override void Write(int value)
	{
		buffer[0] = (byte)value;
		buffer[1] = (byte)(value >> 8);
		buffer[2] = (byte)(value >> 16);
		buffer[3] = (byte)(value >> 24);
		OutStream.Write(buffer, 0, 4);
	}
}

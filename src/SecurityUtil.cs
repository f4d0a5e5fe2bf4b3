using System;
using System.IO;

/// <summary>
/// Light protection for the game's archives: they are zips with the password GetPassword, and
/// FastEncrypt then writes a 3-byte marker followed by every byte XORed with 0xA5. FastDecrypt
/// undoes that; data without the marker is passed through as it is, so plain files still load.
/// </summary>
public static class SecurityUtil
{
	private const byte key = 0xA5;
	private static readonly byte[] marker = { 0x58, 0x52, 0x01 };

	public static string GetPassword()
	{
		return "moto-track-archive";
	}

	/// <summary>
	/// Writes the marker and the encrypted rest of input, from its position to its end.
	/// </summary>
	public static void FastEncrypt(Stream input, Stream output)
	{
		output.Write(marker, 0, marker.Length);
		Copy(input, output, true);
	}

	/// <summary>
	/// Writes the decrypted rest of input; input without the marker is copied unchanged.
	/// </summary>
	public static void FastDecrypt(Stream input, Stream output)
	{
		var head = new byte[marker.Length];
		int read = ReadFully(input, head);
		if (read == marker.Length && IsMarker(head))
		{
			Copy(input, output, true);
		}
		else
		{
			output.Write(head, 0, read);
			Copy(input, output, false);
		}
	}

	/// <summary>
	/// Encrypts the file in place, unless it already is.
	/// </summary>
	public static void FastEncrypt(string path)
	{
		if (!IsEncrypted(path))
		{
			Rewrite(path, FastEncrypt);
		}
	}

	/// <summary>
	/// Decrypts the file in place, unless it is not encrypted.
	/// </summary>
	public static void FastDecrypt(string path)
	{
		if (IsEncrypted(path))
		{
			Rewrite(path, FastDecrypt);
		}
	}

	private static bool IsEncrypted(string path)
	{
		using (var stream = File.OpenRead(path))
		{
			var head = new byte[marker.Length];
			return ReadFully(stream, head) == marker.Length && IsMarker(head);
		}
	}

	private static void Rewrite(string path, Action<Stream, Stream> convert)
	{
		byte[] data = File.ReadAllBytes(path);
		using (var input = new MemoryStream(data))
		using (var output = AtomicFileWriter.Open(path))
		{
			convert(input, output);
		}
	}

	private static void Copy(Stream input, Stream output, bool xor)
	{
		var buffer = new byte[0x4000];
		int n;
		while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
		{
			if (xor)
			{
				for (int i = 0; i < n; i++)
				{
					buffer[i] ^= key;
				}
			}
			output.Write(buffer, 0, n);
		}
	}

	private static int ReadFully(Stream input, byte[] buffer)
	{
		int total = 0, n;
		while (total < buffer.Length && (n = input.Read(buffer, total, buffer.Length - total)) > 0)
		{
			total += n;
		}
		return total;
	}

	private static bool IsMarker(byte[] head)
	{
		for (int i = 0; i < marker.Length; i++)
		{
			if (head[i] != marker[i])
			{
				return false;
			}
		}
		return true;
	}
}

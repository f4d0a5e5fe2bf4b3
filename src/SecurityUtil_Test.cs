/*
 * Tests stream encryption: FastEncrypt must write three extra bytes ahead of the data, each data
 * byte must equal the input byte XORed with a fixed byte, and FastDecrypt must restore the
 * original bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Security;

using Object=UnityEngine.Object;

public class SecurityUtil_Test : SharpUnit.TestCase
{
	ASCIIEncoding encoding;

	public SecurityUtil_Test() {}
	
	public override void SetUp() {
		encoding = new ASCIIEncoding();
	}
	
	public override void TearDown() {
		encoding = null;
	}
	
	[SharpUnit.UnitTest]
	public void TestEncodedStreamIsLongerThanOriginalStream() {
		byte[] buffer = encoding.GetBytes("This is a test");
		MemoryStream input = new MemoryStream(buffer);
		// The capacity is exactly 14 + 3 = 17 bytes for "This is a test"; GetBuffer returns the
		// whole backing array, which keeps that length only if the writes never grew the stream.
		MemoryStream output = new MemoryStream(buffer.Length + 3);
		SecurityUtil.FastEncrypt((Stream)input, (Stream)output);
		byte[] result = output.GetBuffer();
		SharpUnit.Assert.Equal(buffer.Length + 3, result.Length);
		
		input.Dispose();
		output.Dispose();
		input = null;
		output = null;
	}
	
	[SharpUnit.UnitTest]
	public void TestEncodedStreamIsEncoded() {
		byte[] buffer = encoding.GetBytes("This is a test");
		MemoryStream input = new MemoryStream(buffer);
		MemoryStream output = new MemoryStream(buffer.Length + 3);
		SecurityUtil.FastEncrypt((Stream)input, (Stream)output);
		byte[] result = output.GetBuffer();
		SharpUnit.Assert.Equal(buffer.Length + 3, result.Length);
		for (int i = 0; i < buffer.Length; ++i) {
			byte b = buffer[i];
			// Data byte i sits at offset i + 3, and XORing it with the same constant must give
			// back the input byte.
			byte decoded = (byte)(result[i+3] ^ 0xA5);
			SharpUnit.Assert.Equal(b, decoded, "element " + i + " didn't match, wants " + b + " got " + decoded);
		}
		
		input.Dispose();
		output.Dispose();
		input = null;
		output = null;
	}
	
	[SharpUnit.UnitTest]
	public void TestDecodedStreamMatchesOriginalStream() {
		byte[] buffer = encoding.GetBytes("This is a test");
		MemoryStream input = new MemoryStream(buffer);
		MemoryStream encoded = new MemoryStream(buffer.Length + 3);
		MemoryStream decoded = new MemoryStream(buffer.Length);
		SecurityUtil.FastEncrypt((Stream)input, (Stream)encoded);
		// The encoded stream is left positioned at its end after writing, so it is rewound first,
		// or FastDecrypt would read nothing.
		encoded.Seek(0, SeekOrigin.Begin);
		SecurityUtil.FastDecrypt((Stream)encoded, (Stream)decoded);
		byte[] result = decoded.GetBuffer();
		// The decoded capacity is 14, so the backing array stays 14 long only if decryption wrote
		// no more than the original data.
		SharpUnit.Assert.Equal(buffer.Length, result.Length);
		for (int i = 0; i < buffer.Length; ++i) {
			byte b = buffer[i];
			byte decoded1 = result[i];
			SharpUnit.Assert.Equal(b, decoded1, "element " + i + " didn't match, wants " + b + " got " + decoded1);
		}
		
		input.Dispose();
		encoded.Dispose();
		decoded.Dispose();
		input = null;
		encoded = null;
		decoded = null;
	}
}

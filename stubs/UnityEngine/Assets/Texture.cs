// Stand-in for the Unity engine's Texture, Texture2D and RenderTexture (pixels kept in memory; PNG read and written).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class Texture : Object
	{
		protected int w, h;

		public int width { get { return w; } }
		public int height { get { return h; } }
		public TextureWrapMode wrapMode { get; set; }
	}

	public class Texture2D : Texture
	{
		// Row 0 is the bottom row, as in the engine.
		Color32[] pixels;
		bool readable = true;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true)
		{
		}

		/// <summary>
		/// The mipmap flag is ignored here, so no mip chain is ever kept, whereas Unity allocates
		/// one when the flag is true.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			name = "";
			this.format = format;
			Allocate(width, height);
		}

		public TextureFormat format { get; private set; }

		void Allocate(int width, int height)
		{
			w = width;
			h = height;
			pixels = new Color32[w * h];
		}

		Color32[] Readable()
		{
			if (!readable)
			{
				throw new InvalidOperationException("Texture '" + name + "' is not readable.");
			}
			return pixels;
		}

		public Color32[] GetPixels32() => (Color32[])Readable().Clone();

		public void SetPixels32(Color32[] colors)
		{
			Readable();
			if (colors == null || colors.Length != pixels.Length)
			{
				throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
			}
			pixels = (Color32[])colors.Clone();
		}

		/// <summary>Nothing is uploaded; a texture made no longer readable refuses pixel access afterwards.</summary>
		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
		{
			if (makeNoLongerReadable)
			{
				readable = false;
			}
		}

		/// <summary>Nothing is rendered here, so what is read from the active render target (or screen) is clear black.</summary>
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			Color32[] copy = (Color32[])Readable().Clone();
			for (int y = 0; y < (int)source.height; y++)
			{
				for (int x = 0; x < (int)source.width; x++)
				{
					if (destX + x >= 0 && destX + x < w && destY + y >= 0 && destY + y < h)
					{
						copy[(destY + y) * w + destX + x] = new Color32(0, 0, 0, 0);
					}
				}
			}
			pixels = copy;
		}

		/// <summary>Loads a PNG (8-bit, not interlaced) fully; for a JPEG or other PNGs only the size is read and the pixels are grey.</summary>
		public bool LoadImage(byte[] data)
		{
			Color32[] decoded;
			int width, height;
			if (!Png.Decode(data, out width, out height, out decoded) && !Png.JpegSize(data, out width, out height))
			{
				return false;
			}
			Allocate(width, height);
			// Every successful load sets ARGB32 here, even for a JPEG, which Unity loads as RGB24.
			format = TextureFormat.ARGB32;
			readable = true;
			if (decoded == null)
			{
				decoded = new Color32[w * h];
				Array.Fill(decoded, new Color32(128, 128, 128, 255));
			}
			pixels = decoded;
			return true;
		}

		public byte[] EncodeToPNG() => Png.Encode(Readable(), w, h);
	}

	public class RenderTexture : Texture
	{
		public static RenderTexture active { get; set; }

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
		{
			name = "";
			w = width;
			h = height;
			this.depth = depth;
			this.format = format;
		}

		public int depth { get; private set; }
		public RenderTextureFormat format { get; private set; }
		/// <summary>
		/// The readWrite and antiAliasing arguments are ignored, and each call builds a new
		/// texture, whereas Unity hands out textures from a pool it reuses.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1) => new RenderTexture(width, height, depthBuffer, format);

		/// <summary>Nothing is pooled, so a released texture is simply dropped.</summary>
		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (active == temp)
			{
				active = null;
			}
		}
	}

	/// <summary>The PNG reading and writing behind Texture2D (rows stored bottom-up, as textures are).</summary>
	static class Png
	{
		static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
		static uint[] crcTable;

		static uint Crc(byte[] data, int offset, int count)
		{
			if (crcTable == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
					{
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					}
					table[n] = c;
				}
				crcTable = table;
			}
			uint crc = 0xFFFFFFFFu;
			for (int i = offset; i < offset + count; i++)
			{
				crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			}
			return crc ^ 0xFFFFFFFFu;
		}

		static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

		static void Chunk(Stream s, string type, byte[] body)
		{
			byte[] buf = new byte[body.Length + 12];
			buf[0] = (byte)(body.Length >> 24);
			buf[1] = (byte)(body.Length >> 16);
			buf[2] = (byte)(body.Length >> 8);
			buf[3] = (byte)body.Length;
			for (int i = 0; i < 4; i++)
			{
				buf[4 + i] = (byte)type[i];
			}
			Buffer.BlockCopy(body, 0, buf, 8, body.Length);
			uint crc = Crc(buf, 4, body.Length + 4);
			buf[buf.Length - 4] = (byte)(crc >> 24);
			buf[buf.Length - 3] = (byte)(crc >> 16);
			buf[buf.Length - 2] = (byte)(crc >> 8);
			buf[buf.Length - 1] = (byte)crc;
			s.Write(buf, 0, buf.Length);
		}

		public static byte[] Encode(Color32[] pixels, int w, int h)
		{
			byte[] raw = new byte[(w * 4 + 1) * h];
			for (int y = 0; y < h; y++)
			{
				int o = y * (w * 4 + 1) + 1;
				for (int x = 0; x < w; x++)
				{
					Color32 c = pixels[(h - 1 - y) * w + x];
					raw[o++] = c.r;
					raw[o++] = c.g;
					raw[o++] = c.b;
					raw[o++] = c.a;
				}
			}
			MemoryStream packed = new MemoryStream();
			using (ZLibStream z = new ZLibStream(packed, CompressionLevel.Optimal, true))
			{
				z.Write(raw, 0, raw.Length);
			}
			MemoryStream png = new MemoryStream();
			png.Write(signature, 0, 8);
			Chunk(png, "IHDR", new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0 });
			Chunk(png, "IDAT", packed.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		/// <summary>True when data is a PNG; pixels stay null when its kind is not read here (only its size is).</summary>
		public static bool Decode(byte[] data, out int w, out int h, out Color32[] pixels)
		{
			w = h = 0;
			pixels = null;
			if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(signature))
			{
				return false;
			}
			int depth = 0, type = 0, interlace = 0;
			byte[] palette = new byte[0], alpha = new byte[0];
			MemoryStream idat = new MemoryStream();
			for (int p = 8; p + 8 <= data.Length;)
			{
				int len = BigEndian(data, p);
				string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
				if (len < 0 || p + 12 + len > data.Length)
				{
					break;
				}
				if (kind == "IHDR")
				{
					w = BigEndian(data, p + 8);
					h = BigEndian(data, p + 12);
					depth = data[p + 16];
					type = data[p + 17];
					interlace = data[p + 20];
				}
				else if (kind == "PLTE")
				{
					palette = data.AsSpan(p + 8, len).ToArray();
				}
				else if (kind == "tRNS")
				{
					alpha = data.AsSpan(p + 8, len).ToArray();
				}
				else if (kind == "IDAT")
				{
					idat.Write(data, p + 8, len);
				}
				p += 12 + len;
			}
			int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
			if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0)
			{
				return w > 0 && h > 0;
			}
			int stride = w * channels;
			byte[] raw = new byte[(stride + 1) * h];
			idat.Position = 0;
			using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
			{
				int got = 0, n;
				while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0)
				{
					got += n;
				}
			}
			byte[] prev = new byte[stride], row = new byte[stride];
			pixels = new Color32[w * h];
			for (int y = 0; y < h; y++)
			{
				int filter = raw[y * (stride + 1)];
				for (int i = 0; i < stride; i++)
				{
					int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
					int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
					int predictor = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
					row[i] = (byte)(raw[y * (stride + 1) + 1 + i] + predictor);
				}
				for (int x = 0; x < w; x++)
				{
					int o = x * channels;
					Color32 px;
					if (type == 3)
					{
						int k = row[o];
						px = 3 * k + 2 < palette.Length ? new Color32(palette[3 * k], palette[3 * k + 1], palette[3 * k + 2], k < alpha.Length ? alpha[k] : (byte)255) : new Color32(0, 0, 0, 255);
					}
					else if (channels <= 2)
					{
						px = new Color32(row[o], row[o], row[o], channels == 2 ? row[o + 1] : (byte)255);
					}
					else
					{
						px = new Color32(row[o], row[o + 1], row[o + 2], channels == 4 ? row[o + 3] : (byte)255);
					}
					pixels[(h - 1 - y) * w + x] = px;
				}
				byte[] t = prev;
				prev = row;
				row = t;
			}
			return true;
		}

		/// <summary>Reads the size from a JPEG's start-of-frame marker.</summary>
		public static bool JpegSize(byte[] d, out int w, out int h)
		{
			w = h = 0;
			if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
			{
				return false;
			}
			for (int p = 2; p + 9 < d.Length;)
			{
				if (d[p] != 0xFF)
				{
					return false;
				}
				int marker = d[p + 1], len = (d[p + 2] << 8) | d[p + 3];
				if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
				{
					h = (d[p + 5] << 8) | d[p + 6];
					w = (d[p + 7] << 8) | d[p + 8];
					return w > 0 && h > 0;
				}
				p += 2 + len;
			}
			return false;
		}
	}
}

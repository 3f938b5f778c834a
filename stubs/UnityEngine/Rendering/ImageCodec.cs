// Stand-in for the engine's image encoding and decoding: writes real PNG files, reads PNG/JPEG through System.Drawing.
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
/// <summary>
/// PNG writer and PNG/JPEG reader for Texture2D.
/// </summary>

static internal class ImageCodec
{
	static uint[] mCrc;

	static uint Crc (byte[] data, int start, int count)
	{
		if (mCrc == null)
		{
			mCrc = new uint[256];

			for (uint n = 0; n < 256; ++n)
			{
				uint c = n;
				for (int k = 0; k < 8; ++k) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				mCrc[n] = c;
			}
		}
		uint crc = 0xFFFFFFFFu;
		for (int i = start; i < start + count; ++i) crc = mCrc[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
		return crc ^ 0xFFFFFFFFu;
	}

	static void WriteBE (Stream s, uint v)
	{
		s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
	}

	static void Chunk (Stream s, string type, byte[] data)
	{
		var buf = new byte[4 + data.Length];
		for (int i = 0; i < 4; ++i) buf[i] = (byte)type[i];
		System.Array.Copy(data, 0, buf, 4, data.Length);
		WriteBE(s, (uint)data.Length);
		s.Write(buf, 0, buf.Length);
		WriteBE(s, Crc(buf, 0, buf.Length));
	}

	/// <summary>
	/// An 8-bit RGBA PNG of the pixels (given bottom row first, written top row first).
	/// </summary>

	static public byte[] EncodePNG (Color32[] pixels, int width, int height)
	{
		var raw = new byte[(width * 4 + 1) * height];
		int o = 0;
		uint a = 1, b = 0;

		for (int y = height - 1; y >= 0; --y)
		{
			raw[o++] = 0;

			for (int x = 0; x < width; ++x)
			{
				Color32 c = pixels[y * width + x];
				raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
			}
		}
		for (int i = 0; i < raw.Length; ++i) { a = (a + raw[i]) % 65521; b = (b + a) % 65521; }

		var z = new MemoryStream();
		z.WriteByte(0x78); z.WriteByte(0x9C);
		using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
		WriteBE(z, (b << 16) | a);

		var ms = new MemoryStream();
		ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
		var hdr = new MemoryStream();
		WriteBE(hdr, (uint)width);
		WriteBE(hdr, (uint)height);
		hdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
		Chunk(ms, "IHDR", hdr.ToArray());
		Chunk(ms, "IDAT", z.ToArray());
		Chunk(ms, "IEND", new byte[0]);
		return ms.ToArray();
	}

	/// <summary>
	/// Pixels (bottom row first) of a PNG or JPEG file, or null when the bytes do not decode.
	/// </summary>

	static public Color32[] Decode (byte[] bytes, out int width, out int height)
	{
		width = height = 0;

		try
		{
			using (var bmp = new System.Drawing.Bitmap(new MemoryStream(bytes)))
			{
				width = bmp.Width;
				height = bmp.Height;
				var px = new Color32[width * height];

				for (int y = 0; y < height; ++y)
				{
					for (int x = 0; x < width; ++x)
					{
						var c = bmp.GetPixel(x, y);
						px[(height - 1 - y) * width + x] = new Color32(c.R, c.G, c.B, c.A);
					}
				}
				return px;
			}
		}
		catch (System.Exception) { return null; }
	}
}
}

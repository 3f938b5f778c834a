// Stand-in for the engine's Texture, Texture2D and RenderTexture: sizes and settings held, Texture2D keeps its pixels.
namespace UnityEngine
{
/// <summary>
/// Base of all textures: size and sampling settings.
/// </summary>

public class Texture : Object
{
	protected int mWidth, mHeight;

	/// <summary>
	/// Width in pixels.
	/// </summary>

	public int width { get { return mWidth; } set { mWidth = value; } }

	/// <summary>
	/// Height in pixels.
	/// </summary>

	public int height { get { return mHeight; } set { mHeight = value; } }

	/// <summary>
	/// How coordinates outside 0..1 are handled.
	/// </summary>

	public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

	/// <summary>
	/// How pixels are filtered.
	/// </summary>

	public FilterMode filterMode = FilterMode.Bilinear;
}

/// <summary>
/// A texture whose pixels are kept in memory, bottom row first.
/// </summary>

public class Texture2D : Texture
{
	Color32[] mPixels;
	static Texture2D mWhite;

	/// <summary>
	/// Pixel format.
	/// </summary>

	public TextureFormat format { get; private set; }

	/// <summary>
	/// A blank texture of the given size and format.
	/// </summary>

	public Texture2D (int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
	{
		Resize(width, height, format, mipChain);
	}

	/// <summary>
	/// A shared 4x4 white texture.
	/// </summary>

	static public Texture2D whiteTexture
	{
		get
		{
			if (mWhite == null)
			{
				mWhite = new Texture2D(4, 4);
				for (int i = 0; i < 16; ++i) mWhite.mPixels[i] = new Color32(255, 255, 255, 255);
			}
			return mWhite;
		}
	}

	/// <summary>
	/// Change the size and format; the pixels become blank.
	/// </summary>

	public bool Resize (int width, int height, TextureFormat format, bool hasMipMap)
	{
		mWidth = width;
		mHeight = height;
		this.format = format;
		mPixels = new Color32[width * height];
		return true;
	}

	/// <summary>
	/// One pixel's colour.
	/// </summary>

	public Color GetPixel (int x, int y) { return mPixels[Mathf.Clamp(y, 0, mHeight - 1) * mWidth + Mathf.Clamp(x, 0, mWidth - 1)]; }

	/// <summary>
	/// Set one pixel's colour (channels the format lacks read back as full).
	/// </summary>

	public void SetPixel (int x, int y, Color color)
	{
		Color32 c = color;
		if (format == TextureFormat.RGB24) c.a = 255;
		mPixels[y * mWidth + x] = c;
	}

	/// <summary>
	/// All pixels (a copy), bottom row first.
	/// </summary>

	public Color32[] GetPixels32 () { return (Color32[])mPixels.Clone(); }

	/// <summary>
	/// Replace all pixels.
	/// </summary>

	public void SetPixels32 (Color32[] colors) { System.Array.Copy(colors, mPixels, mPixels.Length); }

	/// <summary>
	/// Send the pixels to the graphics card (there is none: the pixels stay readable as they are).
	/// </summary>

	public void Apply (bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

	/// <summary>
	/// Copy a rectangle from the active render texture; nothing is ever drawn there, so it reads as clear.
	/// </summary>

	public void ReadPixels (Rect source, int destX, int destY, bool recalculateMipMaps = true)
	{
		for (int y = 0; y < (int)source.height; ++y)
			for (int x = 0; x < (int)source.width; ++x)
				if (destX + x < mWidth && destY + y < mHeight) mPixels[(destY + y) * mWidth + destX + x] = new Color32(0, 0, 0, 0);
	}

	/// <summary>
	/// The pixels as a PNG file.
	/// </summary>

	public byte[] EncodeToPNG () { return ImageCodec.EncodePNG(mPixels, mWidth, mHeight); }

	/// <summary>
	/// Take the size and pixels of a PNG or JPEG image; false, with the texture unchanged, when the bytes do not decode.
	/// </summary>

	public bool LoadImage (byte[] data)
	{
		int w, h;
		Color32[] pixels = ImageCodec.Decode(data, out w, out h);
		if (pixels == null) return false;
		Resize(w, h, format, true);
		mPixels = pixels;
		return true;
	}

	/// <summary>
	/// A texture from a PNG or JPEG file: its size and pixels when it decodes, else a blank one; null for other files.
	/// </summary>

	static internal Texture2D FromFile (string path)
	{
		string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
		if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") return null;
		int w, h;
		Color32[] pixels = ImageCodec.Decode(System.IO.File.ReadAllBytes(path), out w, out h);
		if (pixels == null) return new Texture2D(2, 2);
		var tex = new Texture2D(w, h);
		tex.mPixels = pixels;
		return tex;
	}
}

/// <summary>
/// A texture cameras would draw into: size and settings only.
/// </summary>

public class RenderTexture : Texture
{
	/// <summary>
	/// Pixel format.
	/// </summary>

	public RenderTextureFormat format;

	/// <summary>
	/// 2D, cube, ...
	/// </summary>

	public UnityEngine.Rendering.TextureDimension dimension = UnityEngine.Rendering.TextureDimension.Tex2D;

	/// <summary>
	/// Whether it has mipmaps.
	/// </summary>

	public bool useMipMap;

	/// <summary>
	/// Whether its size is a power of two.
	/// </summary>

	public bool isPowerOfTwo;

	/// <summary>
	/// The texture drawing currently goes to (null: the screen).
	/// </summary>

	static public RenderTexture active;

	/// <summary>
	/// A render texture of the given size and format.
	/// </summary>

	public RenderTexture (int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
	{
		mWidth = width;
		mHeight = height;
		this.format = format;
	}

	/// <summary>
	/// A render texture for short use.
	/// </summary>

	static public RenderTexture GetTemporary (int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
	{
		return new RenderTexture(width, height, depthBuffer, format, readWrite);
	}

	/// <summary>
	/// Give back a texture from GetTemporary.
	/// </summary>

	static public void ReleaseTemporary (RenderTexture temp) { if (active == temp) active = null; }
}

/// <summary>
/// Texture pixel formats.
/// </summary>

public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBAHalf = 17, RGBAFloat = 20 }

/// <summary>
/// Render texture pixel formats.
/// </summary>

public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RFloat = 14 }

/// <summary>
/// Colour space of a render texture.
/// </summary>

public enum RenderTextureReadWrite { Default, Linear, sRGB }

/// <summary>
/// Texture wrap modes.
/// </summary>

public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

/// <summary>
/// Texture filtering modes.
/// </summary>

public enum FilterMode { Point, Bilinear, Trilinear }
}

namespace UnityEngine.Rendering
{
/// <summary>
/// Texture shapes.
/// </summary>

public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

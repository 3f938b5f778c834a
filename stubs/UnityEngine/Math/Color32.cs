// Stand-in for the engine's Color32: an RGBA colour of bytes, converting to and from Color.
using System;

namespace UnityEngine
{
/// <summary>
/// RGBA colour with byte components (0..255).
/// </summary>

[Serializable]
public struct Color32
{
	public byte r;
	public byte g;
	public byte b;
	public byte a;

	public Color32 (byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

	/// <summary>
	/// Each component clamped to 0..1 and rounded to the nearest byte.
	/// </summary>

	static public implicit operator Color32 (Color c)
	{
		return new Color32((byte)Math.Round(Mathf.Clamp01(c.r) * 255f), (byte)Math.Round(Mathf.Clamp01(c.g) * 255f),
			(byte)Math.Round(Mathf.Clamp01(c.b) * 255f), (byte)Math.Round(Mathf.Clamp01(c.a) * 255f));
	}

	static public implicit operator Color (Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }

	public override string ToString () { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
}
}

// Stand-in for the engine's Color: an RGBA float colour with the engine's named colours, operators and conversions.
using System;

namespace UnityEngine
{
/// <summary>
/// RGBA colour, components usually 0..1.
/// </summary>

[Serializable]
public struct Color : IEquatable<Color>
{
	public float r;
	public float g;
	public float b;
	public float a;

	public Color (float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	public Color (float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

	/// <summary>
	/// Unity's Color also has blue and magenta, which this stub lacks.
	/// </summary>
	static public Color red { get { return new Color(1f, 0f, 0f, 1f); } }
	static public Color green { get { return new Color(0f, 1f, 0f, 1f); } }
	static public Color white { get { return new Color(1f, 1f, 1f, 1f); } }
	static public Color black { get { return new Color(0f, 0f, 0f, 1f); } }
	static public Color yellow { get { return new Color(1f, 0.921568632f, 0.0156862754f, 1f); } }
	static public Color cyan { get { return new Color(0f, 1f, 1f, 1f); } }
	static public Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
	static public Color grey { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
	static public Color clear { get { return new Color(0f, 0f, 0f, 0f); } }

	/// <summary>
	/// Interpolation from a to b with t clamped to 0..1.
	/// </summary>

	static public Color Lerp (Color a, Color b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
	static public Color LerpUnclamped (Color a, Color b, float t) { return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }

	/// <summary>
	/// Unity also has subtraction, colour-times-colour, float-times-colour and division by a float;
	/// this stub has only these two operators.
	/// </summary>
	static public Color operator + (Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
	static public Color operator * (Color a, float b) { return new Color(a.r * b, a.g * b, a.b * b, a.a * b); }

	/// <summary>
	/// Equal within the engine's vector tolerance.
	/// </summary>

	static public bool operator == (Color a, Color b) { return (Vector4)a == (Vector4)b; }
	static public bool operator != (Color a, Color b) { return !(a == b); }

	static public implicit operator Vector4 (Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
	static public implicit operator Color (Vector4 v) { return new Color(v.x, v.y, v.z, v.w); }

	public bool Equals (Color other) { return r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a); }
	public override bool Equals (object other) { return other is Color && Equals((Color)other); }
	public override int GetHashCode () { return ((Vector4)this).GetHashCode(); }
	public override string ToString () { return ToString("F3"); }
	public string ToString (string format) { return "RGBA(" + Vector3.F(r, format) + ", " + Vector3.F(g, format) + ", " + Vector3.F(b, format) + ", " + Vector3.F(a, format) + ")"; }
}
}

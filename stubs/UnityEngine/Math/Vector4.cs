// Stand-in for the engine's Vector4: a 4D float vector with the engine's operators and conversions.
using System;

namespace UnityEngine
{
/// <summary>
/// 4D vector (also used for shader parameters).
/// </summary>

[Serializable]
public struct Vector4 : IEquatable<Vector4>
{
	public float x;
	public float y;
	public float z;
	public float w;

	public Vector4 (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

	static public Vector4 zero { get { return new Vector4(0f, 0f, 0f, 0f); } }

	public void Set (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	public float sqrMagnitude { get { return Dot(this, this); } }

	static public float Dot (Vector4 a, Vector4 b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

	/// <summary>
	/// Interpolation from a to b with t clamped to 0..1.
	/// </summary>

	static public Vector4 Lerp (Vector4 a, Vector4 b, float t)
	{
		t = Mathf.Clamp01(t);
		return new Vector4(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
	}

	static public Vector4 operator + (Vector4 a, Vector4 b) { return new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }
	static public Vector4 operator - (Vector4 a, Vector4 b) { return new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w); }

	/// <summary>
	/// Equal when the squared distance between the two is under 1e-10, as in the engine.
	/// </summary>

	static public bool operator == (Vector4 a, Vector4 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
	static public bool operator != (Vector4 a, Vector4 b) { return !(a == b); }

	static public implicit operator Vector4 (Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }

	public bool Equals (Vector4 other) { return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w); }
	public override bool Equals (object other) { return other is Vector4 && Equals((Vector4)other); }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
	public override string ToString () { return ToString("F1"); }
	public string ToString (string format) { return "(" + Vector3.F(x, format) + ", " + Vector3.F(y, format) + ", " + Vector3.F(z, format) + ", " + Vector3.F(w, format) + ")"; }
}
}

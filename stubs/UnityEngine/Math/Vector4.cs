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
	public Vector4 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; w = 0f; }

	static public Vector4 zero { get { return new Vector4(0f, 0f, 0f, 0f); } }
	static public Vector4 one { get { return new Vector4(1f, 1f, 1f, 1f); } }

	/// <summary>
	/// Component by index: 0 = x, 1 = y, 2 = z, 3 = w.
	/// </summary>

	public float this[int index]
	{
		get
		{
			switch (index)
			{
				case 0: return x;
				case 1: return y;
				case 2: return z;
				case 3: return w;
			}
			throw new IndexOutOfRangeException("Invalid Vector4 index!");
		}
		set
		{
			switch (index)
			{
				case 0: x = value; break;
				case 1: y = value; break;
				case 2: z = value; break;
				case 3: w = value; break;
				default: throw new IndexOutOfRangeException("Invalid Vector4 index!");
			}
		}
	}

	public void Set (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	public float magnitude { get { return (float)Math.Sqrt(Dot(this, this)); } }
	public float sqrMagnitude { get { return Dot(this, this); } }

	public Vector4 normalized
	{
		get
		{
			float mag = magnitude;
			return mag > 1E-05f ? this / mag : zero;
		}
	}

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
	static public Vector4 operator - (Vector4 a) { return new Vector4(-a.x, -a.y, -a.z, -a.w); }
	static public Vector4 operator * (Vector4 a, float d) { return new Vector4(a.x * d, a.y * d, a.z * d, a.w * d); }
	static public Vector4 operator * (float d, Vector4 a) { return new Vector4(a.x * d, a.y * d, a.z * d, a.w * d); }
	static public Vector4 operator / (Vector4 a, float d) { return new Vector4(a.x / d, a.y / d, a.z / d, a.w / d); }

	/// <summary>
	/// Equal when the squared distance between the two is under 1e-10, as in the engine.
	/// </summary>

	static public bool operator == (Vector4 a, Vector4 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
	static public bool operator != (Vector4 a, Vector4 b) { return !(a == b); }

	static public implicit operator Vector4 (Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }
	static public implicit operator Vector3 (Vector4 v) { return new Vector3(v.x, v.y, v.z); }
	static public implicit operator Vector4 (Vector2 v) { return new Vector4(v.x, v.y, 0f, 0f); }
	static public implicit operator Vector2 (Vector4 v) { return new Vector2(v.x, v.y); }

	public bool Equals (Vector4 other) { return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w); }
	public override bool Equals (object other) { return other is Vector4 && Equals((Vector4)other); }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
	public override string ToString () { return ToString("F1"); }
	public string ToString (string format) { return "(" + Vector3.F(x, format) + ", " + Vector3.F(y, format) + ", " + Vector3.F(z, format) + ", " + Vector3.F(w, format) + ")"; }
}
}

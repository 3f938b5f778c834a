// Stand-in for the engine's Vector3: a 3D float vector with the engine's operators, tolerance and helpers.
using System;

namespace UnityEngine
{
/// <summary>
/// 3D vector (left-handed: X right, Y up, Z forward).
/// </summary>

[Serializable]
public struct Vector3 : IEquatable<Vector3>
{
	public const float kEpsilon = 1E-05f;
	public const float kEpsilonNormalSqrt = 1E-15f;

	public float x;
	public float y;
	public float z;

	public Vector3 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	public Vector3 (float x, float y) { this.x = x; this.y = y; z = 0f; }

	static public Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
	static public Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
	static public Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
	static public Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
	static public Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
	static public Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
	static public Vector3 back { get { return new Vector3(0f, 0f, -1f); } }

	/// <summary>
	/// Component by index: 0 = x, 1 = y, 2 = z.
	/// </summary>

	public float this[int index]
	{
		get { return index == 0 ? x : (index == 1 ? y : (index == 2 ? z : throw new IndexOutOfRangeException("Invalid Vector3 index!"))); }
		set { if (index == 0) x = value; else if (index == 1) y = value; else if (index == 2) z = value; else throw new IndexOutOfRangeException("Invalid Vector3 index!"); }
	}

	public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
	public float sqrMagnitude { get { return x * x + y * y + z * z; } }

	/// <summary>
	/// Unit-length copy, or zero when the vector is too short to normalize.
	/// </summary>

	public Vector3 normalized { get { return Normalize(this); } }

	/// <summary>
	/// Makes this vector unit-length (zero when it is too short).
	/// </summary>

	public void Normalize () { this = Normalize(this); }

	static public Vector3 Normalize (Vector3 value)
	{
		float mag = value.magnitude;
		return mag > kEpsilon ? value / mag : zero;
	}

	static public float Dot (Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
	static public Vector3 Cross (Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
	static public float Distance (Vector3 a, Vector3 b) { return (a - b).magnitude; }
	static public float SqrMagnitude (Vector3 v) { return v.sqrMagnitude; }
	static public Vector3 Scale (Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
	static public Vector3 Min (Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
	static public Vector3 Max (Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }

	/// <summary>
	/// Interpolation from a to b with t clamped to 0..1.
	/// </summary>

	static public Vector3 Lerp (Vector3 a, Vector3 b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
	static public Vector3 LerpUnclamped (Vector3 a, Vector3 b, float t) { return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }

	/// <summary>
	/// Spherical interpolation: direction turns along the arc, length is interpolated linearly. t is clamped.
	/// </summary>

	static public Vector3 Slerp (Vector3 a, Vector3 b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }

	static public Vector3 SlerpUnclamped (Vector3 a, Vector3 b, float t)
	{
		float ma = a.magnitude, mb = b.magnitude;
		if (ma < kEpsilon || mb < kEpsilon) return LerpUnclamped(a, b, t);
		Vector3 na = a / ma, nb = b / mb;
		float dot = Mathf.Clamp(Dot(na, nb), -1f, 1f);
		float angle = (float)Math.Acos(dot);
		if (angle < 1E-04f) return LerpUnclamped(a, b, t);
		Vector3 axis = Cross(na, nb);

		if (axis.sqrMagnitude < kEpsilonNormalSqrt)
		{
			// Opposite directions: turn around any perpendicular axis
			axis = Cross(na, Math.Abs(na.x) < 0.9f ? right : up);
		}
		return Quaternion.AngleAxis(angle * t * Mathf.Rad2Deg, axis) * na * (ma + (mb - ma) * t);
	}

	/// <summary>
	/// Projection of a vector onto the direction of onNormal (zero if onNormal is too short).
	/// </summary>

	static public Vector3 Project (Vector3 vector, Vector3 onNormal)
	{
		float sqr = Dot(onNormal, onNormal);
		return sqr < Mathf.Epsilon ? zero : onNormal * (Dot(vector, onNormal) / sqr);
	}

	/// <summary>
	/// The vector minus its component along the plane's normal.
	/// </summary>

	static public Vector3 ProjectOnPlane (Vector3 vector, Vector3 planeNormal) { return vector - Project(vector, planeNormal); }

	/// <summary>
	/// Unsigned angle in degrees between two vectors (0 if either is too short).
	/// </summary>

	static public float Angle (Vector3 from, Vector3 to)
	{
		float denom = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
		if (denom < kEpsilonNormalSqrt) return 0f;
		return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denom, -1f, 1f)) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Makes normal unit-length and tangent unit-length and perpendicular to it.
	/// </summary>

	static public void OrthoNormalize (ref Vector3 normal, ref Vector3 tangent)
	{
		normal = Normalize(normal);
		if (normal == zero) normal = up;
		tangent = ProjectOnPlane(tangent, normal);
		if (tangent.sqrMagnitude < kEpsilon * kEpsilon) tangent = Cross(normal, Math.Abs(normal.y) < 0.9f ? up : right);
		tangent = Normalize(tangent);
	}

	static public Vector3 operator + (Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
	static public Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
	static public Vector3 operator - (Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
	static public Vector3 operator * (Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
	static public Vector3 operator * (float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
	static public Vector3 operator / (Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

	/// <summary>
	/// Equal when the squared distance between the two is under 1e-10, as in the engine.
	/// </summary>

	static public bool operator == (Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
	static public bool operator != (Vector3 a, Vector3 b) { return !(a == b); }

	public bool Equals (Vector3 other) { return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z); }
	public override bool Equals (object other) { return other is Vector3 && Equals((Vector3)other); }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
	public override string ToString () { return ToString("F1"); }
	/// <summary>
	/// Formats one component the way the engine's ToString does (invariant culture).
	/// </summary>

	static internal string F (float v, string format) { return v.ToString(format, System.Globalization.CultureInfo.InvariantCulture.NumberFormat); }

	public string ToString (string format) { return "(" + F(x, format) + ", " + F(y, format) + ", " + F(z, format) + ")"; }
}
}

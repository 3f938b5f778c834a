// Stand-in for the engine's Vector2: a 2D float vector with the engine's operators and conversions.
using System;

namespace UnityEngine
{
/// <summary>
/// 2D vector.
/// </summary>

[Serializable]
public struct Vector2 : IEquatable<Vector2>
{
	public float x;
	public float y;

	public Vector2 (float x, float y) { this.x = x; this.y = y; }

	static public Vector2 zero { get { return new Vector2(0f, 0f); } }
	static public Vector2 one { get { return new Vector2(1f, 1f); } }
	static public Vector2 up { get { return new Vector2(0f, 1f); } }
	static public Vector2 right { get { return new Vector2(1f, 0f); } }

	public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
	public float sqrMagnitude { get { return x * x + y * y; } }

	/// <summary>
	/// Unit-length copy, or zero when the vector is too short to normalize.
	/// </summary>

	public Vector2 normalized { get { Vector2 v = this; v.Normalize(); return v; } }

	public void Normalize ()
	{
		float mag = magnitude;
		this = mag > Vector3.kEpsilon ? this / mag : zero;
	}

	/// <summary>
	/// Interpolation from a to b with t clamped to 0..1.
	/// </summary>

	static public Vector2 Lerp (Vector2 a, Vector2 b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
	static public Vector2 LerpUnclamped (Vector2 a, Vector2 b, float t) { return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }

	/// <summary>
	/// Moves current toward target by at most maxDistanceDelta.
	/// </summary>

	static public Vector2 MoveTowards (Vector2 current, Vector2 target, float maxDistanceDelta)
	{
		Vector2 d = target - current;
		float mag = d.magnitude;
		if (mag <= maxDistanceDelta || mag == 0f) return target;
		return current + d / mag * maxDistanceDelta;
	}

	static public Vector2 operator + (Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
	static public Vector2 operator - (Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
	static public Vector2 operator * (Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
	static public Vector2 operator / (Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }

	/// <summary>
	/// Equal when the squared distance between the two is under 1e-10, as in the engine.
	/// </summary>

	static public bool operator == (Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
	static public bool operator != (Vector2 a, Vector2 b) { return !(a == b); }

	static public implicit operator Vector2 (Vector3 v) { return new Vector2(v.x, v.y); }
	static public implicit operator Vector3 (Vector2 v) { return new Vector3(v.x, v.y, 0f); }

	public bool Equals (Vector2 other) { return x.Equals(other.x) && y.Equals(other.y); }
	public override bool Equals (object other) { return other is Vector2 && Equals((Vector2)other); }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
	public override string ToString () { return ToString("F1"); }
	public string ToString (string format) { return "(" + Vector3.F(x, format) + ", " + Vector3.F(y, format) + ")"; }
}
}

// Stand-in for the networking library's Vector2D: a double-precision 2D vector, convertible to and from the engine's Vector2.
using System;
using UnityEngine;

namespace TNet
{
/// <summary>
/// 2D vector of doubles.
/// </summary>

[Serializable]
public struct Vector2D : IEquatable<Vector2D>
{
	public double x;
	public double y;

	public Vector2D (double x, double y) { this.x = x; this.y = y; }

	static public Vector2D zero { get { return new Vector2D(0.0, 0.0); } }
	static public Vector2D down { get { return new Vector2D(0.0, -1.0); } }

	public double magnitude { get { return Math.Sqrt(x * x + y * y); } }
	public double sqrMagnitude { get { return x * x + y * y; } }

	static public double Dot (Vector2D a, Vector2D b) { return a.x * b.x + a.y * b.y; }
	static public double Magnitude (Vector2D v) { return v.magnitude; }
	static public double Distance (Vector2D a, Vector2D b) { return (a - b).magnitude; }
	static public double SqrDistance (Vector2D a, Vector2D b) { return (a - b).sqrMagnitude; }

	/// <summary>
	/// Unsigned angle in degrees between two vectors (0 if either has no length).
	/// </summary>

	static public double Angle (Vector2D from, Vector2D to)
	{
		double denom = Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
		if (denom < 1e-15) return 0.0;
		double cos = Dot(from, to) / denom;
		return Math.Acos(cos < -1.0 ? -1.0 : (cos > 1.0 ? 1.0 : cos)) * (180.0 / Math.PI);
	}

	static public Vector2D operator + (Vector2D a, Vector2D b) { return new Vector2D(a.x + b.x, a.y + b.y); }
	static public Vector2D operator - (Vector2D a, Vector2D b) { return new Vector2D(a.x - b.x, a.y - b.y); }
	static public Vector2D operator - (Vector2D a) { return new Vector2D(-a.x, -a.y); }
	static public Vector2D operator * (Vector2D a, double d) { return new Vector2D(a.x * d, a.y * d); }
	static public Vector2D operator * (double d, Vector2D a) { return new Vector2D(a.x * d, a.y * d); }
	static public Vector2D operator / (Vector2D a, double d) { return new Vector2D(a.x / d, a.y / d); }
	static public bool operator == (Vector2D a, Vector2D b) { return a.x == b.x && a.y == b.y; }
	static public bool operator != (Vector2D a, Vector2D b) { return !(a == b); }

	static public implicit operator Vector2D (Vector2 v) { return new Vector2D(v.x, v.y); }
	static public implicit operator Vector2 (Vector2D v) { return new Vector2((float)v.x, (float)v.y); }

	public bool Equals (Vector2D other) { return this == other; }
	public override bool Equals (object other) { return other is Vector2D && this == (Vector2D)other; }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
	public override string ToString () { return "(" + Vector3D.F(x) + ", " + Vector3D.F(y) + ")"; }
}
}

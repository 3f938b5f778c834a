// Stand-in for the networking library's Vector3D: a double-precision 3D vector, convertible to and from the engine's Vector3.
using System;
using UnityEngine;

namespace TNet
{
/// <summary>
/// 3D vector of doubles, for positions far from the origin.
/// </summary>

[Serializable]
public struct Vector3D : IEquatable<Vector3D>
{
	public double x;
	public double y;
	public double z;

	public Vector3D (double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

	static public Vector3D zero { get { return new Vector3D(0.0, 0.0, 0.0); } }
	static public Vector3D one { get { return new Vector3D(1.0, 1.0, 1.0); } }
	static public Vector3D up { get { return new Vector3D(0.0, 1.0, 0.0); } }
	static public Vector3D forward { get { return new Vector3D(0.0, 0.0, 1.0); } }
	static public Vector3D back { get { return new Vector3D(0.0, 0.0, -1.0); } }

	public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
	public double sqrMagnitude { get { return x * x + y * y + z * z; } }

	/// <summary>
	/// Unit-length copy, or zero when the vector has no length.
	/// </summary>

	public Vector3D normalized { get { Vector3D v = this; v.Normalize(); return v; } }

	/// <summary>
	/// Makes this vector unit-length (zero when it has no length).
	/// </summary>

	public void Normalize ()
	{
		double mag = magnitude;
		this = mag > 1e-15 ? this / mag : zero;
	}

	/// <summary>
	/// Whether any component is NaN or infinite.
	/// </summary>

	public bool isNanOrInfinity { get { return double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z); } }

	/// <summary>
	/// Whether every component is within epsilon of the other vector's.
	/// </summary>

	public bool AlmostEquals (Vector3D v, double epsilon) { return Math.Abs(x - v.x) <= epsilon && Math.Abs(y - v.y) <= epsilon && Math.Abs(z - v.z) <= epsilon; }

	static public double Dot (Vector3D a, Vector3D b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
	static public Vector3D Cross (Vector3D a, Vector3D b) { return new Vector3D(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
	static public double SqrMagnitude (Vector3D v) { return v.sqrMagnitude; }
	static public double Distance (Vector3D a, Vector3D b) { return (a - b).magnitude; }
	static public double SqrDistance (Vector3D a, Vector3D b) { return (a - b).sqrMagnitude; }

	/// <summary>
	/// Squared distance on the horizontal (XZ) plane, ignoring height.
	/// </summary>

	static public double FlatSqrDistance (Vector3D a, Vector3D b)
	{
		double dx = a.x - b.x, dz = a.z - b.z;
		return dx * dx + dz * dz;
	}

	/// <summary>
	/// Moves current toward target by at most maxDistanceDelta.
	/// </summary>

	static public Vector3D MoveTowards (Vector3D current, Vector3D target, double maxDistanceDelta)
	{
		Vector3D d = target - current;
		double mag = d.magnitude;
		if (mag <= maxDistanceDelta || mag == 0.0) return target;
		return current + d / mag * maxDistanceDelta;
	}

	static public Vector3D operator + (Vector3D a, Vector3D b) { return new Vector3D(a.x + b.x, a.y + b.y, a.z + b.z); }
	static public Vector3D operator - (Vector3D a, Vector3D b) { return new Vector3D(a.x - b.x, a.y - b.y, a.z - b.z); }
	static public Vector3D operator - (Vector3D a) { return new Vector3D(-a.x, -a.y, -a.z); }
	static public Vector3D operator * (Vector3D a, double d) { return new Vector3D(a.x * d, a.y * d, a.z * d); }
	static public Vector3D operator * (double d, Vector3D a) { return new Vector3D(a.x * d, a.y * d, a.z * d); }
	static public Vector3D operator / (Vector3D a, double d) { return new Vector3D(a.x / d, a.y / d, a.z / d); }

	/// <summary>
	/// Mixed sums and differences with the engine's Vector3 stay in double precision.
	/// </summary>

	static public Vector3D operator + (Vector3D a, Vector3 b) { return new Vector3D(a.x + b.x, a.y + b.y, a.z + b.z); }
	static public Vector3D operator + (Vector3 a, Vector3D b) { return new Vector3D(a.x + b.x, a.y + b.y, a.z + b.z); }
	static public Vector3D operator - (Vector3D a, Vector3 b) { return new Vector3D(a.x - b.x, a.y - b.y, a.z - b.z); }
	static public Vector3D operator - (Vector3 a, Vector3D b) { return new Vector3D(a.x - b.x, a.y - b.y, a.z - b.z); }

	static public bool operator == (Vector3D a, Vector3D b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
	static public bool operator != (Vector3D a, Vector3D b) { return !(a == b); }

	static public implicit operator Vector3D (Vector3 v) { return new Vector3D(v.x, v.y, v.z); }
	static public implicit operator Vector3 (Vector3D v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

	public bool Equals (Vector3D other) { return this == other; }
	public override bool Equals (object other) { return other is Vector3D && this == (Vector3D)other; }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
	public override string ToString () { return "(" + F(x) + ", " + F(y) + ", " + F(z) + ")"; }

	static internal string F (double v) { return v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture); }
}
}

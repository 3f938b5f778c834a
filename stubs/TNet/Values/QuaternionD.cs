// Stand-in for the networking library's QuaternionD: a double-precision rotation with the engine's conventions.
using System;
using UnityEngine;

namespace TNet
{
/// <summary>
/// Rotation stored as a unit quaternion of doubles (left-handed, Y up, Euler order Z, X, Y, degrees).
/// </summary>

[Serializable]
public struct QuaternionD : IEquatable<QuaternionD>
{
	public double x;
	public double y;
	public double z;
	public double w;

	public QuaternionD (double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

	static public QuaternionD identity { get { return new QuaternionD(0.0, 0.0, 0.0, 1.0); } }

	/// <summary>
	/// Rotation by z degrees around Z, then x around X, then y around Y.
	/// </summary>

	static public QuaternionD Euler (double x, double y, double z)
	{
		const double half = Math.PI / 360.0;
		double sx = Math.Sin(x * half), cx = Math.Cos(x * half);
		double sy = Math.Sin(y * half), cy = Math.Cos(y * half);
		double sz = Math.Sin(z * half), cz = Math.Cos(z * half);
		return new QuaternionD(
			cy * sx * cz + sy * cx * sz,
			sy * cx * cz - cy * sx * sz,
			cy * cx * sz - sy * sx * cz,
			cy * cx * cz + sy * sx * sz);
	}

	/// <summary>
	/// Rotation of the given degrees around the up (Y) axis.
	/// </summary>

	static public QuaternionD Euler (double y) { return Euler(0.0, y, 0.0); }

	/// <summary>
	/// Euler angles in degrees (each 0..360) that Euler() turns back into this rotation.
	/// </summary>

	public Vector3D eulerAngles
	{
		get
		{
			double m12 = 2.0 * (y * z - w * x);
			double ex, ey, ez;

			if (Math.Abs(m12) < 0.999999999)
			{
				ex = Math.Asin(-m12);
				ey = Math.Atan2(2.0 * (x * z + w * y), 1.0 - 2.0 * (x * x + y * y));
				ez = Math.Atan2(2.0 * (x * y + w * z), 1.0 - 2.0 * (x * x + z * z));
			}
			else
			{
				// Looking straight up or down: roll folds into yaw
				ex = m12 < 0.0 ? Math.PI * 0.5 : -Math.PI * 0.5;
				ey = Math.Atan2(-2.0 * (x * z - w * y), 1.0 - 2.0 * (y * y + z * z));
				ez = 0.0;
			}
			const double r2d = 180.0 / Math.PI;
			return new Vector3D(Wrap(ex * r2d), Wrap(ey * r2d), Wrap(ez * r2d));
		}
	}

	static double Wrap (double angle)
	{
		angle %= 360.0;
		if (angle < 0.0) angle += 360.0;
		return angle >= 360.0 ? 0.0 : angle;
	}

	/// <summary>
	/// Inverse rotation (works for any non-zero quaternion).
	/// </summary>

	public QuaternionD inverse
	{
		get
		{
			double n = x * x + y * y + z * z + w * w;
			return new QuaternionD(-x / n, -y / n, -z / n, w / n);
		}
	}

	/// <summary>
	/// Inverse of a unit quaternion: its conjugate.
	/// </summary>

	public QuaternionD fastInverse { get { return new QuaternionD(-x, -y, -z, w); } }

	static public QuaternionD Normalize (QuaternionD q)
	{
		double mag = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
		return mag < 1e-15 ? identity : new QuaternionD(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
	}

	/// <summary>
	/// Normalizes an engine quaternion, working in double precision.
	/// </summary>

	static public Quaternion Normalize (Quaternion q) { return (Quaternion)Normalize((QuaternionD)q); }

	static public QuaternionD operator * (QuaternionD a, QuaternionD b)
	{
		return new QuaternionD(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
			a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
	}

	/// <summary>
	/// Rotates a vector.
	/// </summary>

	static public Vector3D operator * (QuaternionD q, Vector3D v)
	{
		double x2 = q.x * 2.0, y2 = q.y * 2.0, z2 = q.z * 2.0;
		double xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
		double xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
		double wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
		return new Vector3D(
			(1.0 - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
			(xy + wz) * v.x + (1.0 - (xx + zz)) * v.y + (yz - wx) * v.z,
			(xz - wy) * v.x + (yz + wx) * v.y + (1.0 - (xx + yy)) * v.z);
	}

	/// <summary>
	/// Rotates a horizontal vector: (x, y) is taken as (x, 0, y) on the XZ plane, and the result's x and z are returned.
	/// </summary>

	static public Vector2D operator * (QuaternionD q, Vector2D v)
	{
		Vector3D r = q * new Vector3D(v.x, 0.0, v.y);
		return new Vector2D(r.x, r.z);
	}

	/// <summary>
	/// Equal when the rotations match (dot product above 1 - 1e-12).
	/// </summary>

	static public bool operator == (QuaternionD a, QuaternionD b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w > 1.0 - 1e-12; }
	static public bool operator != (QuaternionD a, QuaternionD b) { return !(a == b); }

	static public implicit operator QuaternionD (Quaternion q) { return new QuaternionD(q.x, q.y, q.z, q.w); }
	static public explicit operator Quaternion (QuaternionD q) { return new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }

	public bool Equals (QuaternionD other) { return x == other.x && y == other.y && z == other.z && w == other.w; }
	public override bool Equals (object other) { return other is QuaternionD && Equals((QuaternionD)other); }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
	public override string ToString () { return "(" + Vector3D.F(x) + ", " + Vector3D.F(y) + ", " + Vector3D.F(z) + ", " + Vector3D.F(w) + ")"; }
}
}

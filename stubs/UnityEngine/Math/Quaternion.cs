// Stand-in for the engine's Quaternion: rotations (left-handed, Y up, Euler order Z, X, Y, degrees).
using System;

namespace UnityEngine
{
/// <summary>
/// Rotation stored as a unit quaternion.
/// </summary>

[Serializable]
public struct Quaternion : IEquatable<Quaternion>
{
	public const float kEpsilon = 1E-06f;

	public float x;
	public float y;
	public float z;
	public float w;

	public Quaternion (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

	static public Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

	/// <summary>
	/// Rotation by z degrees around Z, then x around X, then y around Y.
	/// </summary>

	static public Quaternion Euler (float x, float y, float z)
	{
		float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
		float sx = (float)Math.Sin(hx), cx = (float)Math.Cos(hx);
		float sy = (float)Math.Sin(hy), cy = (float)Math.Cos(hy);
		float sz = (float)Math.Sin(hz), cz = (float)Math.Cos(hz);

		// q = qy * qx * qz
		return new Quaternion(
			cy * sx * cz + sy * cx * sz,
			sy * cx * cz - cy * sx * sz,
			cy * cx * sz - sy * sx * cz,
			cy * cx * cz + sy * sx * sz);
	}

	static public Quaternion Euler (Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

	/// <summary>
	/// Euler angles in degrees (each 0..360) that Euler() turns back into this rotation.
	/// </summary>

	public Vector3 eulerAngles
	{
		get
		{
			float m12 = 2f * (y * z - w * x);
			float ex, ey, ez;

			if (Math.Abs(m12) < 0.999999f)
			{
				ex = (float)Math.Asin(-m12);
				ey = (float)Math.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
				ez = (float)Math.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
			}
			else
			{
				// Looking straight up or down: roll folds into yaw
				ex = m12 < 0f ? Mathf.PI * 0.5f : -Mathf.PI * 0.5f;
				ey = (float)Math.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
				ez = 0f;
			}
			return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
		}
		set { this = Euler(value); }
	}

	static float Wrap (float angle)
	{
		angle %= 360f;
		if (angle < 0f) angle += 360f;
		return angle >= 360f ? 0f : angle;
	}

	/// <summary>
	/// Rotation of angle degrees around the axis.
	/// </summary>

	static public Quaternion AngleAxis (float angle, Vector3 axis)
	{
		axis = axis.normalized;
		if (axis.sqrMagnitude == 0f) return identity;
		float h = angle * Mathf.Deg2Rad * 0.5f;
		float s = (float)Math.Sin(h);
		return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
	}

	/// <summary>
	/// Rotation whose forward (Z) is along 'forward' and whose up (Y) is as close to 'upwards' as possible.
	/// </summary>

	static public Quaternion LookRotation (Vector3 forward, Vector3 upwards)
	{
		Vector3 f = forward.normalized;
		if (f.sqrMagnitude == 0f) return identity;
		Vector3 r = Vector3.Cross(upwards, f);
		if (r.sqrMagnitude < 1E-10f) return FromToRotation(Vector3.forward, f);
		r = r.normalized;
		Vector3 u = Vector3.Cross(f, r);
		return FromBasis(r, u, f);
	}

	static public Quaternion LookRotation (Vector3 forward) { return LookRotation(forward, Vector3.up); }

	/// <summary>
	/// Rotation whose matrix has the given (orthonormal) columns.
	/// </summary>

	static internal Quaternion FromBasis (Vector3 c0, Vector3 c1, Vector3 c2)
	{
		float tr = c0.x + c1.y + c2.z;
		Quaternion q;

		if (tr > 0f)
		{
			float s = (float)Math.Sqrt(tr + 1f) * 2f;
			q = new Quaternion((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
		}
		else if (c0.x > c1.y && c0.x > c2.z)
		{
			float s = (float)Math.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
			q = new Quaternion(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
		}
		else if (c1.y > c2.z)
		{
			float s = (float)Math.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
			q = new Quaternion((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
		}
		else
		{
			float s = (float)Math.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
			q = new Quaternion((c2.x + c0.z) / s, (c2.y + c1.z) / s, 0.25f * s, (c0.y - c1.x) / s);
		}
		return Normalize(q);
	}

	/// <summary>
	/// Shortest rotation that turns fromDirection into toDirection.
	/// </summary>

	static public Quaternion FromToRotation (Vector3 fromDirection, Vector3 toDirection)
	{
		Vector3 a = fromDirection.normalized, b = toDirection.normalized;
		if (a.sqrMagnitude == 0f || b.sqrMagnitude == 0f) return identity;
		float dot = Vector3.Dot(a, b);

		if (dot < -0.999999f)
		{
			Vector3 axis = Vector3.Cross(a, Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up);
			return AngleAxis(180f, axis);
		}
		Vector3 c = Vector3.Cross(a, b);
		return Normalize(new Quaternion(c.x, c.y, c.z, 1f + dot));
	}

	static public float Dot (Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

	/// <summary>
	/// Angle in degrees between two rotations.
	/// </summary>

	static public float Angle (Quaternion a, Quaternion b)
	{
		float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
		return dot > 1f - kEpsilon ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
	}

	static public Quaternion Inverse (Quaternion q)
	{
		float n = Dot(q, q);
		if (n == 0f) return q;
		return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
	}

	static public Quaternion Normalize (Quaternion q)
	{
		float mag = (float)Math.Sqrt(Dot(q, q));
		return mag < Mathf.Epsilon ? identity : new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
	}


	/// <summary>
	/// Spherical interpolation with t clamped to 0..1.
	/// </summary>

	static public Quaternion Slerp (Quaternion a, Quaternion b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }

	static public Quaternion SlerpUnclamped (Quaternion a, Quaternion b, float t)
	{
		float dot = Dot(a, b);

		if (dot < 0f)
		{
			dot = -dot;
			b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
		}

		float wa, wb;

		if (dot > 0.9995f)
		{
			wa = 1f - t;
			wb = t;
		}
		else
		{
			float theta = (float)Math.Acos(dot);
			float sin = (float)Math.Sin(theta);
			wa = (float)Math.Sin((1f - t) * theta) / sin;
			wb = (float)Math.Sin(t * theta) / sin;
		}
		return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
	}

	/// <summary>
	/// Turns 'from' toward 'to' by at most maxDegreesDelta.
	/// </summary>

	static public Quaternion RotateTowards (Quaternion from, Quaternion to, float maxDegreesDelta)
	{
		float angle = Angle(from, to);
		if (angle == 0f) return to;
		return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
	}

	static public Quaternion operator * (Quaternion a, Quaternion b)
	{
		return new Quaternion(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
			a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
	}

	/// <summary>
	/// Rotates a vector.
	/// </summary>

	static public Vector3 operator * (Quaternion q, Vector3 v)
	{
		float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
		float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
		float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
		float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
		return new Vector3(
			(1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
			(xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
			(xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
	}

	/// <summary>
	/// Equal when the rotations match (dot product above 1 - 1e-6), as in the engine.
	/// </summary>

	static public bool operator == (Quaternion a, Quaternion b) { return Dot(a, b) > 1f - kEpsilon; }
	static public bool operator != (Quaternion a, Quaternion b) { return !(a == b); }

	public bool Equals (Quaternion other) { return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w); }
	public override bool Equals (object other) { return other is Quaternion && Equals((Quaternion)other); }
	public override int GetHashCode () { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
	public override string ToString () { return ToString("F1"); }
	public string ToString (string format) { return "(" + Vector3.F(x, format) + ", " + Vector3.F(y, format) + ", " + Vector3.F(z, format) + ", " + Vector3.F(w, format) + ")"; }
}
}

// Stand-in for the engine's Matrix4x4: a 4x4 float matrix (column vectors) for transforms and projections.
using System;

namespace UnityEngine
{
/// <summary>
/// 4x4 matrix; mRC is row R, column C. Points are column vectors: M * p.
/// </summary>

[Serializable]
public struct Matrix4x4 : IEquatable<Matrix4x4>
{
	public float m00, m10, m20, m30;
	public float m01, m11, m21, m31;
	public float m02, m12, m22, m32;
	public float m03, m13, m23, m33;

	static public Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f }; } }

	/// <summary>
	/// Element by row and column.
	/// </summary>

	public float this[int row, int column]
	{
		get { return this[row + column * 4]; }
		set { this[row + column * 4] = value; }
	}

	/// <summary>
	/// Element by index in column-major order (row + column * 4).
	/// </summary>

	public float this[int index]
	{
		get
		{
			switch (index)
			{
				case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
				case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
				case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
				case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
			}
			throw new IndexOutOfRangeException("Invalid matrix index!");
		}
		set
		{
			switch (index)
			{
				case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
				case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
				case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
				case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
				default: throw new IndexOutOfRangeException("Invalid matrix index!");
			}
		}
	}

	public Vector4 GetColumn (int index) { return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]); }
	public Vector4 GetRow (int index) { return new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]); }

	/// <summary>
	/// Translation, rotation and scale combined: M = T * R * S.
	/// </summary>

	static public Matrix4x4 TRS (Vector3 pos, Quaternion q, Vector3 s)
	{
		Matrix4x4 m = Rotate(q);
		m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
		m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
		m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
		m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
		return m;
	}

	static public Matrix4x4 Scale (Vector3 v) { return new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f }; }

	/// <summary>
	/// Rotation matrix of a quaternion.
	/// </summary>

	static public Matrix4x4 Rotate (Quaternion q)
	{
		Matrix4x4 m = identity;
		Vector3 c0 = q * Vector3.right, c1 = q * Vector3.up, c2 = q * Vector3.forward;
		m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z;
		m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z;
		m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z;
		return m;
	}

	/// <summary>
	/// OpenGL-style perspective projection (fov in degrees, camera looking down -Z).
	/// </summary>

	static public Matrix4x4 Perspective (float fov, float aspect, float zNear, float zFar)
	{
		float f = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
		return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(zFar + zNear) / (zFar - zNear), m23 = -2f * zFar * zNear / (zFar - zNear), m32 = -1f };
	}

	/// <summary>
	/// OpenGL-style orthographic projection.
	/// </summary>

	static public Matrix4x4 Ortho (float left, float right, float bottom, float top, float zNear, float zFar)
	{
		Matrix4x4 m = identity;
		m.m00 = 2f / (right - left);
		m.m11 = 2f / (top - bottom);
		m.m22 = -2f / (zFar - zNear);
		m.m03 = -(right + left) / (right - left);
		m.m13 = -(top + bottom) / (top - bottom);
		m.m23 = -(zFar + zNear) / (zFar - zNear);
		return m;
	}

	public Matrix4x4 transpose
	{
		get
		{
			Matrix4x4 t = new Matrix4x4();
			for (int r = 0; r < 4; ++r) for (int c = 0; c < 4; ++c) t[r, c] = this[c, r];
			return t;
		}
	}

	/// <summary>
	/// Inverse matrix (zero when the matrix cannot be inverted).
	/// </summary>

	public Matrix4x4 inverse { get { float d; return Invert(this, out d); } }

	static Matrix4x4 Invert (Matrix4x4 m, out float det)
	{
		float[] a = new float[16], inv = new float[16];
		for (int i = 0; i < 16; ++i) a[i] = m[i];

		inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
		inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
		inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
		inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
		inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
		inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
		inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
		inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
		inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
		inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
		inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
		inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
		inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
		inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
		inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
		inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];

		det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
		Matrix4x4 r = new Matrix4x4();
		if (det == 0f) return r;
		for (int i = 0; i < 16; ++i) r[i] = inv[i] / det;
		return r;
	}

	/// <summary>
	/// Transforms a point with the full matrix, including the perspective divide.
	/// </summary>

	public Vector3 MultiplyPoint (Vector3 p)
	{
		float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
		return MultiplyPoint3x4(p) / w;
	}

	/// <summary>
	/// Transforms a point with the rotation, scale and translation parts only.
	/// </summary>

	public Vector3 MultiplyPoint3x4 (Vector3 p)
	{
		return new Vector3(
			m00 * p.x + m01 * p.y + m02 * p.z + m03,
			m10 * p.x + m11 * p.y + m12 * p.z + m13,
			m20 * p.x + m21 * p.y + m22 * p.z + m23);
	}

	/// <summary>
	/// Transforms a direction (no translation).
	/// </summary>

	public Vector3 MultiplyVector (Vector3 v)
	{
		return new Vector3(
			m00 * v.x + m01 * v.y + m02 * v.z,
			m10 * v.x + m11 * v.y + m12 * v.z,
			m20 * v.x + m21 * v.y + m22 * v.z);
	}

	static public Matrix4x4 operator * (Matrix4x4 a, Matrix4x4 b)
	{
		Matrix4x4 m = new Matrix4x4();
		for (int r = 0; r < 4; ++r)
			for (int c = 0; c < 4; ++c)
				m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
		return m;
	}

	static public Vector4 operator * (Matrix4x4 m, Vector4 v)
	{
		return new Vector4(
			m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
			m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
			m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
			m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
	}

	/// <summary>
	/// This stub compares matrices only through Equals, exactly and element by element, and defines
	/// no == or != for them. Unity does define == on Matrix4x4, comparing the four columns with
	/// Vector4's tolerant equality, so code that uses == on matrices won't compile against this
	/// stub.
	/// </summary>
	public bool Equals (Matrix4x4 other)
	{
		for (int i = 0; i < 16; ++i) if (!this[i].Equals(other[i])) return false;
		return true;
	}

	public override bool Equals (object other) { return other is Matrix4x4 && Equals((Matrix4x4)other); }
	public override int GetHashCode () { return GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1); }
	public override string ToString () { return ToString("F5"); }

	public string ToString (string format)
	{
		string s = "";
		for (int r = 0; r < 4; ++r) s += Vector3.F(this[r, 0], format) + "\t" + Vector3.F(this[r, 1], format) + "\t" + Vector3.F(this[r, 2], format) + "\t" + Vector3.F(this[r, 3], format) + "\n";
		return s;
	}
}
}

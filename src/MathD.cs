using UnityEngine;

/// <summary>
/// Double-precision counterparts of the engine's Mathf helpers, plus a few the game adds.
/// </summary>

static public class MathD
{
	/// <summary>
	/// Absolute value.
	/// </summary>
	static public double Abs (double v) { return v < 0.0 ? -v : v; }

	/// <summary>
	/// Nearest whole number; halves go to the even one, as Mathf.Round does.
	/// </summary>
	static public double Round (double v) { return System.Math.Round(v); }

	/// <summary>
	/// Round to the nearest integer (halves to even).
	/// </summary>
	static public int RoundToInt (double v) { return (int)System.Math.Round(v); }

	/// <summary>
	/// Largest integer not above the value.
	/// </summary>
	static public int FloorToInt (double v) { return (int)System.Math.Floor(v); }

	/// <summary>
	/// Square root.
	/// </summary>
	static public double Sqrt (double v) { return System.Math.Sqrt(v); }

	/// <summary>
	/// v raised to the power p.
	/// </summary>
	static public double Pow (double v, double p) { return System.Math.Pow(v, p); }

	/// <summary>
	/// Smaller of the two values.
	/// </summary>
	static public double Min (double a, double b) { return a < b ? a : b; }

	/// <summary>
	/// Larger of the two values.
	/// </summary>
	static public double Max (double a, double b) { return a > b ? a : b; }

	/// <summary>
	/// Larger of the two values.
	/// </summary>
	static public float Max (float a, float b) { return a > b ? a : b; }

	/// <summary>
	/// Keeps the value within min..max.
	/// </summary>
	static public double Clamp (double v, double min, double max) { return v < min ? min : (v > max ? max : v); }

	/// <summary>
	/// Keeps the value within 0..1.
	/// </summary>
	static public double Clamp01 (double v) { return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v); }

	/// <summary>
	/// Keeps the value within 0..1.
	/// </summary>
	static public float Clamp01 (float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

	/// <summary>
	/// Linear blend from a to b, with the factor clamped to 0..1.
	/// </summary>
	static public double Lerp (double a, double b, double t) { return a + (b - a) * Clamp01(t); }

	/// <summary>
	/// Linear blend from a to b, with the factor clamped to 0..1.
	/// </summary>
	static public float Lerp (float a, float b, float t) { return a + (b - a) * Clamp01(t); }

	/// <summary>
	/// Fractional part, always 0..1: -0.25 gives 0.75.
	/// </summary>
	static public double Fract (double v) { return v - System.Math.Floor(v); }

	/// <summary>
	/// Position within a repeating period of the given length: 7 with length 3 gives 1.
	/// </summary>
	static public float Fract (float v, float length) { return v - (float)System.Math.Floor(v / length) * length; }

	/// <summary>
	/// Wraps the value into 0..length, as Mathf.Repeat does.
	/// </summary>
	static public double Repeat (double t, double length) { return Clamp(t - System.Math.Floor(t / length) * length, 0.0, length); }

	/// <summary>
	/// Goes from 0 up to length and back down again as t grows.
	/// </summary>
	static public double PingPong (double t, double length)
	{
		t = Repeat(t, length * 2.0);
		return length - Abs(t - length);
	}

	/// <summary>
	/// Whether any component is NaN or infinite.
	/// </summary>
	static public bool IsNanOrInfinity (Vector3 v)
	{
		return float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
			float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z);
	}

	/// <summary>
	/// Inverse of an affine (rotation, scale and translation) matrix: the 3x3 part is inverted by
	/// cofactors in double precision and the translation is moved back through it.
	/// </summary>
	static public Matrix4x4 GetInverse3x4 (Matrix4x4 m)
	{
		double c00 = (double)m.m11 * m.m22 - (double)m.m12 * m.m21;
		double c01 = (double)m.m02 * m.m21 - (double)m.m01 * m.m22;
		double c02 = (double)m.m01 * m.m12 - (double)m.m02 * m.m11;
		double c10 = (double)m.m12 * m.m20 - (double)m.m10 * m.m22;
		double c11 = (double)m.m00 * m.m22 - (double)m.m02 * m.m20;
		double c12 = (double)m.m02 * m.m10 - (double)m.m00 * m.m12;
		double c20 = (double)m.m10 * m.m21 - (double)m.m11 * m.m20;
		double c21 = (double)m.m01 * m.m20 - (double)m.m00 * m.m21;
		double c22 = (double)m.m00 * m.m11 - (double)m.m01 * m.m10;
		double inv = 1.0 / (m.m00 * c00 + m.m01 * c10 + m.m02 * c20);

		var r = new Matrix4x4();
		r.m00 = (float)(c00 * inv); r.m01 = (float)(c01 * inv); r.m02 = (float)(c02 * inv);
		r.m10 = (float)(c10 * inv); r.m11 = (float)(c11 * inv); r.m12 = (float)(c12 * inv);
		r.m20 = (float)(c20 * inv); r.m21 = (float)(c21 * inv); r.m22 = (float)(c22 * inv);
		r.m03 = (float)(-(c00 * m.m03 + c01 * m.m13 + c02 * m.m23) * inv);
		r.m13 = (float)(-(c10 * m.m03 + c11 * m.m13 + c12 * m.m23) * inv);
		r.m23 = (float)(-(c20 * m.m03 + c21 * m.m13 + c22 * m.m23) * inv);
		r.m33 = 1f;
		return r;
	}
}

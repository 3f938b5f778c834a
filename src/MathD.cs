using UnityEngine;
using TNet;

/// <summary>
/// Double-precision counterpart of the engine's Mathf, plus a few helpers the game needs in both precisions.
/// </summary>

static public class MathD
{
	static public double Abs (double v) { return System.Math.Abs(v); }
	static public double Sqrt (double v) { return System.Math.Sqrt(v); }
	static public double Pow (double v, double p) { return System.Math.Pow(v, p); }
	static public double Round (double v) { return System.Math.Round(v); }
	static public int RoundToInt (double v) { return (int)System.Math.Round(v); }
	static public int FloorToInt (double v) { return (int)System.Math.Floor(v); }
	static public double Min (double a, double b) { return a < b ? a : b; }
	static public double Max (double a, double b) { return a > b ? a : b; }
	static public float Min (float a, float b) { return a < b ? a : b; }
	static public float Max (float a, float b) { return a > b ? a : b; }
	static public double Clamp (double v, double min, double max) { return v < min ? min : (v > max ? max : v); }
	static public double Clamp01 (double v) { return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v); }

	/// <summary>
	/// Interpolate from 'a' to 'b' by 'f', clamped to 0-1.
	/// </summary>

	static public double Lerp (double a, double b, double f) { return a + (b - a) * Clamp01(f); }

	/// <summary>
	/// Fractional part of the value: always in the 0 to 1 range, negative values included.
	/// </summary>

	static public double Fract (double v) { return v - System.Math.Floor(v); }

	/// <summary>
	/// Wrap the value into the 0 to 'length' range.
	/// </summary>

	static public float Fract (float v, float length) { return v - (float)System.Math.Floor(v / length) * length; }

	/// <summary>
	/// Wrap the value into the 0 to 'length' range.
	/// </summary>

	static public double Repeat (double v, double length) { return v - System.Math.Floor(v / length) * length; }

	/// <summary>
	/// Move back and forth between 0 and 'length' as the value increases.
	/// </summary>

	static public double PingPong (double v, double length)
	{
		v = Repeat(v, length * 2.0);
		return length - Abs(v - length);
	}

	/// <summary>
	/// Whether any component is NaN or infinite.
	/// </summary>

	static public bool IsNanOrInfinity (double v) { return double.IsNaN(v) || double.IsInfinity(v); }
	static public bool IsNanOrInfinity (Vector3 v) { return IsNanOrInfinity(v.x) || IsNanOrInfinity(v.y) || IsNanOrInfinity(v.z); }
	static public bool IsNanOrInfinity (Vector3D v) { return IsNanOrInfinity(v.x) || IsNanOrInfinity(v.y) || IsNanOrInfinity(v.z); }

	/// <summary>
	/// Inverse of a matrix that only rotates, scales and moves (its last row is 0, 0, 0, 1).
	/// </summary>

	static public Matrix4x4 GetInverse3x4 (Matrix4x4 m) { return m.inverse; }
}

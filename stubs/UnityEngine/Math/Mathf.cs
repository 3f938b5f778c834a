// Stand-in for the engine's Mathf: float math helpers with the engine's rounding and clamping rules.
using System;

namespace UnityEngine
{
/// <summary>
/// Float math helpers.
/// </summary>

public struct Mathf
{
	public const float PI = (float)Math.PI;
	public const float Deg2Rad = PI / 180f;
	public const float Rad2Deg = 180f / PI;
	static public readonly float Epsilon = float.Epsilon;

	static public float Sin (float f) { return (float)Math.Sin(f); }
	static public float Cos (float f) { return (float)Math.Cos(f); }
	static public float Acos (float f) { return (float)Math.Acos(f); }
	static public float Atan (float f) { return (float)Math.Atan(f); }
	static public float Sqrt (float f) { return (float)Math.Sqrt(f); }
	static public float Abs (float f) { return Math.Abs(f); }
	static public int Abs (int value) { return Math.Abs(value); }
	static public float Pow (float f, float p) { return (float)Math.Pow(f, p); }
	static public float Log (float f) { return (float)Math.Log(f); }
	static public float Floor (float f) { return (float)Math.Floor(f); }

	/// <summary>
	/// Rounds to the nearest integer; halves go to the even number, as the engine does.
	/// </summary>

	static public float Round (float f) { return (float)Math.Round(f); }
	static public int CeilToInt (float f) { return (int)Math.Ceiling(f); }
	static public int FloorToInt (float f) { return (int)Math.Floor(f); }
	static public int RoundToInt (float f) { return (int)Math.Round(f); }

	/// <summary>
	/// 1 for zero and positive values, -1 for negative ones.
	/// </summary>

	static public float Sign (float f) { return f >= 0f ? 1f : -1f; }

	static public float Min (float a, float b) { return a < b ? a : b; }
	static public int Min (int a, int b) { return a < b ? a : b; }
	static public float Max (float a, float b) { return a > b ? a : b; }
	static public int Max (int a, int b) { return a > b ? a : b; }

	/// <summary>
	/// Largest of several values (0 when there are none).
	/// </summary>

	static public float Max (params float[] values)
	{
		if (values.Length == 0) return 0f;
		float m = values[0];
		for (int i = 1; i < values.Length; ++i) if (values[i] > m) m = values[i];
		return m;
	}

	static public float Clamp (float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
	static public int Clamp (int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
	static public float Clamp01 (float value) { return value < 0f ? 0f : (value > 1f ? 1f : value); }

	/// <summary>
	/// Interpolation from a to b with t clamped to 0..1.
	/// </summary>

	static public float Lerp (float a, float b, float t) { return a + (b - a) * Clamp01(t); }
	static public float LerpUnclamped (float a, float b, float t) { return a + (b - a) * t; }

	/// <summary>
	/// Where value lies between a and b, clamped to 0..1 (0 when a equals b).
	/// </summary>

	static public float InverseLerp (float a, float b, float value) { return a != b ? Clamp01((value - a) / (b - a)) : 0f; }

	static public float MoveTowards (float current, float target, float maxDelta)
	{
		if (Math.Abs(target - current) <= maxDelta) return target;
		return current + Sign(target - current) * maxDelta;
	}

	/// <summary>
	/// MoveTowards for angles in degrees, wrapping around 360.
	/// </summary>

	static public float MoveTowardsAngle (float current, float target, float maxDelta)
	{
		float delta = DeltaAngle(current, target);
		if (-maxDelta < delta && delta < maxDelta) return target;
		return MoveTowards(current, current + delta, maxDelta);
	}

	/// <summary>
	/// Shortest difference between two angles in degrees (-180..180).
	/// </summary>

	static public float DeltaAngle (float current, float target)
	{
		float delta = Repeat(target - current, 360f);
		if (delta > 180f) delta -= 360f;
		return delta;
	}

	/// <summary>
	/// Hermite smoothing from 'from' to 'to' with t clamped to 0..1.
	/// </summary>

	static public float SmoothStep (float from, float to, float t)
	{
		t = Clamp01(t);
		t = -2f * t * t * t + 3f * t * t;
		return to * t + from * (1f - t);
	}

	/// <summary>
	/// Wraps t into 0..length.
	/// </summary>

	static public float Repeat (float t, float length) { return Clamp(t - Floor(t / length) * length, 0f, length); }
}
}

using UnityEngine;

/// <summary>
/// Seeded random number generator (xorshift): the same seed always gives the same sequence,
/// on every machine, unlike the engine's shared Random.
/// </summary>

public class RandomGenerator
{
	static uint mCounter = 0;
	ulong mState;

	/// <summary>
	/// Generator seeded from the clock.
	/// </summary>

	public RandomGenerator () { SetSeed((uint)System.DateTime.UtcNow.Ticks + (++mCounter) * 7919u); }

	/// <summary>
	/// Generator with the given seed.
	/// </summary>

	public RandomGenerator (uint seed) { SetSeed(seed); }

	/// <summary>
	/// Restart the sequence from the given seed.
	/// </summary>

	public void SetSeed (uint seed) { mState = seed + 0x9E3779B97F4A7C15UL; }

	/// <summary>
	/// Next raw 32-bit value.
	/// </summary>

	public uint GenerateUint ()
	{
		mState ^= mState >> 12;
		mState ^= mState << 25;
		mState ^= mState >> 27;
		return (uint)((mState * 0x2545F4914F6CDD1DUL) >> 32);
	}

	/// <summary>
	/// Value in the 0 (inclusive) to 1 (exclusive) range.
	/// </summary>

	public float GenerateFloat () { return (GenerateUint() >> 8) * (1f / 16777216f); }

	/// <summary>
	/// Value in the 0 (inclusive) to 1 (exclusive) range, with double precision.
	/// </summary>

	public double GenerateDouble () { return GenerateUint() * (1.0 / 4294967296.0); }

	/// <summary>
	/// Value in the -1 (inclusive) to 1 (exclusive) range.
	/// </summary>

	public float GenerateRangeFloat () { return GenerateFloat() * 2f - 1f; }

	/// <summary>
	/// Value in the 0 (inclusive) to 1 (exclusive) range.
	/// </summary>

	public float value { get { return GenerateFloat(); } }

	/// <summary>
	/// Integer in the 0 (inclusive) to 'max' (exclusive) range.
	/// </summary>

	public int Range (int max) { return (max > 0) ? (int)(GenerateUint() % (uint)max) : 0; }

	/// <summary>
	/// Value in the 'min' to 'max' range.
	/// </summary>

	public float Range (float min, float max) { return min + (max - min) * GenerateFloat(); }

	/// <summary>
	/// Random point inside a sphere of radius 1.
	/// </summary>

	public Vector3 insideUnitSphere
	{
		get
		{
			for (;;)
			{
				Vector3 v = new Vector3(GenerateRangeFloat(), GenerateRangeFloat(), GenerateRangeFloat());
				if (v.sqrMagnitude <= 1f) return v;
			}
		}
	}
}

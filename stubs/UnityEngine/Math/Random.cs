// Stand-in for the engine's Random: a seedable xorshift128 generator shared by the whole program.
using System;

namespace UnityEngine
{
/// <summary>
/// Global pseudo-random numbers. The same seed gives the same sequence.
/// </summary>

public static class Random
{
	struct State
	{
		public uint s0, s1, s2, s3;
	}

	static State mState = Seeded(Environment.TickCount);

	static State Seeded (int seed)
	{
		// The engine's seeding: each word is derived from the previous with a multiplicative step
		State s;
		s.s0 = (uint)seed;
		s.s1 = s.s0 * 1812433253u + 1u;
		s.s2 = s.s1 * 1812433253u + 1u;
		s.s3 = s.s2 * 1812433253u + 1u;
		return s;
	}

	/// <summary>
	/// Restarts the sequence from a seed.
	/// </summary>

	static public void InitState (int seed) { mState = Seeded(seed); }

	static uint Next ()
	{
		uint t = mState.s0 ^ (mState.s0 << 11);
		mState.s0 = mState.s1;
		mState.s1 = mState.s2;
		mState.s2 = mState.s3;
		mState.s3 = mState.s3 ^ (mState.s3 >> 19) ^ t ^ (t >> 8);
		return mState.s3;
	}

	/// <summary>
	/// Random float in 0..1, both ends included.
	/// </summary>

	static public float value { get { return (Next() & 0x7FFFFFu) / 8388607f; } }

	/// <summary>
	/// Random float in min..max, both ends included.
	/// </summary>

	static public float Range (float min, float max) { return min + (max - min) * value; }

	/// <summary>
	/// Random int in min..max-1 (max excluded); min when the two are equal.
	/// </summary>

	static public int Range (int min, int max)
	{
		if (min == max) return min;
		if (max > min) return min + (int)(Next() % (uint)(max - min));
		return min - (int)(Next() % (uint)(min - max));
	}

	/// <summary>
	/// Random point inside a sphere of radius 1.
	/// </summary>

	static public Vector3 insideUnitSphere
	{
		get
		{
			for (;;)
			{
				Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
				if (v.sqrMagnitude <= 1f) return v;
			}
		}
	}

	/// <summary>
	/// Random point inside a circle of radius 1.
	/// </summary>

	static public Vector2 insideUnitCircle
	{
		get
		{
			for (;;)
			{
				Vector2 v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
				if (v.sqrMagnitude <= 1f) return v;
			}
		}
	}
}
}

using System.Collections.Generic;
using UnityEngine;
using TNet;

/// <summary>
/// Animation curves should not be accessed from more than one thread, but sometimes we still need to evaluate a curve from a different thread.
/// </summary>

[System.Serializable]
public class ThreadSafeCurve : ISerializationCallbackReceiver
{
	const int steps = 100;

	[SerializeField] AnimationCurve mCurve;

	[System.NonSerialized] Dictionary<int, float> mCache;
	[System.NonSerialized] float mMin;
	[System.NonSerialized] float mMax;
	[System.NonSerialized] float mRange;

	/// <summary>
	/// Set the new curve value.
	/// </summary>

	public AnimationCurve curve
	{
		set
		{
			mCurve = value;
			CacheValues();
		}
	}

	/// <summary>
	/// Constructor.
	/// </summary>

	public ThreadSafeCurve () { }

	/// <summary>
	/// Direct constructor, equivalent to AnimationCurve's constructor.
	/// </summary>

	public ThreadSafeCurve (AnimationCurve curve) { this.curve = curve; }

	/// <summary>
	/// Direct constructor, equivalent to AnimationCurve's constructor.
	/// </summary>

	public ThreadSafeCurve (params Keyframe[] keys) { this.curve = new AnimationCurve(keys); }

	/// <summary>
	/// Evaluate the curve at the specified time.
	/// </summary>

	public float Evaluate (float time)
	{
		// Maps the time range mMin..mMax onto 0..steps. Example: keys at 2 and 4 with time 3 give
		// 50, which returns cache[50]. Times outside the range clamp to the end samples.
		time = (time - mMin) / mRange;
		time *= steps;
		float rem = Mathf.Floor(time);
		int idx = (int)rem;
		int i0 = Mathf.Clamp(idx, 0, steps);
		int i1 = Mathf.Clamp(idx + 1, 0, steps);
		return Interpolation.Linear(mCache[i0], mCache[i1], time - rem);
	}

	/// <summary>
	/// Evaluate the curve in the specified range.
	/// </summary>

	public float EvaluateRange (float val, float min, float max)
	{
		if (min < max)
		{
			float range = max - min;
			float pos = (val - min) / range;
			return Evaluate(pos);
		}
		return mCache[0];
	}

	/// <summary>
	/// Recalculate all values.
	/// </summary>

	void CacheValues ()
	{
		mMin = float.MaxValue;
		mMax = float.MinValue;
		mRange = 1f;

		Keyframe[] keys = mCurve.keys;
		// With no keys, the cache built earlier is left as it was.
		if (keys.Length == 0)
		{
			mMin = 0f;
			if (mCache == null)
			{
				mCache = new Dictionary<int, float>();
				for (int i = 0; i <= steps; ++i) mCache.Add(i, 0f);
			}
			return;
		}

		// Figure out the maximum X-range, as we are not guaranteed to have X=0 as the first key
		for (int i = 0, imax = keys.Length; i < imax; ++i)
		{
			var key = keys[i];
			if (mMin > key.time) mMin = key.time;
			if (mMax < key.time) mMax = key.time;
		}
		mRange = mMax - mMin;
		// A single key, or keys that all share one time, would otherwise divide by zero.
		if (mRange == 0f) mRange = 1f;

		if (mCache != null) mCache.Clear();
		else mCache = new Dictionary<int, float>();

		// Cache the evaluated values to avoid thread complications
		for (int i = 0; i <= steps; ++i)
		{
			float f = (float)i / steps;
			// All 101 samples (0 through steps) are taken here, so Evaluate only reads the
			// dictionary and never touches the AnimationCurve.
			mCache.Add(i, mCurve.Evaluate(mMin + f * mRange));
		}
	}

	public void OnBeforeSerialize () { }
	/// <summary>
	/// The cache is not serialized, so it must be rebuilt after Unity loads the curve.
	/// </summary>
	public void OnAfterDeserialize () { CacheValues(); }
}

// Stand-in for the engine's AnimationCurve and Keyframe: keys with tangents, evaluated by cubic Hermite interpolation.
using System;

namespace UnityEngine
{
/// <summary>
/// One key of a curve: a value at a time, with the slopes entering and leaving it.
/// </summary>

[Serializable]
public struct Keyframe
{
	public float time;
	public float value;
	public float inTangent;
	public float outTangent;

	public Keyframe (float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }

	public Keyframe (float time, float value, float inTangent, float outTangent)
	{
		this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
	}
}

/// <summary>
/// Curve through keyframes. Before the first key and after the last one the end values hold.
/// </summary>

[Serializable]
public class AnimationCurve
{
	[SerializeField] Keyframe[] mKeys;

	public AnimationCurve () { mKeys = new Keyframe[0]; }
	public AnimationCurve (params Keyframe[] keys) { this.keys = keys; }

	/// <summary>
	/// Copy of the keys, sorted by time. Setting it replaces all keys.
	/// </summary>

	public Keyframe[] keys
	{
		get { return (Keyframe[])mKeys.Clone(); }
		set
		{
			mKeys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
			Array.Sort(mKeys, (a, b) => a.time.CompareTo(b.time));
		}
	}

	/// <summary>
	/// Value of the curve at the given time (0 for a curve with no keys).
	/// </summary>

	public float Evaluate (float time)
	{
		int n = mKeys.Length;
		if (n == 0) return 0f;
		if (time <= mKeys[0].time) return mKeys[0].value;
		if (time >= mKeys[n - 1].time) return mKeys[n - 1].value;

		int i = 1;
		while (mKeys[i].time < time) ++i;
		Keyframe k0 = mKeys[i - 1], k1 = mKeys[i];
		float dt = k1.time - k0.time;

		// An infinite tangent makes a step: the value holds until the next key
		if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;

		float s = (time - k0.time) / dt;
		float s2 = s * s, s3 = s2 * s;
		return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * k0.outTangent * dt +
			(-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
	}

	/// <summary>
	/// Curve from one value to another that starts and ends flat.
	/// </summary>

	static public AnimationCurve EaseInOut (float timeStart, float valueStart, float timeEnd, float valueEnd)
	{
		return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
	}
}
}

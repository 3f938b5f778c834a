// Stand-in for the engine's Gradient: colour keys and alpha keys blended over 0..1.
using System;

namespace UnityEngine
{
/// <summary>
/// Colour at a point of a gradient.
/// </summary>

[Serializable]
public struct GradientColorKey
{
	public Color color;
	public float time;
	public GradientColorKey (Color col, float time) { color = col; this.time = time; }
}

/// <summary>
/// Alpha at a point of a gradient.
/// </summary>

[Serializable]
public struct GradientAlphaKey
{
	public float alpha;
	public float time;
	public GradientAlphaKey (float alpha, float time) { this.alpha = alpha; this.time = time; }
}

/// <summary>
/// Colour gradient: colour and alpha are each blended linearly between their keys. A new one is opaque white.
/// </summary>

[Serializable]
public class Gradient
{
	[SerializeField] GradientColorKey[] mColors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
	[SerializeField] GradientAlphaKey[] mAlphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

	/// <summary>
	/// Colour keys, sorted by time.
	/// </summary>

	public GradientColorKey[] colorKeys
	{
		get { return (GradientColorKey[])mColors.Clone(); }
		set { mColors = (GradientColorKey[])value.Clone(); Array.Sort(mColors, (a, b) => a.time.CompareTo(b.time)); }
	}

	/// <summary>
	/// Alpha keys, sorted by time.
	/// </summary>

	public GradientAlphaKey[] alphaKeys
	{
		get { return (GradientAlphaKey[])mAlphas.Clone(); }
		set { mAlphas = (GradientAlphaKey[])value.Clone(); Array.Sort(mAlphas, (a, b) => a.time.CompareTo(b.time)); }
	}

	/// <summary>
	/// Colour at time 0..1; before the first key and after the last one the end keys hold.
	/// </summary>

	public Color Evaluate (float time)
	{
		Color c = Color.white;
		int n = mColors.Length;

		if (n > 0)
		{
			int i = 0;
			while (i < n && mColors[i].time < time) ++i;
			if (i == 0) c = mColors[0].color;
			else if (i == n) c = mColors[n - 1].color;
			else c = Color.Lerp(mColors[i - 1].color, mColors[i].color, (time - mColors[i - 1].time) / (mColors[i].time - mColors[i - 1].time));
		}

		n = mAlphas.Length;

		if (n > 0)
		{
			int i = 0;
			while (i < n && mAlphas[i].time < time) ++i;
			if (i == 0) c.a = mAlphas[0].alpha;
			else if (i == n) c.a = mAlphas[n - 1].alpha;
			else c.a = Mathf.Lerp(mAlphas[i - 1].alpha, mAlphas[i].alpha, (time - mAlphas[i - 1].time) / (mAlphas[i].time - mAlphas[i - 1].time));
		}
		else c.a = 1f;
		return c;
	}
}
}

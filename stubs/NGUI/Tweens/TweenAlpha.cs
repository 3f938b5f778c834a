// Stand-in for the UI library's TweenAlpha: tweens the alpha of the widget or panel on its object.
using UnityEngine;

/// <summary>
/// Tweens a UIRect's alpha from 'from' to 'to'.
/// </summary>

public class TweenAlpha : UITweener
{
	[Range(0f, 1f)] public float from = 1f;
	[Range(0f, 1f)] public float to = 1f;

	[System.NonSerialized] UIRect mRect;

	UIRect rect { get { if (mRect == null) mRect = GetComponent<UIRect>(); return mRect; } }

	/// <summary>
	/// Alpha of the widget or panel.
	/// </summary>

	public float value
	{
		get { return (rect != null) ? rect.alpha : 1f; }
		set { if (rect != null) rect.alpha = value; }
	}

	protected override void OnUpdate (float factor, bool isFinished) { value = Mathf.Lerp(from, to, factor); }

	/// <summary>
	/// Fade the object's widget or panel from its current alpha to the given one.
	/// </summary>

	static public TweenAlpha Begin (GameObject go, float duration, float alpha, float delay = 0f)
	{
		TweenAlpha comp = Begin<TweenAlpha>(go, duration, delay);
		comp.from = comp.value;
		comp.to = alpha;

		return comp;
	}
}

using UnityEngine;

/// <summary>
/// Automatically adjustable script that adjusts the time scale of the attached NGUI tween.
/// </summary>

[RequireComponent(typeof(UITweener))]
public class AutoAdjustableTween : AutoAdjustable
{
	UITweener mTween;

	protected override void Awake ()
	{
		base.Awake();
		mTween = GetComponent<UITweener>();
		// Stays disabled until the state first becomes positive.
		mTween.enabled = false;
	}

	/// <summary>
	/// Update the fading alpha value.
	/// </summary>

	protected override void OnChange ()
	{
		// The tween runs at a speed set by the state: 0.5 plays at half speed, 0 pauses it.
		mTween.timeScale = mValue;

		if (mValue > 0f)
		{
			if (!mTween.enabled) mTween.enabled = true;
		}
		else if (mValue == 0f)
		{
			if (mTween.enabled) mTween.enabled = false;
		}
	}
}

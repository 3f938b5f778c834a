/*
 * Shows a short-lived title and message at the bottom of the screen, fading the background in and
 * fading it out after a duration. The static Show records the last message, so an instance enabled
 * later replays it, and forwards the message to the enabled instance. Hide and the scheduled
 * FadeOut clear that record. mTargetAlpha records whether the bar is faded in, so a repeated Show
 * only restarts the timer and the group tweens.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Status bar center-bottom info text.
/// </summary>

public class UIStatusBar : MonoBehaviour
{
	static UIStatusBar mInst;

	public UILabel title;
	public UILabel info;
	public UIRect background;
	public GameObject tweenRoot;
	public int tweenGroup = 0;
	public float fadeInTime = 0.15f;
	public float fadeOutTime = 0.5f;
	public float scaleFrom = 1f;
	public float scaleTo = 1f;

	[System.NonSerialized] float mTargetAlpha = 0f;
	[System.NonSerialized] List<UITweener> mTweens = new List<UITweener>();

	void OnEnable ()
	{
		mInst = this;
		mTargetAlpha = 0f;

		// The background is the fade target; without one, the info label fades instead.
		UIRect r = background;
		if (r == null) r = info;
		if (r != null) r.alpha = 0f;

		// A message shown while the bar was disabled is replayed here. Otherwise startingText is
		// placed in the label once and then cleared.
		if (!string.IsNullOrEmpty(mLastText))
		{
			ShowImpl(mLastTitle, mLastText, mLastDuration);
		}
		else if (info != null && !string.IsNullOrEmpty(startingText))
		{
			info.text = startingText;
			startingText = null;
		}
	}

	void OnDisable () { if (mInst == this) mInst = null; }

	void FadeOut ()
	{
		mLastTitle = null;
		mLastText = null;
		mLastDuration = 0f;
		mTargetAlpha = 0f;
		UIRect r = background;
		if (r == null) r = info;
		if (r != null)
		{
			TweenAlpha.Begin(r.gameObject, fadeOutTime, 0f);
			if (scaleTo != 1f) TweenScale.Begin(r.gameObject, fadeOutTime, Vector3.one * scaleTo);
		}
		else if (info != null) info.alpha = 0f;
	}

	static public void Hide (bool instant = false)
	{
		if (mInst != null)
		{
			UIRect r = mInst.background;
			if (r == null) r = mInst.info;

			if (r != null)
			{
				// An instant hide, or an already transparent rect, zeroes alpha and destroys any
				// running alpha tween so it stops changing the alpha.
				if (instant || r.alpha == 0f)
				{
					r.alpha = 0f;
					TweenAlpha tw = r.GetComponent<TweenAlpha>();
					if (tw != null) Destroy(tw);
				}
			}

			// Only a bar that is faded in starts its fade-out early.
			if (mInst.mTargetAlpha != 0f)
			{
				mInst.CancelInvoke("FadeOut");
				mInst.FadeOut();
			}
		}
	}

	static public void Show (string text, float duration = 3f) { Show(null, text, duration); }

	[System.NonSerialized] static string mLastTitle = null;
	[System.NonSerialized] static string mLastText = null;
	[System.NonSerialized] static float mLastDuration = 0f;

	static public UIStatusBar Show (string title, string text, float duration)
	{
		mLastTitle = title;
		mLastText = text;
		mLastDuration = duration;

		if (mInst != null) mInst.ShowImpl(title, text, duration);
		return mInst;
	}

	static public void ShowLocalized (string text, float duration = 3f) { Show(null, Localization.Get(text), duration); }
	static public void ShowError (string text, float duration = 3f)		{ Show(null, text, duration); GameAudio.PlayError(); }
	static public void ShowLocalizedError (string text, float duration = 3f) { Show(null, Localization.Get(text), duration); GameAudio.PlayError(); }
	static public void ShowLocalized (string format, float duration, params object[] objs) { Show(null, Localization.Format(format, objs), duration); }

	void ShowImpl (string title, string text, float duration)
	{
		if (this.title != null) this.title.text = title;
		if (info != null) info.text = (text != null) ? text.Trim() : string.Empty;

		BroadcastMessage("UpdateAnchors");

		UIRect r = background;
		if (r == null) r = info;

		if (r != null)
		{
			CancelInvoke("FadeOut");
			// The fade-out fires duration plus fadeInTime from now; e.g. the defaults 3 and 0.15
			// give 3.15 s. Each new Show restarts this timer.
			Invoke("FadeOut", duration + fadeInTime);

			if (mTargetAlpha != 1f)
			{
				mTargetAlpha = 1f;
				UITweener tw;

				tw = TweenAlpha.Begin(r.gameObject, fadeInTime, 1f);
				tw.delay = 0f;

				// Scale restarts from scaleFrom unless a scale tween is still running, then tweens
				// to unit scale.
				if (scaleTo != 1f)
				{
					tw = r.GetComponent<TweenScale>();
					if (tw == null || !tw.enabled) r.transform.localScale = Vector3.one * scaleFrom;
				}

				if (scaleFrom != 1f || scaleTo != 1f)
				{
					tw = TweenScale.Begin(r.gameObject, fadeInTime, Vector3.one);
					tw.delay = 0f;
				}
			}
		}

		if (tweenRoot != null)
		{
			// Active child tweens in tweenGroup restart from the beginning on every Show.
			tweenRoot.GetComponentsInChildren(false, mTweens);

			foreach (UITweener tw in mTweens)
			{
				if (tweenGroup == tw.tweenGroup)
				{
					tw.ResetToBeginning();
					tw.PlayForward();
				}
			}
		}
	}

	static public UIStatusBar ShowLocalized (string title, string text, float duration)
	{
		return Show(Localization.Get(title), Localization.Get(text), duration);
	}
	static public string startingText = string.Empty;
}

// Stand-in for the UI library's UITweener: a tween that moves a factor from 0 to 1 (or back) linearly over 'duration' seconds
// of frames (unscaled time) after 'delay', samples its subclass's value, and fires onFinished at the end.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base of the tweens: the component runs while enabled.
/// </summary>

public abstract class UITweener : MonoBehaviour
{
	public enum Style { Once, Loop, PingPong }

	/// <summary>
	/// Once stops at the end; Loop starts over; PingPong turns around.
	/// </summary>

	public Style style = Style.Once;

	/// <summary>
	/// Seconds before the tween starts moving.
	/// </summary>

	public float delay = 0f;

	/// <summary>
	/// Seconds from start to end.
	/// </summary>

	public float duration = 1f;

	/// <summary>
	/// Speed multiplier (0 pauses).
	/// </summary>

	public float timeScale = 1f;

	/// <summary>
	/// Group number, so that several tweens of one object can be played apart.
	/// </summary>

	public int tweenGroup = 0;

	/// <summary>
	/// Run when a Once tween reaches its end.
	/// </summary>

	public List<EventDelegate> onFinished = new List<EventDelegate>();

	[System.NonSerialized] float mFactor = 0f;
	[System.NonSerialized] float mDirection = 1f;
	[System.NonSerialized] bool mStarted = false;
	[System.NonSerialized] float mDelayLeft = 0f;

	/// <summary>
	/// Current position of the tween, 0..1.
	/// </summary>

	public float tweenFactor { get { return mFactor; } set { mFactor = Mathf.Clamp01(value); } }

	protected virtual void Update ()
	{
		float delta = Time.unscaledDeltaTime * timeScale;

		if (!mStarted)
		{
			mStarted = true;
			mDelayLeft = delay;
		}

		if (mDelayLeft > 0f)
		{
			mDelayLeft -= delta;
			if (mDelayLeft > 0f) return;
			delta = -mDelayLeft;
			mDelayLeft = 0f;
		}

		mFactor += mDirection * ((duration > 0f) ? 1f / duration : 1000f) * delta;

		if (style == Style.Loop) mFactor -= Mathf.Floor(mFactor);
		else if (style == Style.PingPong)
		{
			if (mFactor > 1f) { mFactor = 2f - mFactor; mDirection = -mDirection; }
			else if (mFactor < 0f) { mFactor = -mFactor; mDirection = -mDirection; }
		}

		if (style == Style.Once && (mFactor > 1f || mFactor < 0f))
		{
			mFactor = Mathf.Clamp01(mFactor);
			Sample(mFactor, true);
			enabled = false;
			EventDelegate.Execute(onFinished);
		}
		else Sample(mFactor, false);
	}

	/// <summary>
	/// Apply the value at the factor (clamped to 0..1).
	/// </summary>

	public void Sample (float factor, bool isFinished) { OnUpdate(Mathf.Clamp01(factor), isFinished); }

	/// <summary>
	/// Set the tweened value for the factor.
	/// </summary>

	protected abstract void OnUpdate (float factor, bool isFinished);

	/// <summary>
	/// Run toward the end.
	/// </summary>

	public void PlayForward () { Play(true); }

	/// <summary>
	/// Run back toward the start.
	/// </summary>

	public void PlayReverse () { Play(false); }

	/// <summary>
	/// Run forward or back from where the tween is.
	/// </summary>

	public void Play (bool forward)
	{
		mDirection = forward ? 1f : -1f;
		enabled = true;
	}

	/// <summary>
	/// Go back to the start of the current direction (and wait out the delay again).
	/// </summary>

	public void ResetToBeginning ()
	{
		mStarted = false;
		mFactor = (mDirection < 0f) ? 1f : 0f;
		Sample(mFactor, false);
	}

	/// <summary>
	/// Jump to the end of the current direction and stop.
	/// </summary>

	public void Finish ()
	{
		mFactor = (mDirection < 0f) ? 0f : 1f;
		Sample(mFactor, true);
		enabled = false;
	}

	/// <summary>
	/// Replace the onFinished list with the callback.
	/// </summary>

	public void SetOnFinished (EventDelegate.Callback del) { EventDelegate.Set(onFinished, del); }

	/// <summary>
	/// Start a tween of the type on the object (added if missing) from its current value, forward, once.
	/// </summary>

	static public T Begin<T> (GameObject go, float duration, float delay = 0f) where T : UITweener
	{
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		comp.mStarted = false;
		comp.mFactor = 0f;
		comp.mDirection = 1f;
		comp.duration = duration;
		comp.delay = delay;
		comp.style = Style.Once;
		comp.enabled = true;
		return comp;
	}
}

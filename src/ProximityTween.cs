/*
 * Drives a UITweener from the owning client's state and mirrors it to other players. The owner's
 * Update picks a TriggerResult from isActive, a restart cooldown, part activity, power utilization
 * and the parent's trigger count. Only when that result changes does it call OnSetTween locally
 * and send the same RFC, saved, to others. OnSetTween uses the send time to move the tween factor
 * forward, so receivers resume mid-animation.
 */
using UnityEngine;
using TNet;

public class ProximityTween : TNBehaviour
{
	public enum TriggerResult
	{
		DoNothing = 0,
		PlayForward = 1,
		PlayReverse = 2,
		Stop = 3,
	}

	[Tooltip("Whether this tween should currently be active")]
	public bool isActive = true;
	[Tooltip("Which action to take when a collision gets detected")]
	public TriggerResult triggerEnter = TriggerResult.Stop;
	[Tooltip("Which action to take when a collision is no longer detected")]
	public TriggerResult triggerExit = TriggerResult.PlayForward;
	[Tooltip("Tween animation")]
	public UITweener tween;

	[System.NonSerialized] protected float mNextStart;
	[System.NonSerialized] protected FactionObject mObj;
	[System.NonSerialized] protected IPoweredObject mPowered;
	[System.NonSerialized] protected VehiclePart mPart;
	[System.NonSerialized] protected TriggerResult mTweening = TriggerResult.Stop;

	[DoNotObfuscate] public string uniqueID { get { return mPart != null ? mPart.uniqueID : string.Empty; } }

	protected override void Awake ()
	{
		base.Awake();
		if (tween != null) tween.enabled = false;
		mObj = GetComponentInParent<FactionObject>();
		mPowered = mObj as IPoweredObject;
		mPart = GetComponent<VehiclePart>();
	}

	protected virtual void Update ()
	{
		// Only the owner sends out updates
		if (tno.isMine && !TNManager.isJoiningChannel && !UILoadingScreen.isVisible && tno.canSend)
		{
			// mNextStart is set one second past each Stop, so a stopped tween waits at least that
			// long before playing again.
			TriggerResult next = isActive && mNextStart < Time.time ? TriggerResult.PlayForward : TriggerResult.Stop;

			if (next != TriggerResult.Stop)
			{
				// An inactive part, or a powered object below 95% utilization, keeps the tween
				// stopped.
				if (mPart != null && !mPart.isActive) next = TriggerResult.Stop;
				else if (mPowered != null && mPowered.activeUtilization < 0.95f) next = TriggerResult.Stop;
			}

			// Determine the trigger result based on collision results
			if (next != TriggerResult.Stop && mObj != null)
			{
				next = (mObj.activeTriggerCount == 0) ? triggerExit : triggerEnter;
				// DoNothing returns before the change check, so mTweening and the tween keep their
				// current state.
				if (next == TriggerResult.DoNothing) return;
			}

			if (mTweening != next)
			{
				if (next == TriggerResult.Stop) mNextStart = Time.time + 1f;
				mTweening = next;
				float f = (tween != null) ? tween.tweenFactor : 0f;
				double time = Game.time;
				OnSetTween((byte)next, time, f, isActive);
				// The uniqueID suffix matches RFC("uniqueID") on OnSetTween; OthersSaved also
				// stores the call for players who join later.
				tno.Send("OnSetTween/" + uniqueID, Target.OthersSaved, (byte)next, time, f, isActive);
			}
		}
	}

	[RFC("uniqueID")]
	protected virtual void OnSetTween (byte state, double time, float factor, bool active)
	{
		isActive = active;
		mTweening = (TriggerResult)state;

		if (tween != null)
		{
			float f = factor;

			if (mTweening != TriggerResult.Stop && tween.duration > 0f)
			{
				// Time since sending is converted to tween units: factor 0.2, 1.5 s elapsed and
				// duration 2 s give 0.95.
				double tweenTime = factor + (Game.time - time) / tween.duration;

				if (tween.style == UITweener.Style.Loop)
				{
					f = (float)MathD.Fract(tweenTime);
				}
				else if (tween.style == UITweener.Style.PingPong)
				{
					f = (float)MathD.PingPong(tweenTime, 1.0);
				}
				else
				{
					// Reverse mirrors that around the start factor: 2 × 0.2 − 0.95 = −0.55,
					// clamped to 0.
					f = Mathf.Clamp01((float)(mTweening == TriggerResult.PlayReverse ? 2.0 * factor - tweenTime : tweenTime));
				}
			}

			if (mTweening == TriggerResult.PlayForward) tween.PlayForward();
			else if (mTweening == TriggerResult.PlayReverse) tween.PlayReverse();
			else tween.enabled = false;

			tween.tweenFactor = f;
			tween.Sample(f, mTweening == TriggerResult.Stop);
		}
	}
}

/*
 * Makes a Wheel act as a retractable landing strut. On start it finds the LandingGear, registers
 * the optional gear tween, and hooks the Wheel's collision and update callbacks. The wheel's
 * forced compression follows the tween factor if one is set; otherwise it eases toward the gear's
 * extended or retracted state. An optional foot aligns to the ground while grounded and returns to
 * its rest rotation otherwise.
 */
using UnityEngine;
using TNet;
using Drararix;

[RequireComponent(typeof(Wheel))]
public class LandingStrut : MonoBehaviour, IStartable
{
	[Tooltip("Explicitly specified script to read the landing gear state from. Retrieved automatically if not set.")]
	public LandingGear landingGear;
	[Tooltip("Optional tween updated by the Landing Gear script which value will be used as the current gear state. 0 = fully extended. 1 = fully retracted.")]
	public UITweener gearState;
	[Tooltip("Optional landing gear's foot that will be placed on the terrain, positioned to follow the hit's normal.")]
	public Transform foot;

	Wheel mWheel;
	float mCompression;
	bool mStarted = false;
	Quaternion mBaseRot;

	void Awake () { TNUpdater.AddStart(this); }
	/// <summary>
	/// Re-registers the tween that OnDisable removed; skipped before the first OnStart.
	/// </summary>
	void OnEnable () { if (mStarted) OnStart(); }

	public void OnStart ()
	{
		mStarted = true;
		if (landingGear == null) landingGear = GetComponentInParent<LandingGear>();
		if (landingGear != null && gearState != null) landingGear.AddTween(gearState);

		// Wheel callbacks and the foot's rest rotation are captured once, even when OnStart
		// reruns.
		if (mWheel == null)
		{
			mWheel = GetComponent<Wheel>();
			mWheel.checkCollision = ShouldCheckCollision;
			
			if (foot != null)
			{
				mWheel.onUpdate = ReorientFoot;
				mBaseRot = foot.localRotation;
			}
		}
	}

	void OnDisable () { if (landingGear) landingGear.RemoveTween(gearState); }

	bool ShouldCheckCollision ()
	{
		if (gearState != null)
		{
			mWheel.forcedCompression = gearState.tweenFactor;
			// Collisions stay active until the gear is half retracted.
			return gearState.tweenFactor < 0.5f;
		}

		float cmpTarget = (landingGear != null && landingGear.isExtended) ? 0f : 1f;
		// Moves one unit per second, so retracting from 0 stops collisions at 0.9 after about 0.9
		// seconds.
		mCompression = Mathf.MoveTowards(mCompression, cmpTarget, Time.deltaTime);
		mWheel.forcedCompression = mCompression;
		return mCompression < 0.9f;
	}

	void ReorientFoot (bool isGrounded)
	{
		if (isGrounded)
		{
			Transform lp = foot.parent;
			Vector3 fwd = lp.InverseTransformDirection(lp.forward);
			Vector3 up = lp.InverseTransformDirection(mWheel.lastHit.normal);
			// Re-crossing yields a forward vector perpendicular to the ground normal.
			Vector3 left = Vector3.Cross(fwd, up);
			fwd = Vector3.Cross(up, left);
			foot.localRotation = Quaternion.RotateTowards(foot.localRotation, Quaternion.LookRotation(fwd, up), Time.deltaTime * 300f);
		}
		else
		{
			foot.localRotation = Quaternion.RotateTowards(foot.localRotation, mBaseRot, Time.deltaTime * 30f);
		}
	}
}

using TNet;
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Simple script that can animate various elements of retractable landing gear.
/// The tweens are played in reverse when the gear extends, and forward when it retracts.
/// </summary>

[RequireComponent(typeof(ControllableEntity))]
public class LandingGear : MonoBehaviour
{
	[Tooltip("Tweens to work with. It's assumed that the starting state is landing gear being extended.")]
	public System.Collections.Generic.List<UITweener> tweens = new System.Collections.Generic.List<UITweener>();

	ControllableEntity mVehicle;
	bool mState = true;

	/// <summary>
	/// Whether the landing gear is currently extended or not.
	/// </summary>

	public bool isExtended
	{
		get
		{
			return mState;
		}
		set
		{
			// Only the networked value is set; mState changes when the data comes back through
			// OnSetData, so every client updates the same way.
			if (mState != value) mVehicle.tno.Set("landingGear", value);
		}
	}

	/// <summary>
	/// Register a new tween with the landing gear.
	/// </summary>

	public void AddTween (UITweener tw)
	{
		if (tweens.Contains(tw)) return;
		tweens.Add(tw);

		// While the loading screen is shown the tween jumps straight to its end state instead of
		// animating.
		if (UILoadingScreen.isVisible)
		{
			tw.tweenFactor = mState ? 0f : 1f;
			tw.Sample(tw.tweenFactor, true);
			tw.enabled = false;
		}
		else if (mState) tw.PlayReverse();
		else tw.PlayForward();
	}

	/// <summary>
	/// Remove a previously registered tween.
	/// </summary>

	public void RemoveTween (UITweener tw) { tweens.Remove(tw); }

	void Awake ()
	{
		mVehicle = GetComponent<ControllableEntity>();
		mVehicle.onDataChanged += OnSetData;
	}

	void OnSetData ()
	{
		DataNode dn = mVehicle.tno.dataNode;

		if (dn != null)
		{
			// A missing entry keeps the current state, so no tweens are replayed.
			bool val = dn.GetChild<bool>("landingGear", mState);

			if (mState != val)
			{
				mState = val;

				if (tweens != null) foreach (UITweener tw in tweens)
				{
					if (UILoadingScreen.isVisible)
					{
						tw.tweenFactor = val ? 0f : 1f;
						tw.Sample(tw.tweenFactor, true);
						tw.enabled = false;
					}
					else if (val) tw.PlayReverse();
					else tw.PlayForward();
				}
			}
		}
	}
}

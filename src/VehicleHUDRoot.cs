/*
 * Keeps one HUD child for the entity the player controls, or else for their own entity. While the
 * loading screen shows, the HUD is destroyed at once. On any other change, the old HUD fades out
 * and is destroyed when the fade ends, and a new HUD is built for the new entity.
 */
using UnityEngine;

/// <summary>
/// Just a holder class for the vehicle HUD. Creates and destroys it as needed.
/// </summary>

public class VehicleHUDRoot : MonoBehaviour
{
	GameObject mChild;
	VehicleHUD mHUD;
	ControllableEntity mActive;

	void Update ()
	{
		if (UILoadingScreen.isVisible)
		{
			// Clearing mActive makes the next frame after loading see a change and rebuild the
			// HUD.
			mActive = null;

			if (mChild)
			{
				NGUITools.Destroy(mChild);
				mChild = null;
				mHUD = null;
			}
		}
		else
		{
			var c = ControllableEntity.controlled;
			if (c == null) c = ControllableEntity.mine;

			if (mActive != c)
			{
				if (mHUD)
				{
					mHUD.enabled = false;
				}

				mHUD = null;

				if (mChild)
				{
					var obj = mChild;
					// Colliders are turned off during the fade so the outgoing HUD takes no
					// clicks. obj is captured because mChild is cleared before the fade finishes.
					var a = TweenAlpha.Begin(mChild, 0.1f, 0f);
					var cols = mChild.GetComponentsInChildren<Collider>();
					foreach (var col in cols) col.enabled = false;
					EventDelegate.Set(a.onFinished, delegate() { if (obj) NGUITools.Destroy(obj); });
				}

				mChild = null;
				mActive = c;
				if (mActive) CreateHUD(c);
			}
		}
	}

	void CreateHUD (ControllableEntity vehicle)
	{
		var prefab = mActive.mainHud;
		if (prefab == null) prefab = Resources.Load<GameObject>("Interface/Vehicle HUD");

		if (prefab == null)
		{
			return;
		}

		mChild = NGUITools.AddChild(gameObject, prefab);
		mHUD = mChild.GetComponent<VehicleHUD>();
		mHUD.vehicle = vehicle;
		UIRect rect = mChild.GetComponent<UIRect>();
		rect.alpha = 0f;
		TweenAlpha.Begin(mChild, 0.1f, 1f);
	}
}

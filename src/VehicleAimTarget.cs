using UnityEngine;

/// <summary>
/// Add this to an object that an AI turret tries to hit. This way there can be multiple
/// aim targets for each AI -- ships, planes, and the like (will auto-register with its
/// object).
/// </summary>

public class VehicleAimTarget : MonoBehaviour
{
	/// <summary>
	/// Primary aim point should be the easiest to hit point on the vehicle, such as its center. Turrets
	/// will try to hit this point before all others.
	/// </summary>

	[Tooltip("Primary aim point should be the easiest to hit point on the vehicle, such as its center. Turrets will try to hit this point before all others.")]
	public bool primary = false;

	[System.NonSerialized] public VehicleAttachmentPoint ap;

	Transform mTrans;
	FactionObject mFo;
	bool mWaiting = false;

	public Vector3 position { get { return mTrans.position; } }

	void Awake () { mTrans = transform; }

	void OnEnable ()
	{
		// Registration waits a moment so a parent FactionObject added or enabled in the same frame
		// can be found.
		mWaiting = true;
		Invoke("DelayedRegister", 0.001f);
	}

	void OnDisable ()
	{
		if (mFo)
		{
			mFo.aimTargets.Remove(this);
			mFo = null;
		}
		// Disabling before the delayed call fires must cancel it, or the target would register
		// while disabled.
		if (mWaiting)
		{
			CancelInvoke();
			mWaiting = false;
		}
	}

	void DelayedRegister ()
	{
		// Only the nearest FactionObject up the hierarchy receives this target; with none, the
		// target stays unregistered.
		mFo = GetComponentInParent<FactionObject>();
		if (mFo) mFo.aimTargets.Add(this);
	}
}

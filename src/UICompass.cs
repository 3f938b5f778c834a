using UnityEngine;

/// <summary>
/// Simple compass to show the direction the end-point is in, based on the player's rotation.
/// </summary>

public class UICompass : MonoBehaviour
{
	/// <summary>
	/// Assigned in the inspector; Start reads its transform, so it must be set before the object
	/// starts.
	/// </summary>
	[Tooltip("The arrow widget showing the vehicle's rotation relative to the radar")]
	[UnityEngine.Serialization.FormerlySerializedAs("staticRadar")]
	public UIWidget arrow;

	Transform mTrans, mArrowTrans;

	// Cache some variables to avoid unnecessary expensive calls every frame
	void Start ()
	{
		mTrans = transform;
		mArrowTrans = arrow.transform;
	}

	/// <summary>
	/// Determine the flat angle of the specified transform.
	/// </summary>

	static float GetFlatAngle (Transform trans)
	{
		// Only the horizontal heading matters, so the vertical part of forward is dropped before
		// measuring the angle.
		Vector3 vec = trans.forward;
		vec.y = 0f;
		float mag = vec.sqrMagnitude;
		// Facing straight up or down leaves nearly no horizontal part, and LookRotation needs a
		// non-zero direction, so 0 is returned instead.
		if (mag < 0.000001f) return 0f;
		mag = Mathf.Sqrt(mag);
		vec /= mag;
		// Example: forward (1, 0.5, 0) flattens to (1, 0, 0) and gives a yaw of 90.
		Quaternion rot = Quaternion.LookRotation(vec);
		return rot.eulerAngles.y;
	}

	/// <summary>
	/// Determine the flat rotation of the specified transform.
	/// </summary>

	static Quaternion GetFlatRot (Transform trans)
	{
		Vector3 vec = trans.forward;
		vec.y = 0f;
		float mag = vec.sqrMagnitude;
		// Same guard as GetFlatAngle: a vertical forward yields no heading, so the rotation falls
		// back to identity.
		if (mag < 0.000001f) return Quaternion.identity;
		mag = Mathf.Sqrt(mag);
		vec /= mag;
		return Quaternion.LookRotation(vec);
	}

	/// <summary>
	/// Update compass' position every frame.
	/// </summary>

	void Update ()
	{
		Camera cam = MainCamera.instance;
		Transform view = (cam != null) ? cam.transform : null;
		if (view == null) return;

		// With no controlled entity of our own, the camera stands in as the heading source.
		ControllableEntity ce = ControllableEntity.mine;
		Transform target = (ce != null) ? ce.trans : view;

		if (GameOptions.radarType == GameOptions.RadarType.StaticDir)
		{
			// Keep the compass fixed and rotate only the arrow by the target's heading
			if (mTrans.localRotation != Quaternion.identity) mTrans.localRotation = Quaternion.identity;
			mArrowTrans.localEulerAngles = new Vector3(0f, 0f, -GetFlatAngle(target));
			arrow.alpha = 1f;
		}
		else if (GameOptions.radarType == GameOptions.RadarType.VehicleDir)
		{
			// Rotate the whole thing by the unit's transform (compass points to North)
			if (mArrowTrans.localRotation != Quaternion.identity) mArrowTrans.localRotation = Quaternion.identity;
			// The whole compass turns with the target's yaw. The arrow is reset and hidden so it
			// cannot add its own angle on top.
			mTrans.localEulerAngles = new Vector3(0f, 0f, GetFlatAngle(target));
			arrow.alpha = 0f;
		}
		else
		{
			Quaternion viewRot = GetFlatRot(view);
			Quaternion targetRot = GetFlatRot(target);
			mTrans.localEulerAngles = new Vector3(0f, 0f, viewRot.eulerAngles.y);
			// The compass follows the camera yaw. The arrow shows the target's yaw relative to the
			// view, so it points straight up when the camera looks where the target faces.
			mArrowTrans.localEulerAngles = new Vector3(0f, 0f, (Quaternion.Inverse(targetRot) * viewRot).eulerAngles.y);
			arrow.alpha = 1f;
		}
	}
}

using UnityEngine;

/// <summary>
/// Moves the visible part of an object smoothly after its body, which moves in physics steps and network updates.
/// Put it on a child of the body: it keeps its place relative to the body, but eases into it rather than jumping.
/// </summary>

public class SmoothTransform : MonoBehaviour
{
	[Tooltip("How quickly the transform catches up with the body, per second")]
	public float speed = 20f;

	[Tooltip("Farther than this from its place (after a teleport or a shift of the floating origin), the transform jumps there instead of easing in")]
	public float snapDistance = 10f;

	Transform mTrans;
	Transform mParent;
	Vector3 mLocalPos;
	Quaternion mLocalRot;
	Vector3 mPos;
	Quaternion mRot;

	/// <summary>
	/// The smoothed transform.
	/// </summary>

	public Transform trans { get { if (mTrans == null) Cache(); return mTrans; } }

	void Cache ()
	{
		mTrans = transform;
		mParent = mTrans.parent;
		mLocalPos = mTrans.localPosition;
		mLocalRot = mTrans.localRotation;
	}

	void Awake () { if (mTrans == null) Cache(); }

	void OnEnable ()
	{
		mPos = mTrans.position;
		mRot = mTrans.rotation;
	}

	/// <summary>
	/// Back to its place on the body.
	/// </summary>

	void OnDisable ()
	{
		mTrans.localPosition = mLocalPos;
		mTrans.localRotation = mLocalRot;
	}

	void LateUpdate ()
	{
		Vector3 pos = mParent.TransformPoint(mLocalPos);
		Quaternion rot = mParent.rotation * mLocalRot;

		if ((pos - mPos).sqrMagnitude > snapDistance * snapDistance)
		{
			mPos = pos;
			mRot = rot;
		}
		else
		{
			float f = Mathf.Clamp01(speed * Time.deltaTime);
			mPos = Vector3.Lerp(mPos, pos, f);
			mRot = Quaternion.Slerp(mRot, rot, f);
		}

		mTrans.position = mPos;
		mTrans.rotation = mRot;
	}

	/// <summary>
	/// Where a world position, placed by the body, is shown on the smoothed transform.
	/// </summary>

	public Vector3 TransformPoint (Vector3 pos)
	{
		if (mTrans == null) Cache();
		Matrix4x4 rest = mParent.localToWorldMatrix * Matrix4x4.TRS(mLocalPos, mLocalRot, mTrans.localScale);
		return mTrans.localToWorldMatrix.MultiplyPoint3x4(rest.inverse.MultiplyPoint3x4(pos));
	}
}

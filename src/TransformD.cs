using UnityEngine;
using TNet;

/// <summary>
/// Unity's built-in Transform class stores its position in floats (32-bit). This transform class is identical to Unity's transform, only using doubles for everything.
/// </summary>

[ExecuteInEditMode]
public class TransformD : MonoBehaviour
{
	[SerializeField] Vector3D mLocalPosition;
	[SerializeField] QuaternionD mLocalRotation;
	[SerializeField] double mLocalScale = 1f;

	[Tooltip("Due to Unity's limitation in handling transform scales, it's not possible to set world scale on anything other than the deep-most objects.")]
	public bool cumulativeScale = false;

	[System.NonSerialized] Transform mTrans; // true Unity's transform
	[System.NonSerialized] Transform mParent; // true Unity's parent
	[System.NonSerialized] TransformD mParentD;
	[System.NonSerialized] Vector3D mWorldPos;
	[System.NonSerialized] QuaternionD mWorldRot;
	[System.NonSerialized] double mWorldScale;
	[System.NonSerialized] bool mIsDirty = true;

	/// <summary>
	/// Local position of the transform.
	/// </summary>

	public Vector3D localPosition
	{
		get
		{
			return mLocalPosition;
		}
		set
		{
			// Setters do nothing when the value is unchanged, so children are not marked dirty
			// needlessly.
			if (mLocalPosition != value)
			{
				MarkAsChanged();
				mLocalPosition = value;
				UpdatePRS();
			}
		}
	}

	/// <summary>
	/// Local rotation of the transform.
	/// </summary>

	public QuaternionD localRotation
	{
		get
		{
			return mLocalRotation;
		}
		set
		{
			if (mLocalRotation != value)
			{
				MarkAsChanged();
				mLocalRotation = value;
				UpdatePRS();
			}
		}
	}

	/// <summary>
	/// Local rotation converted to Euler angles.
	/// </summary>

	public Vector3D localEulerAngles
	{
		get
		{
			return mLocalRotation.eulerAngles;
		}
		set
		{
			localRotation = QuaternionD.Euler(value.x, value.y, value.z);
		}
	}

	/// <summary>
	/// Local scale.
	/// </summary>

	public double localScale
	{
		get
		{
			return mLocalScale;
		}
		set
		{
			if (mLocalScale != value)
			{
				MarkAsChanged();
				mLocalScale = value;
				UpdatePRS();
			}
		}
	}

	/// <summary>
	/// World position of the transform (includes nested parents).
	/// </summary>

	public Vector3D position
	{
		get
		{
			UpdatePRS();
			return mWorldPos;
		}
		set
		{
			if (mWorldPos != value)
			{
				MarkAsChanged();
				mWorldPos = value;

				// The parent is resolved again here because the cached one may be stale before
				// converting world to local.
				if (mParent != mTrans.parent)
				{
					mParent = mTrans.parent;
					mParentD = (mParent != null) ? mParent.GetComponent<TransformD>() : null;
				}

				if (mParentD != null)
				{
					// This reverses the composition in UpdatePRS, so reading position back returns
					// the same world value. The parent's world values are brought up to date first.
					mParentD.UpdatePRS();
					mLocalPosition = mParentD.mWorldRot.inverse * (mWorldPos - mParentD.mWorldPos) / mParentD.mWorldScale;
				}
				else if (mParent != null)
				{
					Vector3D pos = (Vector3D)mParent.position;
					QuaternionD rot = (QuaternionD)mParent.rotation;
					// Only the x component of lossyScale is used as the parent's scale.
					double scale = mParent.lossyScale.x;
					mLocalPosition = rot.inverse * (mWorldPos - pos) / scale;
				}
				else
				{
					mLocalPosition = value;
				}
			}
		}
	}

	/// <summary>
	/// World space rotation of this transform (includes nested parents).
	/// </summary>

	public QuaternionD rotation
	{
		get
		{
			UpdatePRS();
			return mWorldRot;
		}
		set
		{
			if (mWorldRot != value)
			{
				MarkAsChanged();
				mWorldRot = value;

				if (mParent != mTrans.parent)
				{
					mParent = mTrans.parent;
					mParentD = (mParent != null) ? mParent.GetComponent<TransformD>() : null;
				}

				if (mParentD != null)
				{
					mParentD.UpdatePRS();
					mLocalRotation = mParentD.mWorldRot.inverse * mWorldRot;
				}
				else if (mParent != null)
				{
					QuaternionD pr = (QuaternionD)mParent.rotation;
					mLocalRotation = pr.inverse * mWorldRot;
				}
				else
				{
					mLocalRotation = value;
				}
			}
		}
	}

	/// <summary>
	/// World space scale (includes nested parents).
	/// </summary>

	public double scale
	{
		get
		{
			UpdatePRS();
			return mWorldScale;
		}
		set
		{
			if (mWorldScale != value)
			{
				MarkAsChanged();
				mWorldScale = value;

				if (mParent != mTrans.parent)
				{
					mParent = mTrans.parent;
					mParentD = (mParent != null) ? mParent.GetComponent<TransformD>() : null;
				}

				if (mParentD != null)
				{
					// A zero parent scale is replaced by 0.00001 to avoid dividing by zero.
					// Example: world scale 2 under a zero-scale parent gives local scale 200000.
					mParentD.UpdatePRS();
					mLocalScale = mWorldScale / (mParentD.mWorldScale != 0f ? mParentD.mWorldScale : 0.00001);
				}
				else if (mParent != null)
				{
					double p = mParent.lossyScale.x;
					mLocalScale = mWorldScale / (p != 0f ? p : 0.00001);
				}
				else
				{
					mLocalScale = value;
				}
			}
		}
	}

	/// <summary>
	/// Mark this and children transforms as requiring an update.
	/// </summary>

	public void MarkAsChanged ()
	{
		// Stops early when already dirty. This ends the recursion, and it relies on the children
		// having been marked already.
		if (!mIsDirty)
		{
			mIsDirty = true;

			for (int i = 0, imax = mTrans.childCount; i < imax; ++i)
			{
				Transform t = mTrans.GetChild(i);
				TransformD c = t.GetComponent<TransformD>();
				if (c != null) c.MarkAsChanged();
			}
		}
	}

	/// <summary>
	/// Set up all local defaults.
	/// </summary>

	void OnEnable ()
	{
		mTrans = transform;
		mIsDirty = true;
	}

	/// <summary>
	/// Recalculate world variables if the transform is dirty.
	/// </summary>

	void Update ()
	{
		UpdatePRS();
	}

	/// <summary>
	/// Update translation, rotation and scale.
	/// </summary>

	void UpdatePRS ()
	{
		if (mParent != mTrans.parent)
		{
			mParent = mTrans.parent;
			mParentD = (mParent != null) ? mParent.GetComponent<TransformD>() : null;
			// Reparenting makes the cached world values stale, so a recompute is forced.
			MarkAsChanged();
		}

		// Recursively right away, otherwise the states of the parents may not be set up properly (as this is called from a child)
		if (mParentD != null) mParentD.UpdatePRS();

		if (mIsDirty)
		{
			mIsDirty = false;

			if (mParentD != null)
			{
				mParentD.UpdatePRS();
				// Example: parent at (10,0,0) with no rotation and local scale 2, local position
				// (1,0,0) gives (12,0,0). The parent's world scale is used, as for an engine parent.
				mWorldPos = mParentD.mWorldPos + mParentD.mWorldRot * mLocalPosition * mParentD.mWorldScale;
				mWorldRot = mParentD.mWorldRot * mLocalRotation;
				mWorldScale = mParentD.mWorldScale * mLocalScale;
			}
			else if (mParent != null)
			{
				double scale = mParent.lossyScale.x;
				mWorldPos = (Vector3D)mParent.position + (QuaternionD)mParent.rotation * mLocalPosition * scale;
				mWorldRot = (QuaternionD)mParent.rotation * mLocalRotation;
				mWorldScale = scale * mLocalScale;
			}
			else
			{
				mWorldPos = mLocalPosition;
				mWorldRot = mLocalRotation;
				mWorldScale = mLocalScale;
			}

			// Update Unity's transform -- not to be used by anything else in the code
			mTrans.position = (Vector3)mWorldPos;
			mTrans.rotation = (Quaternion)mWorldRot;

			// Unity's localScale is written only when cumulativeScale is set.
			if (cumulativeScale)
			{
				mTrans.localScale = (Vector3)new Vector3D(mWorldScale, mWorldScale, mWorldScale);
			}
		}
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Implementation of a floating origin.
/// </summary>

public class FloatingOrigin : MonoBehaviour
{
	public delegate void CanRepositionCheck (ref bool val);
	public delegate void OnPreReposition (Vector3D offset);
	public delegate void OnPostReposition ();

	static FloatingOrigin mInst;
	static public CanRepositionCheck canRepositionCheck;
	static public OnPreReposition onPreReposition;
	static public OnPostReposition onPostReposition;

	/// <summary>
	/// How far the object can travel from the origin before it gets snapped to (0, 0, 0)
	/// </summary>

	[Tooltip("How far the object can travel from the origin before it gets snapped to (0, 0, 0)")]
	public double positionThreshold = 3000d;

	/// <summary>
	/// How quickly the object can travel before its velocity gets reset back to (0, 0, 0)
	/// </summary>

	[Tooltip("How quickly the object can travel before its velocity gets reset back to (0, 0, 0)")]
	public double velocityThreshold = 250d;

	/// <summary>
	/// You can adjust the position by specified increments, if desired.
	/// This is a percentage of position threshold.
	/// </summary>

	[Range(0f, 1f)]
	[Tooltip("You can adjust the position by specified increments, if desired. This is a percentage of position threshold.")]
	public float positionIncrements = 0f;

	/// <summary>
	/// Whether the Y position will be ignored or not.
	/// </summary>

	[Tooltip("Whether the Y position will be ignored or not")]
	public bool ignoreY = false;

	/// <summary>
	/// Optional global shader vector that will be updated with the floating origin's offset position.
	/// </summary>

	[Tooltip("Optional global shader vector that will be updated with the floating origin's offset position")]
	public string shaderOffsetValue = "_FloatingOriginOffset";

	/// <summary>
	/// Like the shader offset value, but starts at the player's position and wraps every 4096 units,
	/// making it more ideal for usage for texture UVs.
	/// </summary>

	[Tooltip("Like the shader offset value, but starts at the player's position and wraps every 4096 units, making it more ideal for usage for texture UVs")]
	public string wrappedOffsetValue = "_WrappedOriginOffset";

	Transform mTrans;
	Rigidbody mRb;
	float mNextPos;
	float mNextVel;

	[System.NonSerialized] static int mFloatingOffsetID = -1;
	[System.NonSerialized] static int mWrappedOffsetID = -1;
	[System.NonSerialized] static Vector4 mFloatingOffset;
	[System.NonSerialized] static Vector3D mWrappedOffset;

	/// <summary>
	/// Whether the floating origin is currently active.
	/// </summary>

	static public bool isActive { get { return mInst != null; } }

	/// <summary>
	/// Cumulative position offset, based on how many times the position has been adjusted.
	/// </summary>

	static public Vector3D positionOffset { get; private set; }

	/// <summary>
	/// Cumulative velocity offset, based on how many times the velocity has been adjusted.
	/// </summary>

	static public Vector3D velocityOffset { get; private set; }

	/// <summary>
	/// Wrapping offset
	/// </summary>

	static public Vector3D wrappedOffset { get { return mWrappedOffset; } }

	/// <summary>
	/// Convenient shortcut to the Rigidbody position and setting the rigidbody's position.
	/// </summary>

	static public Vector3 localPosition
	{
		get
		{
			return (mInst != null) ? mInst.mTrans.position : Vector3.zero;
		}
		set
		{
			// The check runs on the Vector3 value; invalid values are ignored so that a bad
			// assignment does not move the object.
			if (MathD.IsNanOrInfinity(value))
			{
				Debug.LogError("Trying to assign a NaN to the FloatingOrigin.localPosition, ignoring");
				return;
			}

			if (mInst != null)
				mInst.mTrans.position = value;
		}
	}

	/// <summary>
	/// Convenient shortcut to the Rigidbody velocity and setting the rigidbody's velocity.
	/// </summary>

	static public Vector3 localVelocity
	{
		get
		{
			return (mInst != null && mInst.mRb != null) ? mInst.mRb.velocity : Vector3.zero;
		}
		set
		{
			if (MathD.IsNanOrInfinity(value))
			{
				Debug.LogError("Trying to assign a NaN to the FloatingOrigin.localVelocity, ignoring");
				return;
			}

			if (mInst != null && mInst.mRb != null)
				mInst.mRb.velocity = value;
		}
	}

	/// <summary>
	/// Convenient shortcut to the Rigidbody position and setting the rigidbody's position.
	/// </summary>

	static public Vector3D truePosition
	{
		get
		{
			// The world position is the accumulated offset plus the local one; with no active
			// origin the offset alone holds the position.
			return (mInst != null) ? positionOffset + mInst.mTrans.position : positionOffset;
		}
		set
		{
			if (truePosition == value) return;

			// Positions further than 75000 units from the true origin are refused as well as NaN
			// or infinite ones.
			if (value.isNanOrInfinity || value.magnitude > 75000)
			{
				Debug.LogError("Invalid position: " + value);
				return;
			}

			if (mInst != null)
			{
				var pos = value - positionOffset;

				if (pos.isNanOrInfinity)
				{
					Debug.LogError("Trying to assign a NaN to the FloatingOrigin.truePosition, ignoring");
					return;
				}

				// CheckPosition may shift the origin and place the object itself; only when it
				// does not is the local position set directly.
				if (!mInst.CheckPosition(pos))
				{
					mInst.mTrans.position = (Vector3)pos;
				}
			}
			else positionOffset = value;
		}
	}

	/// <summary>
	/// Convenient shortcut to the Rigidbody velocity and setting the rigidbody's velocity.
	/// </summary>

	static public Vector3D trueVelocity
	{
		get
		{
			return (mInst != null && mInst.mRb != null) ? velocityOffset + mInst.mRb.velocity : velocityOffset;
		}
		set
		{
			if (value.isNanOrInfinity)
			{
				Debug.LogError("Trying to assign a NaN to the FloatingOrigin.trueVelocity, ignoring");
				return;
			}

			if (mInst != null && mInst.mRb != null)
			{
				var vel = value - velocityOffset;
				if (!mInst.CheckVelocity(vel)) mInst.mRb.velocity = (Vector3)vel;
			}
			else velocityOffset = value;
		}
	}

	/// <summary>
	/// Distance from the Sun to Earth in Astronomical Units.
	/// https://en.wikipedia.org/wiki/Astronomical_unit
	/// </summary>

	static public double distanceAU { get { return 1d; } }

	void Awake ()
	{
		mTrans = transform;
		mRb = GetComponent<Rigidbody>();

		var ob = GetComponent<AffectedByFloatingOrigin>();

		if (ob != null)
		{
			Debug.LogError("FloatingOrigin and AffectedByFloatingOrigin scripts should not be on the same game object", gameObject);
			Destroy(ob);
		}

		mFloatingOffsetID = string.IsNullOrEmpty(shaderOffsetValue) ? -1 : Shader.PropertyToID(shaderOffsetValue);
		if (mFloatingOffsetID != -1) Shader.SetGlobalVector(mFloatingOffsetID, mFloatingOffset);

		mWrappedOffsetID = string.IsNullOrEmpty(wrappedOffsetValue) ? -1 : Shader.PropertyToID(wrappedOffsetValue);
		if (mWrappedOffsetID != -1) Shader.SetGlobalVector(mWrappedOffsetID, (Vector3)mWrappedOffset);
	}

	void OnEnable ()
	{
		if (mInst)
		{
			Debug.LogError("Only one floating origin should be used!", this);
			enabled = false;
		}
		else
		{
			mInst = this;
			// Moves the stored offset back into local space, so a position set while inactive is
			// reapplied when enabled.
			var pos = positionOffset;
			positionOffset = Vector3D.zero;
			if (!CheckPosition(pos)) mTrans.position = (Vector3)pos;
			mNextPos = Time.time + 1f;
		}
	}

	void OnDisable ()
	{
		if (mInst == this)
		{
			mInst = null;
			// The velocity offset is not reset here, only the position offset.
			positionOffset = Vector3.zero;
		}
	}

	void Update ()
	{
		var pos = mTrans.position;

		if (MathD.IsNanOrInfinity(pos))
		{
			Debug.LogError("FloatingOrigin is NaN", this);
			Application.Quit();
			return;
		}

		var time = Time.time;

		// After a shift the next position check is delayed by one second.
		if (mNextPos <= time && positionThreshold > 0f && CheckPosition((Vector3D)pos))
		{
			mNextPos = time + 1;
		}

		if (velocityThreshold > 0f && mNextVel <= time && mRb != null && CheckVelocity((Vector3D)mRb.velocity))
		{
			mNextVel = time + 1;
		}

		if (mFloatingOffsetID != -1) Shader.SetGlobalVector(mFloatingOffsetID, mFloatingOffset);
	}

	/// <summary>
	/// Check to see whether the position needs to be adjusted.
	/// </summary>

	bool CheckPosition (Vector3D localPos)
	{
		var newPos = localPos;
		// With ignoreY the vertical component is never shifted away, so Y stays in local space.
		if (ignoreY) newPos.y = 0;

		if (positionIncrements != 0f)
		{
			double inc = positionThreshold * positionIncrements;
			// Rounds to whole increments; e.g. threshold 3000 and increments 0.5 give steps of
			// 1500, so x = 3400 becomes 3000.
			newPos.x = (double)MathD.Round(newPos.x / inc) * inc;
			if (!ignoreY) newPos.y = (double)MathD.Round(newPos.y / inc) * inc;
			newPos.z = (double)MathD.Round(newPos.z / inc) * inc;
		}

		// The threshold test uses the rounded position, so rounding down can keep the origin from
		// shifting.
		if (newPos.sqrMagnitude > positionThreshold * positionThreshold)
		{
			if (!CanAdjustPosition()) return false;

			// Cache the offset to adjust renderers and trails with
			var offset = -newPos;

			if (onPreReposition != null)
				onPreReposition(offset);

			// positionOffset grows by newPos while the object moves back by the same amount, so
			// truePosition stays the same.
			positionOffset -= offset;
			mTrans.position = (Vector3)(localPos + offset);

			// Particles on this object are moved by the same offset so they stay in place relative
			// to the object.
			AffectedByFloatingOrigin.AdjustParticles(gameObject, offset);
			FinishRepositioning(offset);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Adjusting the position while these operations are taking place will result in objects in the
	/// mesh merging list remaining in place, likely resulting in visual glitches.
	/// </summary>

	bool CanAdjustPosition ()
	{
		// These entities register for a callback when they are about to change their positions
		// in background threads. Adjusting the floating origin while this is happening would result
		// in visual glitches.
		int count = WorkerThread.remainingCallbackCount;
		if (count > 0) return false;

		// Merging meshes -- same exact issue as above
		if (MergeMeshes.activeCount > 0) return false;

		if (canRepositionCheck != null)
		{
			bool val = true;
			canRepositionCheck(ref val);
			return val;
		}
		return true;
	}

	/// <summary>
	/// Finish adjusting the position.
	/// </summary>

	static void FinishRepositioning (Vector3D offset)
	{
		// Adjust all affected objects
		foreach (var ob in AffectedByFloatingOrigin.list)
			ob.AdjustPosition(offset);

		mFloatingOffset.x = (float)positionOffset.x;
		mFloatingOffset.y = (float)positionOffset.y;
		mFloatingOffset.z = (float)positionOffset.z;

		mWrappedOffset += offset;
		// Each axis is kept in the range [0, 4096) so the shader value stays small and precise in
		// float.
		mWrappedOffset.x = MathD.Repeat(mWrappedOffset.x, 4096);
		mWrappedOffset.y = MathD.Repeat(mWrappedOffset.y, 4096);
		mWrappedOffset.z = MathD.Repeat(mWrappedOffset.z, 4096);

		if (mFloatingOffsetID != -1) Shader.SetGlobalVector(mFloatingOffsetID, mFloatingOffset);
		if (mWrappedOffsetID != -1) Shader.SetGlobalVector(mWrappedOffsetID, (Vector3)mWrappedOffset);

		if (onPostReposition != null)
			onPostReposition();
	}

	/// <summary>
	/// Limit the velocity if we've reached the velocity threshold.
	/// </summary>

	bool CheckVelocity (Vector3D newVel)
	{
		var offset = -newVel;
		if (ignoreY) offset.y = 0;

		// Velocity is shifted only once its magnitude passes the threshold; the whole velocity
		// then moves into velocityOffset.
		if (offset.sqrMagnitude > velocityThreshold * velocityThreshold)
		{
			if (!CanAdjustVelocity()) return false;

			velocityOffset -= offset;
			mRb.velocity = (Vector3)(newVel + offset);

			// Adjust all affected objects
			foreach (var ob in AffectedByFloatingOrigin.list)
				ob.AdjustVelocity(offset);
			return true;
		}
		return false;
	}

	///// <summary>
	///// Adjusting the velocity while these operations are taking place will result in objects in the
	///// mesh merging list remaining in place, likely resulting in visual glitches.
	///// </summary>

	bool CanAdjustVelocity ()
	{
		// These entities register for a callback when they are about to change their positions
		// in background threads. Adjusting the floating origin while this is happening would result
		// in visual glitches.
		int count = WorkerThread.remainingCallbackCount;
		// Any pending worker callback or mesh merge blocks the change, as it does for a position
		// shift.
		if (count != 0) return false;

		// Merging meshes -- same exact issue as above
		if (MergeMeshes.activeCount != 0) return false;

		if (canRepositionCheck != null)
		{
			bool val = true;
			canRepositionCheck(ref val);
			if (!val) return false;
		}
		return true;
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Script responsible for GameWind shader wind direction and strength.
/// There is always only one wind at a time -- if multiple exist, they will always mimic the first one's state.
/// </summary>

public partial class GameWind : MonoBehaviour
{
	static GameWind mInst;

	/// <summary>
	/// Wind angle and strength.
	/// </summary>

	[Range(-180f, 180f)] public float currentAngle;
	[Range(0f, 3f)] public float currentStrength = 0.75f;

	/// <summary>
	/// Cached transform reference.
	/// </summary>

	[System.NonSerialized] Transform mTrans;
	[System.NonSerialized] TNObject mTNO;
	[System.NonSerialized] float mNextChange = 0f;

	/// <summary>
	/// Wind strength range.
	/// </summary>

	public Vector2 windStrengthRange = new Vector2(0.5f, 1f);

	/// <summary>
	/// Whether the wind is active.
	/// </summary>

	public bool isActive = true;

	public TNObject tno
	{
		get
		{
			if (mTNO == null) mTNO = GetComponent<TNObject>();
			return mTNO;
		}
	}

	/// <summary>
	/// Current kind of wind.
	/// </summary>

	static public float angle { get { return (mInst != null) ? mInst.currentAngle : 0f; } }
	static public float strength { get { return (mInst != null) ? mInst.currentStrength * Weather.windMultiplier + Weather.windExtra : 0f; } }

	static public Vector3 direction
	{
		get
		{
			float strength;
			Vector3 dir;
			GetAt(out dir, out strength);
			return dir;
		}
	}

	[System.Obsolete("First and last parameters are no longer used")]
	static public void GetAt (Vector3 pos, out float angle, out float strength, bool atmospheric = false)
	{
		GetAt(out angle, out strength);
	}

	/// <summary>
	/// Get the wind angle and strength.
	/// </summary>

	static public void GetAt (out float angle, out float strength)
	{
		if (mInst != null)
		{
			angle = mInst.currentAngle;
			strength = mInst.currentStrength * Weather.windMultiplier + Weather.windExtra;
		}
		else
		{
			angle = 0f;
			strength = 0f;
		}
	}

	/// <summary>
	/// Get the wind's direction (the way its angle turns it) and strength.
	/// </summary>

	static public void GetAt (out Vector3 dir, out float strength)
	{
		float angle;
		GetAt(out angle, out strength);
		dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
	}

	[System.Obsolete("First and last parameters are no longer used")]
	static public void GetAt (Vector3 pos, out Vector3 dir, out float strength, bool atmospheric = false)
	{
		GetAt(out dir, out strength);
	}

	/// <summary>
	/// Get the wind as a directional vector.
	/// </summary>

	[System.Obsolete("The last parameter is no longer used")]
	static public void GetAt (out Vector3 dir, out float strength, bool atmospheric = false)
	{
		GetAt(out dir, out strength);
	}

	/// <summary>
	/// Average wind strength, useful for pre-calculated paths.
	/// </summary>

	static public float averageStrength { get { return (mInst != null) ? (mInst.windStrengthRange.x + mInst.windStrengthRange.y) * 0.5f : 0.75f; } }

	static int SID_GameWindOffset = -1;
	static int SID_GameWind = -1;

	/// <summary>
	/// All set.
	/// </summary>

	void Start ()
	{
		mTrans = transform;

		// An instance with a network uid other than 0 always takes over the shared slot. Local
		// copies only take the slot when it is empty.
		if (mInst == null || (tno != null && tno.uid != 0)) mInst = this;

		// Shader property IDs are looked up once and kept in static fields, so all instances share
		// them.
		if (SID_GameWindOffset == -1) SID_GameWindOffset = Shader.PropertyToID("GameWindOffset");
		if (SID_GameWind == -1) SID_GameWind = Shader.PropertyToID("GameWind");

		mTargetAngle = currentAngle;
		mTargetStrength = currentStrength;

		// Rebuilding the method list lets the OnWind RFC be found on this TNObject.
		if (tno != null) mTNO.rebuildMethodList = true;
	}

	/// <summary>
	/// Deal with the singleton instance.
	/// </summary>

	void OnDestroy ()
	{
		// Only the shared instance clears the global shader vectors. Destroying a copy must not
		// stop the wind for the others.
		if (mInst == this)
		{
			mInst = null;
			Shader.SetGlobalVector(SID_GameWindOffset, Vector4.zero);
			Shader.SetGlobalVector(SID_GameWind, Vector4.zero);
		}
	}

	[System.NonSerialized] float mTargetAngle, mTargetStrength;

	[System.NonSerialized] double mX, mY;

	/// <summary>
	/// Set shader properties, if needed.
	/// </summary>

	void Update ()
	{
		float delta = Time.deltaTime;

		// A copy takes the shared slot when it has been left empty.
		if (mInst == null) mInst = this;

		// Copies only follow the shared instance's angle and skip all simulation and shader
		// writes.
		if (mInst != this && mInst != null)
		{
			mTrans.localEulerAngles = new Vector3(0f, mInst.currentAngle, 0f);
			return;
		}

		if (isActive && !TNManager.isJoiningChannel)
		{
			bool send = false;
			float time = Time.time;

			// Only the owner of the TNObject, or an instance with no TNObject at all, picks new
			// targets. Other clients receive them through OnWind.
			if (mTNO == null || mTNO.isMine)
			{
				if (mNextChange < time)
				{
					send = TNManager.isConnected;
					// The next change comes 8 to 14 seconds later.
					mNextChange = time + 8f + Random.value * 6f;
					mTargetAngle += Random.Range(-45f, 45f);
					float str = Random.Range(windStrengthRange.x, windStrengthRange.y);
					// Each change moves the target strength by at most 0.25 toward a random value
					// within windStrengthRange.
					mTargetStrength = Mathf.MoveTowards(mTargetStrength, str, 0.25f);
				}
			}

			// The angle turns at 7.5 degrees per second and the strength changes at 0.05 per
			// second. For example, a 45 degree swing takes 6 seconds.
			currentAngle = Mathf.MoveTowardsAngle(currentAngle, mTargetAngle, 7.5f * delta);
			currentStrength = Mathf.MoveTowards(currentStrength, mTargetStrength, 0.05f * delta);

			// Sending with AllSaved keeps the last call on the server, so players who join later
			// start from the same state.
			if (send && mTNO != null)
				mTNO.Send("OnWind", Target.AllSaved, mTargetAngle, mTargetStrength, currentAngle, currentStrength);
		}

		mTrans.localEulerAngles = new Vector3(0f, mInst.currentAngle, 0f);

		float strength;
		Vector3 dir;
		GetAt(out dir, out strength);
		Shader.SetGlobalVector(SID_GameWind, new Vector4(dir.x, dir.z, strength, 1f));
		// The offset scroll speed is remapped so it is never below 0.25 times the base rate. For
		// example, a strength of 0 gives 0.25 and a strength of 1 gives 1.
		strength = 0.25f + 0.75f * strength;
		mX += dir.x * delta * strength * 4f;
		mY += dir.z * delta * strength * 4f;

		// The offsets are wrapped at ±3000 so the accumulated double stays small enough to keep
		// float precision when cast for the shader.
		if (mX > 3000.0) mX -= 3000.0;
		else if (mX < -3000.0) mX += 3000.0;

		if (mY > 3000.0) mY -= 3000.0;
		else if (mY < -3000.0) mY += 3000.0;

		Shader.SetGlobalVector(SID_GameWindOffset, new Vector4((float)mX, (float)mY, strength, 1f));
	}

	[RFC]
	void OnWind (float ta, float ts, float ca, float cs)
	{
		// The current values are overwritten as well as the targets, so receivers snap to the
		// sender's state.
		mTargetAngle = ta;
		mTargetStrength = ts;
		currentAngle = ca;
		currentStrength = cs;
	}
}

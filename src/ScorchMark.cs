/*
 * Fades a projected decal, and an optional light, in and out, and keeps every enabled mark in a
 * static list for reuse. Create returns a nearby live mark of the same prefab if one exists. It
 * also rejects positions beyond the prefab's cached maxDistance; otherwise it spawns a mark
 * through DynamicRoot and places it. Each Update moves alpha toward a target that drops over time
 * once fadeOutDelay has passed. When the target reaches zero, Update hides the projector and, with
 * autoDestroy, destroys the object.
 */
using UnityEngine;
using System.Collections.Generic;
using TNet;

/// <summary>
/// A quick scorch mark script. Placed on an object that fades in and out.
/// </summary>

public class ScorchMark : MonoBehaviour
{
	[Range(0.05f, 1f)]
	[Tooltip("How long it takes for the scorch mark to fade in")]
	public float fadeInTime = 0.2f;

	[Tooltip("How long it takes for the scorch mark to fade out")]
	public float fadeOutTime = 30f;

	[Tooltip("Delay in seconds before the decal begins to fade out")]
	public float fadeOutDelay;

	[Range(0.1f, 1f)]
	public float snapRange = 0.25f;

	[Tooltip("Maximum distance at which the scorch mark is still visible")]
	public float maxDistance = 100f;

	[Tooltip("Whether the scorch mark will be auto-destroyed at the end")]
	public bool autoDestroy = true;

	public Projector projector;
	public Light lightSource;
	public Transform rotationTrans;

	static public TNet.List<ScorchMark> list = new TNet.List<ScorchMark>();
	/// <summary>
	/// Maps a prefab name to the maxDistance read from its first instance, so later Create calls
	/// can reject far positions without spawning.
	/// </summary>
	[System.NonSerialized] static Dictionary<string, float> mMaxDistances = new Dictionary<string, float>();

	float mTarget = 1f;
	float mBaseIntensity = 1f;
	Transform mTrans;
	Material mMat;
	Color mColor;
	float mAlpha;
	float mAppearTime;
	string mPrefab;
	float mRangeSquared;
	float mFadeOutStart;
	bool mEnabled;

	static public void SetActive (bool state)
	{
		for (int i = 0; i < list.size; ++i)
		{
			var obj = list.buffer[i];

			// Only marks currently showing are toggled, so hidden marks stay off.
			if (obj.mEnabled)
				obj.projector.enabled = state;
		}
	}

	public float alpha { get { return mAlpha; } }

	public float targetAlpha
	{
		get { return mTarget; }
		set
		{
			// While an appear delay is counting down, any visible target is held at 0.001; every
			// set also restarts the fade-out delay, at least 0.1 seconds.
			if (mAppearTime > 0 && value > 0.001f)
			{
				mTarget = 0.001f;
			}
			else
			{
				mTarget = Mathf.Clamp01(value);
			}
			mFadeOutStart = Time.time + Mathf.Max(fadeOutDelay, 0.1f);
		}
	}

	void Awake ()
	{
		mTrans = transform;
		Material m = projector.material;
		// Each mark owns a material copy so its alpha leaves shared projectors alone; OnDestroy
		// frees it.
		mMat = new Material(m);
		mColor = mMat.color;
		projector.material = mMat;
		// Squared snap radius: orthographicSize 2 and snapRange 0.25 give 0.5, stored as 0.25.
		mRangeSquared = projector.orthographicSize * snapRange;
		mRangeSquared *= mRangeSquared;

		if (lightSource != null)
		{
			mBaseIntensity = lightSource.intensity;
		}
	}

	void OnEnable ()
	{
		mTarget = 1f;
		mAlpha = 0f;

		if (lightSource != null)
		{
			lightSource.intensity = fadeInTime > 0f ? 0f : mBaseIntensity;
			lightSource.enabled = (fadeInTime > 0f) ? false : (mBaseIntensity > 0.01f);
		}

		// With no fade-in the projector shows at once; otherwise it stays off until Update raises
		// alpha.
		mEnabled = (fadeInTime == 0f); 
		projector.enabled = mEnabled;
		list.Add(this);
	}

	void Start ()
	{
		mFadeOutStart = Time.time + Mathf.Max(fadeOutDelay, 0.1f);
	}

	void OnDisable () { list.Remove(this); }
	void OnDestroy () { Destroy(mMat); }

	void Update ()
	{
		// Guards the divisions below; afterwards fadeInTime is never zero, so later OnEnable calls
		// start hidden.
		if (fadeInTime <= 0f) fadeInTime = 0.001f;
		if (fadeOutTime <= 0f) fadeOutTime = 0.001f;

		float delta = Time.deltaTime;
		float distSqr = (FloatingOrigin.localPosition - mTrans.position).sqrMagnitude;
		float maxDist = maxDistance * maxDistance;

		if (mTarget > mAlpha && distSqr < maxDist)
		{
			if (mAppearTime > 0)
			{
				mAppearTime -= delta;

				if (mAppearTime > 0)
				{
					return;
				}
				else
				{
					// Carries the overshoot into this frame: 0.01 seconds left and a 0.016 delta
					// leave 0.006 of fade-in.
					delta = -mAppearTime;
					mAppearTime = 0;
				}
			}

			mAlpha += delta / fadeInTime;
			if (mAlpha > mTarget) mAlpha = mTarget;

			// We don't want to destroy this object, we want to re-enable it in case it gets used later on
			mEnabled = mColor.a * mAlpha > 0f;
			projector.enabled = mEnabled;
		}
		else if (mTarget > 0f)
		{
			mAlpha = mTarget;

			// We don't want to destroy this object, we want to re-enable it in case it gets used later on
			mEnabled = mColor.a * mAlpha > 0f;
			projector.enabled = mEnabled;
		}
		else
		{
			mAlpha = 0f;
			projector.enabled = false;
			mEnabled = false;

			if (autoDestroy)
			{
				DynamicRoot.Destroy(gameObject);
			}
			return;
		}

		// The target falls below zero over fadeOutTime, sending the next Update into the hiding
		// branch.
		if (mFadeOutStart < Time.time) mTarget -= delta / fadeOutTime;

		if (lightSource != null)
		{
			// Light shows only in the upper half of alpha: 0.75 gives 0.5, squared 0.25, times the
			// base intensity.
			float val = Mathf.Clamp01(mAlpha * 2f - 1f);
			val *= val;
			val *= mBaseIntensity;

			lightSource.intensity = val;
			lightSource.enabled = (val > 0.01f);
		}

		mMat.color = new Color(mColor.r, mColor.g, mColor.b, mColor.a * mAlpha);
	}

	static public ScorchMark Get (string prefab, Vector3 pos)
	{
		for (int i = 0; i < list.size; ++i)
		{
			var obj = list.buffer[i];
			if (obj.mPrefab != prefab) continue;
			if ((obj.mTrans.position - pos).sqrMagnitude < obj.mRangeSquared) return obj;
		}
		return null;
	}

	static public ScorchMark Create (string prefab, Vector3 pos, Vector3 up, float appearTime = 0f)
	{
		// If an existing scorchmark is next to this
		for (int i = 0; i < list.size; ++i)
		{
			var obj = list.buffer[i];
			if (obj.mPrefab != prefab) continue;
			if ((obj.mTrans.position - pos).sqrMagnitude < obj.mRangeSquared) return obj;
		}

		// Don't create scorch marks too far away
		float maxDist;
		// An unknown prefab distance means one instance is spawned to read it, then destroyed if
		// pos is too far.
		bool cacheMax = mMaxDistances.TryGetValue(prefab, out maxDist);
		float distSqr = ((Vector3)FloatingOrigin.localPosition - pos).sqrMagnitude;
		if (cacheMax && distSqr > maxDist * maxDist) return null;
		
		// Create a new scorch mark
		var dr = DynamicRoot.Create(prefab);
		if (dr == null) return null;
		var sm = dr.GetComponent<ScorchMark>();
		if (sm == null) return null;

		if (!cacheMax)
		{
			maxDist = sm.maxDistance * sm.maxDistance;
			mMaxDistances[prefab] = sm.maxDistance;

			if (distSqr > maxDist)
			{
				DynamicRoot.Destroy(dr);
				return null;
			}
		}

		var t = sm.mTrans;
		t.position = pos;
		t.up = up;
		sm.mPrefab = prefab;
		// With target 0, the next Update hides the mark, and destroys it with autoDestroy, unless
		// targetAlpha is raised first.
		sm.mTarget = 0f;
		sm.mAppearTime = appearTime;

		if (sm.rotationTrans != null)
		{
			Vector3 rot = sm.rotationTrans.localEulerAngles;
			rot.y = Random.Range(0f, 360f);
			sm.rotationTrans.localEulerAngles = rot;
		}
		return sm;
	}
}

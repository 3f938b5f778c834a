using UnityEngine;
using TNet;

/// <summary>
/// Script that attenuates the intensity of the lights based on their distance to the camera.
/// </summary>

[RequireComponent(typeof(Light))]
public class GlowingLight : MonoBehaviour, IStartable
{
	static public List<GlowingLight> list = new List<GlowingLight>();

	/// <summary>
	/// When the light should be visible:
	/// </summary>

	public enum ActiveTime
	{
		Always,
		Night,
		Day,
		PoweredObject,
		Container,
		HeadLight,
		BrakeLight,
	}

	/// <summary>
	/// When the glowing light should be active.
	/// </summary>

	[Tooltip("When the light should be active")]
	public ActiveTime activeTime = ActiveTime.Night;

	/// <summary>
	/// AutoAdjustable component to use as the source of the alpha.
	/// </summary>

	[Tooltip("AutoAdjustable component to use as the source of the alpha")]
	public AutoAdjustable autoAdjustable;

	/// <summary>
	/// Whether this light's nearby presence effectively hides the night light.
	/// Bright light sources should do this.
	/// </summary>

	[Tooltip("Whether this light's nearby presence effectively hides the night light. Bright light sources should do this.")]
	public bool hidesNightLight = false;

	/// <summary>
	/// Light's priority when it comes to distance checks. More important lights should
	/// have a lower priority value, making them appear in front.
	/// </summary>

	[Range(0.01f, 10f)]
	[Tooltip("Light's priority when it comes to distance checks. More important lights should have a lower priority value, making them appear in front.")]
	public float priorityMultiplier = 1f;

	/// <summary>
	/// Light's range multiplier used in distance checks.
	/// The shorter the range, the less important the light is.
	/// </summary>

	[Range(0.01f, 10f)]
	[Tooltip("Light's range multiplier used in distance checks. The shorter the range, the less important the light is.")]
	public float rangeMultiplier = 1f;

	/// <summary>
	/// Lights affecting water quickly kill the performance.
	/// As an optimization, this can be kept off.
	/// </summary>

	[Tooltip("Lights affecting water quickly kill the performance. As an optimization, this can be kept off.")]
	public bool canAffectWater = true;

	/// <summary>
	/// Whether this light will affect trees.
	/// </summary>

	[Tooltip("Whether this light will affect trees")]
	public bool canAffectTrees = true;

	/// <summary>
	/// If true, transform's scale will affect the light's range and intensity.
	/// </summary>

	[Tooltip("If true, transform's scale will affect the light's range and intensity")]
	public bool affectedByScale = false;

	/// <summary>
	/// Time it takes a newly enabled light to fade in. 2 means 0.5 seconds. 4 means 0.25 seconds, etc.
	/// </summary>

	[Range(0f, 100f)]
	[Tooltip("Time it takes a newly enabled light to fade in. 2 means 0.5 seconds. 4 means 0.25 seconds, etc.")]
	public float lerpFactor = 2f;

	[System.NonSerialized]
	public bool shadowsAreEnabled = false;
	[System.NonSerialized]
	public float distanceToOrigin = float.MaxValue;
	[System.NonSerialized]
	public float activePriority = 1f;
	[System.NonSerialized]
	public float targetAlpha = 1f;

	const float fadeStartPercent = 0.8f;

	protected Light mLight;
	protected Transform mTrans;

	protected float mBaseAlpha;
	protected float mDistanceAttenuatedAlpha;
	protected float mBaseRange = 1f;
	protected float mBaseIntensity = 1f;

	protected float mBaseShadows = 1f;
	protected float mShadows;

	protected bool mIsOn = false;
	protected bool mIsStationary;
	protected bool mAffectingWater = true;
	protected bool mAffectingTrees = true;

	protected LightShadows mShadowState;

	protected IPoweredObject mPowered;
	protected ContainerObject mContainer;
	protected ControllableEntity mVehicle;
	protected SensorObject mSensor;
	protected VehiclePart mPart;
	protected Vector3D mPos;

	/// <summary>
	/// Light's overall alpha value. Will be at 0 if the light shouldn't show, obviously.
	/// </summary>

	public float alpha { get { return mDistanceAttenuatedAlpha; } }

	/// <summary>
	/// If shadow state is not disabled, then it's valid.
	/// </summary>

	public bool shouldHaveShadows { get { return mShadowState != LightShadows.None; } }

	/// <summary>
	/// Base intensity used for calculations. Overridden by the Player light.
	/// </summary>

	protected virtual float baseIntensity { get { return mBaseIntensity; } }

	/// <summary>
	/// Light's base range. Used for area checks.
	/// </summary>

	protected virtual float baseRange { get { return mBaseRange; } }

	/// <summary>
	/// Queue ourselves up.
	/// </summary>

	protected virtual void Awake () { TNUpdater.AddStart(this); }
	/// <summary>
	/// Before OnStart has run, mLight is null and the light is not listed; OnStart adds it itself.
	/// </summary>
	protected virtual void OnEnable () { if (mLight != null) list.Add(this); }
	protected virtual void OnDisable () { if (mLight != null) list.Remove(this); }

	/// <summary>
	/// Cache the transform for performance.
	/// </summary>

	public virtual void OnStart ()
	{
		if (mWaterMask == -1) mWaterMask = LayerMask.GetMask("Water");
		if (mTreeMask == -1) mTreeMask = LayerMask.GetMask("Trees");

		mTrans = transform;
		mLight = GetComponent<Light>();
		// The light starts disabled; UpdateLight turns it on once its alpha is above the
		// threshold.
		mLight.enabled = false;
		mShadowState = mLight.shadows;
		mBaseIntensity = mLight.intensity;
		mBaseRange = mLight.range;
		mBaseShadows = mLight.shadowStrength;
		mCullingMask = mLight.cullingMask;
		mAffectingWater = ((mCullingMask & mWaterMask) != 0);
		mAffectingTrees = ((mCullingMask & mTreeMask) != 0);
		
		// Cache some components for quicker access via ShouldBeOn()
		mPowered = GetComponentInParent<IPoweredObject>();
		mContainer = mPowered as ContainerObject;
		mPart = GetComponentInParent<VehiclePart>();
		mVehicle = GetComponentInParent<ControllableEntity>();
		mSensor = mPowered as SensorObject;

		list.Add(this);

		// Lights not on a Vehicle count as stationary, so water and tree overlap are worked out
		// once from a fixed world position.
		if (mVehicle == null || !(mVehicle is Vehicle))
		{
			mIsStationary = true;
			mPos = FloatingOrigin.positionOffset + mTrans.position;

			if (canAffectTrees && !UILoadingScreen.isVisible && PlaceTrees.isReady)
			{
				// Check initial tree intersection without a worker thread
				mAffectingTrees = PlaceTrees.IntersectsWithTree(mPos, 2.0 + mBaseRange);
			}
			if (canAffectWater) CheckWater();
		}
		else
		{
			mIsStationary = false;
			mAffectingTrees = canAffectTrees;
		}

		// A lerpFactor below 100 fades in from zero; 100 or more means the light starts fully on.
		if (lerpFactor < 100f)
		{
			mLight.intensity = 0f;
			mLight.shadows = LightShadows.None;
		}
		else
		{
			mIsOn = true;
			mBaseAlpha = 1f;
			mShadows = 1f;

			// Water is only lit when the light reaches within 2 units of the water height, taking
			// half the range below the light.
			SetMask(mWaterMask, mAffectingWater && mTrans.position.y - mBaseRange * 0.5f < 2f);
			SetMask(mTreeMask, mAffectingTrees);
		}
	}

	/// <summary>
	/// Check all lights that can affect trees in a worker thread.
	/// </summary>

	static public void CheckAllLights ()
	{
		// This check should start on the main thread, so all lights would warrant an update by default
		List<GlowingLight> targets = new List<GlowingLight>();

		for (int i = 0; i < list.size; ++i)
		{
			GlowingLight gl = list.buffer[i];
			// Set to true first so that trees stay lit until the worker thread finishes its check.
			if (gl.canAffectTrees && gl.mIsStationary) { gl.mAffectingTrees = true; targets.Add(gl); }
		}

		WorkerThread.Create(delegate ()
		{
			// All lights for the current tile
			for (int i = 0; i < targets.size; ++i)
			{
				GlowingLight gl = targets.buffer[i];
				if (gl.canAffectTrees && gl.mIsStationary)
					gl.mAffectingTrees = PlaceTrees.IntersectsWithTree(gl.mPos, 2.0 + gl.mBaseRange, true);
			}
		});
	}

	/// <summary>
	/// Check to see if this light's origin is intersecting the water (check the light's range around it).
	/// </summary>

	void CheckWater ()
	{
		float range = mBaseRange;
		Vector3 pos = mTrans.position;

		// Only lights whose lower half range comes near the water plane get the terrain scan; it
		// starts out assuming water.
		if (pos.y - range * 0.5f < 2f)
		{
			mAffectingWater = true;

			WorkerThread.Create(delegate ()
			{
				int x0 = Mathf.RoundToInt(pos.x - range);
				int x1 = Mathf.RoundToInt(pos.x + range) + 1;
				int z1 = Mathf.RoundToInt(pos.z + range) + 1;

				for (int x, z = Mathf.RoundToInt(pos.z - range); z < z1; ++z)
				{
					for (x = x0; x < x1; ++x)
					{
						float height = ProceduralTerrain.SampleHeight(x, z);
						// Terrain below height 0 is taken as water; one such sample is enough.
						if (height < 0f)
						{
							mAffectingWater = true;
							return;
						}
					}
				}
				mAffectingWater = false;
			});
		}
		else mAffectingWater = false;
	}

	/// <summary>
	/// Whether the light should be on.
	/// </summary>

	public virtual bool ShouldBeOn (bool isNightTime)
	{
		ActiveTime at = activeTime;
		if (at == ActiveTime.Always) return true;

		// Inactive vehicle parts switch off every light but Always ones.
		if (mPart != null && !mPart.isActive) return false;

		if (at == ActiveTime.HeadLight || at == ActiveTime.BrakeLight)
		{
			if (mVehicle == null) return false;
			// Vehicle lights need night, the local player inside, power, and the vehicle's
			// "lights" value, which defaults to on.
			bool state = isNightTime && mVehicle.containsMe && mVehicle.isActiveAndPowered && mVehicle.Get<bool>("lights", true);

			if (state && at == ActiveTime.BrakeLight)
			{
				LandVehicle lv = mVehicle as LandVehicle;

				if (lv != null && lv.brake01 < 0.25f)
				{
					// Under 25% brake at night the brake light glows at half strength.
					targetAlpha = isNightTime ? 0.5f : 0f;
				}
				else targetAlpha = 1f;
			}

			return state;
		}

		// Headless vehicles should not fake the lights when they are not being driven
		// (e.g. just sitting on the ground due to invalid spawn point) -- this would be a waste on performance.
		if (mVehicle != null && mVehicle.mainPlayer == null)
		{
			Vehicle v = mVehicle as Vehicle;
			if (v != null && v.followTarget == null) return false;
		}

		// If there is a powered object, it must be non-zero
		if (at == ActiveTime.Container) return (mContainer != null && mContainer.availablePercent > 0.0);
		if (at == ActiveTime.PoweredObject)
		{
			if (mSensor != null) return mSensor.isActive && mSensor.activeOutput > 0f;
			return (mPowered != null && mPowered.activeUtilization > 0f);
		}
		return isNightTime ? (at == ActiveTime.Night) : (at == ActiveTime.Day);
	}

	/// <summary>
	/// Update the light's priority.
	/// </summary>

	public void UpdatePriority (bool isNightTime)
	{
		// Awake only queues OnStart, so mTrans stays null here until that runs.
		if (mTrans == null) Awake();

		if (mLight != null && (mIsOn || ShouldBeOn(isNightTime)))
		{
			// Range is subtracted, so a large light counts as nearer; distance can go negative.
			distanceToOrigin = ((Vector3)mTrans.position - FloatingOrigin.localPosition).magnitude - mBaseRange * rangeMultiplier;
			activePriority = distanceToOrigin * priorityMultiplier;
		}
		else
		{
			// Lights that are off get the lowest priority and sort last.
			distanceToOrigin = 1000f;
			activePriority = float.MaxValue;
		}
	}

	/// <summary>
	/// Calculate the minimum distance based on the light's range.
	/// </summary>

	static float GetMin (float val, float subtract, float multiply)
	{
		float a = val - subtract;
		// When val is no greater than subtract, the fade start is just val × multiply; otherwise
		// it is the smaller of the two, at least 30. For 150, 30, 0.8: min(120, 120) = 120.
		if (a <= 0f) return val * multiply;
		float b = Mathf.Min(a, val * multiply);
		return Mathf.Max(b, 30f);
	}

	/// <summary>
	/// Calculate how bright this light should be. Less visible in particulates.
	/// </summary>

	static public float CalculateIntensity (float distance, float min, float max)
	{
		float part = Weather.particulates;
		// With full particulates both fade bounds shrink to 65%.
		min *= Mathf.Lerp(1f, 0.65f, part);
		max *= Mathf.Lerp(1f, 0.65f, part);
		// Mathf.Lerp clamps, so the result is 1 before min and 0 after max.
		return Mathf.Lerp(1f, 0f, (distance - min) / (max - min));
	}

	/// <summary>
	/// Calculate how bright this light should be. Less visible in particulates.
	/// </summary>

	static public float CalculateIntensity (Vector3 pos, float min, float max)
	{
		float distance = Vector3.Distance(FloatingOrigin.localPosition, pos);
		float part = Weather.particulates;
		min *= Mathf.Lerp(1f, 0.65f, part);
		max *= Mathf.Lerp(1f, 0.65f, part);
		return Mathf.Lerp(1f, 0f, (distance - min) / (max - min));
	}

	/// <summary>
	/// Update the intensity of the light's alpha and shadows, if any.
	/// </summary>

	public virtual void UpdateLight (bool isNightTime, float lightDistance, float shadowDistance)
	{
		if (mLight == null) return;

		// Lights below y = 0 never show.
		float targetAplha = ((ShouldBeOn(isNightTime) && distanceToOrigin < lightDistance &&
			mTrans.position.y > 0f) ? targetAlpha : 0f);

		if (autoAdjustable != null) targetAplha *= autoAdjustable.alpha;

		// If this light utilizes a powered object, make sure the light is disabled when not in use
		if (activeTime == ActiveTime.PoweredObject)
		{
			if (mSensor != null)
			{
				if (!mSensor.isActive) targetAplha = 0f;
				else targetAplha *= Mathf.Sqrt(Mathf.Clamp01(mSensor.activeOutput));
			}
			else if (mPowered != null)
			{
				targetAplha *= Mathf.Sqrt(Mathf.Clamp01(mPowered.activeUtilization));
			}
		}

		// A light that is off and meant to stay off skips all the work below.
		if (!mIsOn && targetAplha < 0.001f) return;
		float lerp = (lerpFactor < 100f ? Time.deltaTime * lerpFactor : 1f);

		// Keep the lights on if the objects are still within range
		float min = GetMin(lightDistance, 30f, fadeStartPercent);

		mBaseAlpha = Mathf.Lerp(mBaseAlpha, targetAplha, lerp);
		mDistanceAttenuatedAlpha = mBaseAlpha * CalculateIntensity(distanceToOrigin, min, lightDistance);

		float scale = 1f;
		float val = mDistanceAttenuatedAlpha * baseIntensity;

		if (affectedByScale)
		{
			Vector3 size = transform.lossyScale;
			scale = (size.x + size.y + size.z) / 3f;
		}

		val *= scale;

		mLight.range = mBaseRange * scale;
		mLight.intensity = val;
		mIsOn = (val > 0.001f);
		mLight.enabled = mIsOn;

		// Adjust shadow strength if applicable
		if (mShadowState != LightShadows.None)
		{
			min = GetMin(shadowDistance, 25f, fadeStartPercent);
			// Shadows fade at half the alpha rate and only for lights picked as casters this
			// frame.
			mShadows = Mathf.MoveTowards(mShadows, (targetAplha > 0 && shadowsAreEnabled) ? 1f : 0f, lerp * 0.5f);
			float cameraAlpha = Mathf.Lerp(1f, 0f, (distanceToOrigin - min) / (shadowDistance - min));
			val = mShadows * mBaseShadows * cameraAlpha;
			mLight.shadowStrength = val;
			// Shadows are dropped entirely below 0.01 strength.
			mLight.shadows = (val > 0.01f) ? mShadowState : LightShadows.None;
		}

		if (mIsOn)
		{
			SetMask(mWaterMask, mAffectingWater && mTrans.position.y - mLight.range * 0.5f < 2f);
			SetMask(mTreeMask, mAffectingTrees);
		}
		else mDistanceAttenuatedAlpha = 0f;
	}

	static int mWaterMask = -1;
	static int mTreeMask = -1;
	[System.NonSerialized]
	int mCullingMask;

	/// <summary>
	/// Update the specified light mask's value.
	/// </summary>

	public void SetMask (int mask, bool set)
	{
		int mask1 = mCullingMask;
		if (set) mask1 |= mask;
		else mask1 &= ~mask;

		// The light's culling mask is only written when it actually changes.
		if (mCullingMask != mask1)
		{
			mCullingMask = mask1;
			mLight.cullingMask = mCullingMask;
		}
	}
}

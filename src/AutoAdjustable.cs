/*
 * Drives a faded 0–1 value for effects such as lights, sounds and particles from the state of the
 * surrounding entity. Awake queues the component with TNet's updater so OnStart runs later.
 * OnStart caches the powered object, part, entity and weapon found up the hierarchy, then runs
 * Update once. Each Update picks a raw target from activeState, applies the skill gate and
 * inversion, fades mValue01 toward that target and stores mValue as the fade times
 * finalMultiplier. Subclasses override finalMultiplier and OnChange to apply the result, and
 * OnChange runs only when mValue would change.
 */
using UnityEngine;

/// <summary>
/// Automatically adjustable generic script. It can represent things such as auras and light cones.
/// </summary>

abstract public class AutoAdjustable : MonoBehaviour, TNet.IStartable
{
	public enum Active
	{
		Always,
		NightTime,
		DayTime,
		WhenPowered,
		WhenNotEmpty,
		WhenCharging,
		Manual,
		HeadLight,
		BrakeLight,
		WhenFlying,
		WhenFiring,
		WhenRecharging,
		WhenBuffed,
		WhenInCombat,
		ExpirationTimer,
		CopyParent,
	}

	[Tooltip("When the state should be active")]
	public Active activeState = Active.WhenPowered;
	[Tooltip("Auto-adjustable parent node")]
    public AutoAdjustable parent;
	[Tooltip("Generic 'enable'-like flag")]
	public bool isActive = true;
	[Tooltip("Can be used for additional data")]
	public float percentage;
	[Tooltip("Whether the state should be inverted")]
	public bool inverted;
	[Tooltip("How quickly the effect will fade in")]
	public float fadeInSpeed;
	[Tooltip("How quickly the effect will fade out")]
	public float fadeOutSpeed;

	[Tooltip("If specified, at least one of these skills must be active for the state to be considered active")]
	[UnityEngine.Serialization.FormerlySerializedAs("skills")]
	public string[] activeSkill;
	[Tooltip("Used with the 'WhenBuffed' state, one of the following buffs must be active in order for the effect to be visible")]
	public string[] activeBuff;

	[Tooltip("How long the aura will be active, in seconds, before fading out")]
	public float expiration;
	[Tooltip("Whether the game object will be automatically destroyed when the effect expires. Only works with the ExpirationTimer setting.")]
	public bool autoDestroyOnExpire;

	[System.NonSerialized]
	[Tooltip("Manually-specified entity that created this aura (in case it's not a part of the entity's hierarchy)")]
	public ControllableEntity manualEntity;

	/// <summary>
	/// Final output after the multiplier. It starts at -1 so it differs from any non-negative
	/// target on the first Update.
	/// </summary>
	protected float mValue = -1f;
	/// <summary>
	/// Faded state before the multiplier. A value of -1 marks it as unset, which makes the next
	/// Update jump straight to the target without fading.
	/// </summary>
	protected float mValue01 = -1f;
	protected IPoweredObject mPowered;
	protected ContainerObject mContainer;
	protected ControllableEntity mVehicle;
	protected SensorObject mSensor;
	protected VehiclePart mPart;
	protected Weapon mWeapon;
	protected float mManual = 0f;
	/// <summary>
	/// Time.time at OnStart, which ExpirationTimer counts from.
	/// </summary>
	protected float mStartTime;

    /// <summary>
	/// Whether it's currently night time.
	/// </summary>

	static public bool isNightTime { get { return PlanetaryCycle.isNightTime; } }

	/// <summary>
	/// Current alpha.
	/// </summary>

	public float alpha { get { return mValue; } }

	/// <summary>
	/// Value that will be multiplied by the calculated state.
	/// </summary>

	[System.NonSerialized]
	public float multiplier = 1f;

	/// <summary>
	/// Subclasses fold extra scaling, such as global volume or distance, into this, and Update
	/// multiplies the faded value by it.
	/// </summary>
	protected virtual float finalMultiplier { get { return multiplier; } }

	/// <summary>
	/// Manual target alpha value. It can also be set in code.
	/// </summary>

	public float manualTarget { get { return mManual; } set { mManual = value; activeState = Active.Manual; } }

	/// <summary>
	/// Register with the global update queue.
	/// </summary>

	protected virtual void Awake () { TNet.TNUpdater.AddStart(this); }

	/// <summary>
	/// Perform initialization.
	/// </summary>

	public virtual void OnStart ()
	{
		mStartTime = Time.time;
		// Components are looked up once here, so later changes to the hierarchy are not picked up.
		// The container and sensor are casts of the powered component, so they are set only when
		// that component is one.
		mPowered = GetComponentInParent<IPoweredObject>();
		mContainer = mPowered as ContainerObject;
		mSensor = mPowered as SensorObject;
		mPart = GetComponentInParent<VehiclePart>();
		mVehicle = GetComponentInParent<ControllableEntity>();
		mWeapon = GetComponentInParent<Weapon>();
		// Runs one evaluation immediately so the first value is applied before the next frame.
		Update();
	}

	/// <summary>
	/// Only the final value is cleared and mValue01 keeps its fade, so after re-enabling, the next
	/// Update sees a mismatch and reapplies the value through OnChange.
	/// </summary>
	protected void OnDisable () { mValue = 0f; }

	/// <summary>
	/// Adjust the state.
	/// </summary>

	protected virtual void Update ()
	{
		ControllableEntity v = mVehicle;
		// A manually assigned entity stands in only when none is found in the parent hierarchy.
		if (v == null) v = manualEntity;
		// Defaults to 1, so branches that only switch off on a failing condition leave the effect
		// fully on.
		float val = 1f;

		if (!isActive)
		{
			val = 0f;
		}
		else if (activeState == Active.Manual)
		{
			val = mManual;
		}
		else if (activeState == Active.NightTime)
		{
			val = isNightTime ? 1f : 0f;
		}
		else if (activeState == Active.DayTime)
		{
			val = isNightTime ? 0f : 1f;
		}
		else if (activeState == Active.WhenFlying)
		{
			AirVehicle air = v as AirVehicle;

			if (air == null)
			{
				val = 0f;
			}
			else
			{
				val = (v.isActiveAndPowered && air.isFlying) ? 1f : 0f;
			}
		}
		else if (activeState == Active.HeadLight)
		{
			if (v == null)
			{
				val = 0f;
			}
			else
			{
				val = (isNightTime && v.isActiveAndPowered && v.mainPlayer != null && v.Get<bool>("lights", true)) ? 1f : 0f;
			}
		}
		else if (activeState == Active.BrakeLight)
		{
			if (v == null)
			{
				val = 0f;
			}
			else if (v.isActiveAndPowered && v.mainPlayer != null && v.Get<bool>("lights", true))
			{
				LandVehicle land = v as LandVehicle;

				if (land != null && land.brake01 < 0.25f)
				{
					// A brake input below 0.25 counts as not braking: a faint value at night and
					// off by day. Braking gives full at night and the same faint value by day.
					val = isNightTime ? 0.0065f : 0f;
				}
				else
				{
					val = isNightTime ? 1f : 0.0065f;
				}
			}
			else
			{
				val = 0f;
			}
		}
		else if (activeState == Active.WhenPowered)
		{
			// Sources are checked in order: part, sensor, generic powered object, then the entity
			// itself. The first one found decides.
			if (mPart != null)
			{
				val = mPart.isActivePoweredAndFunctional ? 1f : 0f;
			}
			else if (mSensor != null)
			{
				val = mSensor.isActive ? Mathf.Clamp01(mSensor.activeOutput) : 0f;
			}
			else if (mPowered != null)
			{
				val = Mathf.Clamp01(mPowered.activeUtilization);
			}
			else if (v != null)
			{
				AirVehicle air = v as AirVehicle;
				// An air vehicle also needs a turbine speed above 0.15 to count as powered.
				val = (v.isActiveAndPowered && v.powerPercent > 0.01f && (air == null || air.turbineSpeed > 0.15f)) ? 1f : 0f;
			}
			else
			{
				val = 0f;
			}
		}
		else if (activeState == Active.WhenCharging)
		{
			// Uses the weapon in the parents, or, when there is none and the part is a turret, the
			// turret's current weapon.
			Weapon w = (mWeapon == null && mPart is VehicleWeaponTurret) ? (mPart as VehicleWeaponTurret).currentWeapon : mWeapon;

			if (w == null || !w.isCharging)
			{
				val = 0f;
			}
		}
		else if (activeState == Active.WhenFiring)
		{
			Weapon w = (mWeapon == null && mPart is VehicleWeaponTurret) ? (mPart as VehicleWeaponTurret).currentWeapon : mWeapon;

			if (w != null)
			{
				VehicleWeaponTurret turret = w.turret;
				if (turret == null || turret.firingStage != VehicleWeaponTurret.Stage.Firing) val = 0f;
			}
			else
			{
				val = 0f;
			}
		}
		else if (activeState == Active.WhenRecharging)
		{
			Weapon w = (mWeapon == null && mPart is VehicleWeaponTurret) ? (mPart as VehicleWeaponTurret).currentWeapon : mWeapon;

			if (w != null)
			{
				VehicleWeaponTurret turret = w.turret;
				if (turret == null || turret.firingStage != VehicleWeaponTurret.Stage.Charging) val = 0f;
			}
			else
			{
				val = 0f;
			}
		}
		else if (activeState == Active.WhenNotEmpty)
		{
			if (v != null)
			{
				// A zero percentage means any item at all keeps the effect on.
				if (percentage == 0f)
				{
					if (v.inventory.items.Count == 0)
						val = 0f;
				}
				else
				{
					// The fuller of the two ratios is compared. For example, 30 of 100 volume and
					// 2 of 4 compartments give 0.5, so a percentage of 0.6 turns the effect off.
					float volume = (float)(v.inventory.occupiedVolume / v.inventory.startingVolume);
					float comparts = (float)v.inventory.occupiedCompartments / (float)v.inventory.compartments;

					if (Mathf.Max(volume, comparts) < percentage) val = 0f;
				}
			}
			else if (mContainer == null || mContainer.availablePercent == 0f)
			{
				// Without an entity, a missing container or one with zero available percent turns
				// the effect off.
				val = 0f;
			}
		}
		else if (activeState == Active.WhenBuffed)
		{
			val = 0f;

			if (v != null)
			{
				for (int i = 0, imax = activeBuff.Length; i < imax; ++i)
				{
					if (v.GetBuff(activeBuff[i]) != null)
					{
						val = 1f;
						break;
					}
				}
			}
		}
		else if (activeState == Active.WhenInCombat)
		{
			if (v == null || !v.isInCombat) val = 0f;
		}
		else if (activeState == Active.ExpirationTimer)
		{
			float dt = Time.time - mStartTime;
			// The fade-in time is added to the expiration. For example, fadeInSpeed 2 gives 0.5 s,
			// so with expiration 3 the target drops to 0 once 3.5 s have passed since OnStart.
			float fadeInTime = (fadeInSpeed > 0f) ? 1f / fadeInSpeed : 0f;
			if (dt - fadeInTime > expiration) val = 0f;
			else val = 1f;
		}
		else if (activeState == Active.CopyParent)
		{
			if (parent != null)
			{
				// Fades are zeroed and mValue01 is reset every frame, so this snaps to the
				// parent's final value, which is then scaled again by this component's own
				// multiplier.
				fadeInSpeed = 0f;
				fadeOutSpeed = 0f;
				val = parent.mValue;
				mValue01 = -1f;
			}
			else val = 0f;
		}

		if (activeState == Active.HeadLight || activeState == Active.BrakeLight)
		{
			// Even when the rules above light them, lights go off on an inactive part, or on a
			// vehicle that has neither a main player nor a follow target.
			if (mPart != null && !mPart.isActive)
			{
				val = 0f;
			}
			else if (v != null && v.mainPlayer == null)
			{
				Vehicle veh = v as Vehicle;
				if (veh != null && veh.followTarget == null) val = 0f;
			}
		}

		// The skill gate applies only to a value of exactly 1, so partial values such as sensor
		// output skip it. When it applies, at least one listed skill must be active.
		if (val == 1f && v != null && activeSkill != null && activeSkill.Length != 0)
		{
			val = 0f;

			for (int i = 0, imax = activeSkill.Length; i < imax; ++i)
			{
				Skill s = v.GetSkill(activeSkill[i]);

				if (s != null && s.isActive)
				{
					val = 1f;
					break;
				}
			}
		}

		// Inversion comes after the skill gate, so a failed gate turns an inverted effect fully
		// on.
		if (inverted) val = 1f - val;

		float calc = finalMultiplier;
		// Nothing fades or calls OnChange while the output already matches. With a zero multiplier
		// this holds once mValue is 0, so the fade pauses.
		if (mValue == val * calc) return;

		// The first evaluation after start, or after a CopyParent reset, jumps straight to the
		// target.
		if (mValue01 == -1f)
		{
			mValue01 = val;
		}
		else if (val > mValue01)
		{
			// Speeds are in units per second, so fadeInSpeed 2 takes 0.5 s to go from 0 to 1. A
			// speed of 0 jumps immediately.
			if (fadeInSpeed > 0f)
				mValue01 = Mathf.MoveTowards(mValue01, val, Time.deltaTime * fadeInSpeed);
			else
				mValue01 = val;
		}
		else
		{
			if (fadeOutSpeed > 0f)
				mValue01 = Mathf.MoveTowards(mValue01, val, Time.deltaTime * fadeOutSpeed);
			else
				mValue01 = val;
		}

		mValue = mValue01 * calc;
		OnChange();

		// Once an expiring effect has fully faded out, it is destroyed after a 3 s delay, through
		// the network object when one exists.
		if (mValue01 == 0f && val == 0f && autoDestroyOnExpire && activeState == Active.ExpirationTimer)
		{
			var tno = GetComponent<TNet.TNObject>();

			if (tno != null)
			{
				tno.DestroySelf(3f, true);
			}
			else
			{
				Destroy(gameObject, 3f);
			}
		}
	}

	/// <summary>
	/// Update to be done with every value change.
	/// </summary>

	protected virtual void OnChange () {}
}

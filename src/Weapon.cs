using System.Collections;
using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Each turret can house one or more weapon. The weapon handles its own visual aspect, leaving the damage
/// to the VehicleWeaponTurret script.
/// </summary>

public abstract class Weapon : MonoBehaviour
{
	[Tooltip("The root object for the weapon. Its forward vector should point toward the target.")]
	public Transform root;

	[Tooltip("Particle effect for the muzzle flash")]
	public ParticleSystem fireEffect;

	[Tooltip("Light source used as the muzzle flash effect")]
	public Light flashLight;

	[Tooltip("Curve controlling the intensity of the flash")]
	public AnimationCurve flashCurve;

	[Tooltip("Curve controlling the light's range for the flash")]
	public AnimationCurve flashRange;

	[Tooltip("How long the flash will last")]
	public float flashDuration = 0.25f;

	[Tooltip("Audio sources for this weapon being fired")]
	public AudioSource audio;

	[Tooltip("Layer mask for the raycast. Used to determine what the weapon is capable of hitting.")]
	public LayerMask layerMask = -1;

	/// <summary>
	/// Whether the weapon should be ignoring its own collider when performing raycasts.
	/// </summary>

	static internal bool ignoreSelfCollision = true;

	// Shields should always be hit
	[System.NonSerialized] static int mShieldMask = -1;
	[System.NonSerialized] protected bool mCache = true;

	[System.NonSerialized] public VehicleWeaponTurret turret;
	[System.NonSerialized] public RaycastHit lastHit;
	[System.NonSerialized] public bool isHitValid = false;
	[System.NonSerialized] public bool isCharging = false;
	[System.NonSerialized] protected FactionEntity mEnt;
	[System.NonSerialized] protected float mFlashStart = 0f;
	[System.NonSerialized] protected float mFlashRange = 0f;
	[System.NonSerialized] protected float mBaseVolume = 1f;
	[System.NonSerialized] protected float mBasePitch = 1f;
	[System.NonSerialized] protected float mBaseIntensity = 1f;
	[System.NonSerialized] protected Vector3 mAimDir;
	[System.NonSerialized] protected Vector3 mPoint0;

	/// <summary>
	/// Weapon's hit rigidbody, if any.
	/// </summary>

	public virtual Rigidbody hitRigidbody { get { return lastHit.rigidbody; } }

	/// <summary>
	/// Weapon's hit collider, if any.
	/// </summary>

	public virtual Collider hitCollider { get { return lastHit.collider; } }

	/// <summary>
	/// Location of the hit point, as per the latest scan by UpdateForwardHit.
	/// </summary>

	public virtual Vector3 hitPoint { get { return lastHit.point; } }

	/// <summary>
	/// Normal of the hit point, as per the latest scan by UpdateForwardHit.
	/// </summary>

	public virtual Vector3 hitNormal { get { return lastHit.normal; } }

	/// <summary>
	/// Owner of this weapon.
	/// </summary>

	public bool isMine { get { return turret != null && turret.isMine; } }

	/// <summary>
	/// Caching the network entity we're owned by.
	/// </summary>

	public FactionEntity entity
	{
		// Parent lookup happens once; a null result is cached as well.
		get
		{
			if (mCache)
			{
				mCache = false;
				mEnt = GetComponentInParent<FactionEntity>();
			}
			return mEnt;
		}
	}

	/// <summary>
	/// Convenience function that returns the vehicle carrying this weapon.
	/// </summary>

	public ControllableEntity vehicle { get { return turret != null ? turret.entity : null; } }

	/// <summary>
	/// Cache the base volume and pitch of the base audio source.
	/// </summary>

	protected virtual void Awake()
	{
		if (audio != null)
		{
			mBaseVolume = audio.volume;
			mBasePitch = audio.pitch;
			// Sources start disabled after their base values are captured so later scaling is
			// relative to authored settings.
			audio.enabled = false;
		}

		if (flashLight != null)
		{
			mBaseIntensity = flashLight.intensity;
			mFlashRange = flashLight.range;
			flashLight.enabled = false;
		}
	}

	/// <summary>
	/// Raycast from the root object's position in its forward direction, checking what the hit point is.
	/// </summary>

	public virtual bool UpdateForwardHit(Vector3 target, float maxRange)
	{
		// Turret aimPoint takes priority over root as the ray origin and direction.
		Transform aim = (turret != null && turret.aimPoint != null ? turret.aimPoint : root);
		mAimDir = aim.forward;
		mPoint0 = aim.position;

		// If snapping is enabled, see if we can snap to the target
		if (turret != null && turret.snapAngle > 0f)
		{
			Vector3 targetDir = target - mPoint0;
			float ta = targetDir.magnitude;

			// A target at the origin has zero length, so snapping is skipped to avoid dividing by
			// zero.
			if (ta > 0f)
			{
				targetDir /= ta;

				if (Vector3.Angle(mAimDir, targetDir) < turret.snapAngle)
				{
					mAimDir = targetDir;
				}
			}
		}

		var veh = vehicle;
		var rb = veh != null ? veh.rb : null;

		if (DualRaycast(rb, mPoint0, mAimDir, ref lastHit, maxRange, layerMask))
		{
			isHitValid = true;
			return true;
		}

		// On a miss the hit point is placed at max range, facing back, so visuals still have an
		// end point.
		lastHit.point = mPoint0 + mAimDir * maxRange;
		lastHit.normal = -mAimDir;
		isHitValid = false;
		return false;
	}

	/// <summary>
	/// Start charging this weapon's visual appearance (if any).
	/// </summary>

	public virtual void StartCharging () { isCharging = true; }

	/// <summary>
	/// Fire the weapon. Parameters include the originating position, end point -- where the projectile should land, velocity and direction.
	/// </summary>

	public virtual void FireAt (Vector3 from, Vector3 to, Vector3 vel, Vector3 dir, Vector3 rand, ulong projectileID, float damageMult, bool applyEffect)
	{
		isCharging = false;

		if (fireEffect != null)
			fireEffect.Play(true);

		if (flashLight != null && flashDuration > 0f)
		{
			mFlashStart = Time.time;
			// Started by name so it can be found by string; each call starts another instance, and
			// the instances share mFlashStart.
			StartCoroutine("FlashLight");
		}
	}

	/// <summary>
	/// Stop firing this weapon.
	/// </summary>

	public virtual void StopFiring () { isCharging = false; }

	/// <summary>
	/// Flash the light showing the firing of the weapon.
	/// </summary>

	protected IEnumerator FlashLight ()
	{
		for (;;)
		{
			// Elapsed fraction of flashDuration; the loop ends just short of 1 and then turns the
			// light off.
			float alpha = (Time.time - mFlashStart) / flashDuration;

			if (alpha < 0.999f)
			{
				flashLight.intensity = mBaseIntensity * flashCurve.Evaluate(alpha);
				flashLight.range = mFlashRange * flashRange.Evaluate(alpha);
				flashLight.enabled = true;
				yield return null;
			}
			else
			{
				flashLight.enabled = false;
				break;
			}
		}
	}

	/// <summary>
	/// Tooltip info.
	/// </summary>

	public virtual void FillTooltipText (StringBuilder sb) {}

	/// <summary>
	/// Cast a dual raycast that hits both the ignored layers as well as all specified layers. Returns 'true' if either hits.
	/// </summary>

	static public bool DualRaycast (Rigidbody rb, Vector3 pos, Vector3 dir, ref RaycastHit lastHit, float maxRange, int layerMask)
	{
		// The layer mask is resolved lazily and cached in a static used by all weapons.
		if (mShieldMask == -1) mShieldMask = 1 << LayerMask.NameToLayer("Shield");

		RaycastHit hit;
		bool regular = ignoreSelfCollision ?
			GameTools.Raycast(pos, dir, maxRange, layerMask, out hit, rb, QueryTriggerInteraction.Ignore) :
			Physics.Raycast(pos, dir, out hit, maxRange, layerMask, QueryTriggerInteraction.Ignore);

		// Always perform the hit detection on the shield layer
		TNet.List<GameTools.Hit> hits = GameTools.RaycastAll(pos, dir, maxRange, mShieldMask, rb, QueryTriggerInteraction.Collide);

		for (int i = 0, imax = hits.size; i < imax; ++i)
		{
			var h = hits.buffer[i];
			var col = h.hit.collider;

			// If the hit collider's forward direction is facing the same direction
			// as the weapon, we are hitting its back end
			float dot = Vector3.Dot(dir, col.transform.forward);
			// Shields hit from behind are passed through and the next shield hit is tried.
			if (dot > 0f) continue;

			if (regular)
			{
				// The hit that is closer to us should be used
				float a = Vector3.SqrMagnitude(hit.point - pos);
				float b = Vector3.SqrMagnitude(h.hit.point - pos);
				// Of the regular hit and the first front-facing shield hit, the closer one wins.
				lastHit = a < b ? hit : h.hit;
			}
			else
			{
				lastHit = h.hit;
			}
			return true;
		}

		if (regular)
		{
			lastHit = hit;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Check to see if any stat modifier skills have been enabled that would boost damage.
	/// </summary>

	public void ApplyEffect (ControllableEntity target)
	{
		// Buffs are applied at most once per 1000 server-time units per weapon.
		long time = TNManager.serverTime;
		if (mNextApply > time) return;
		// The timer is advanced before the skill checks, so a call that applies nothing still uses
		// up the window.
		mNextApply = time + 1000;

		var skillList = turret.entity.skills;

		if (skillList != null)
		{
			for (int i = 0; i < skillList.size; ++i)
			{
				// Only boost the stats of modifiers
				var skill = skillList.buffer[i] as SkillWeaponModifier;

				if (skill != null && skill.isActive && skill.Affects(turret, true))
				{
					// Only continue if we have ammo
					if (!turret.hasAmmo) continue;

					DataNode node = skill.Get("Apply");
					if (node == null) continue;

					string effect = node.Get<string>();
					if (string.IsNullOrEmpty(effect)) continue;

					target.AddBuff(effect, node.GetChild<float>("duration", 6f), turret.entity);
				}
			}
		}
	}

	[System.NonSerialized] protected long mNextApply = 0;
}

using TNet;
using UnityEngine;

/// <summary>
/// Base class for weapons that applying periodic damage instead of having to release a new series of projectiles.
/// Projectiles are actually more computationally-intensive than beams are.
/// </summary>

public abstract class PeriodicDamageWeapon : Weapon
{
	public bool isFiring { get { return mFiring && isHitValid; } }

	/// <summary>
	/// Weapon's hit rigidbody, if any.
	/// </summary>

	public override Rigidbody hitRigidbody { get { return mHitRB; } }

	/// <summary>
	/// Weapon's hit collider, if any.
	/// </summary>

	public override Collider hitCollider { get { return mHitCol; } }

	/// <summary>
	/// Location of the hit point, as per the latest scan by UpdateForwardHit.
	/// </summary>

	public override Vector3 hitPoint { get { return lastHit.point; } }

	/// <summary>
	/// Normal of the hit point, as per the latest scan by UpdateForwardHit.
	/// </summary>

	public override Vector3 hitNormal { get { return lastHit.normal; } }
	
	/// <summary>
	/// Fire the weapon. Parameters include the originating position, end point -- where the projectile should land, velocity and direction.
	/// </summary>

	public override void FireAt (Vector3 from, Vector3 to, Vector3 vel, Vector3 dir, Vector3 rand, ulong projectileID, float damageMult, bool applyEffect)
	{
		// mFiring flags the trigger; damage only runs while both firing and a valid hit hold, so
		// MakeActive is called only when both become true.
		base.FireAt(from, to, vel, dir, rand, projectileID, damageMult, applyEffect);

		if (!mFiring)
		{
			mFiring = true;

			if (isHitValid)
			{
				MakeActive(true);
			}
		}
	}

	/// <summary>
	/// Stop firing this weapon.
	/// </summary>

	public override void StopFiring ()
	{
		base.StopFiring();

		if (mFiring)
		{
			mFiring = false;

			if (isHitValid)
			{
				MakeActive(false);
			}
		}
	}

	/// <summary>
	/// Raycast from the root object's position in its forward direction, checking what the hit point is.
	/// </summary>

	public override bool UpdateForwardHit(Vector3 target, float maxRange)
	{
		// Unlike the base class this always aims from root and ignores turret.aimPoint.
		mPoint0 = root.position;
		mAimDir = root.forward;

		// If snapping is enabled, see if we can snap to the target
		if (turret != null && turret.snapAngle > 0f)
		{
			Vector3 targetDir = target - mPoint0;
			float ta = targetDir.magnitude;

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
			// The hit body and collider are stored separately so damage ticks use the last valid
			// hit.
			mHitRB = lastHit.rigidbody;
			mHitCol = lastHit.collider;

			// MakeActive is toggled only on hit-validity transitions so InvokeRepeating is not
			// stacked.
			if (!isHitValid)
			{
				isHitValid = true;
				if (mFiring) MakeActive(true);
			}
			return true;
		}

		lastHit.point = mPoint0 + mAimDir * maxRange;
		lastHit.normal = -mAimDir;

		if (isHitValid)
		{
			isHitValid = false;
			if (mFiring) MakeActive(false);
		}
		return false;
	}

	/// <summary>
	/// Make this weapon active -- used to toggle periodic damage applying.
	/// </summary>

	protected virtual void MakeActive (bool active)
	{
		// Start applying damage periodically. If we have an explicit recharge set, we should start projectile emission.
		// Damage interval of 0 means periodic weapons are disabled and turrets behave as normal.
		if (turret != null && turret.damageInterval > 0f)
		{
			if (active)
			{
				// The first tick comes after one interval, not immediately.
				InvokeRepeating("ApplyDamage", turret.damageInterval, turret.damageInterval);

				float rate = turret.rechargeTime;

				if (rate > 0f)
				{
					InvokeRepeating("EmitProjectile", 0f, rate);
				}
			}
			else
			{
				CancelInvoke("ApplyDamage");

				// Cancel depends on the current rechargeTime; if it changed since activation, the
				// emitter may not be cancelled.
				if (turret != null && turret.rechargeTime > 0f)
				{
					CancelInvoke("EmitProjectile");
				}
			}
		}
	}

	/// <summary>
	/// If recharge time is set, projectiles should be emitted at a set rate.
	/// </summary>

	[TNet.DoNotObfuscate]
	protected virtual void EmitProjectile () {}

	/// <summary>
	/// Ran on a timer while the weapon is firing, applies damage to the target and perhaps spawns other effects.
	/// </summary>

	[TNet.DoNotObfuscate]
	protected virtual void ApplyDamage ()
	{
		// Only the owning client deals damage, which keeps damage from being applied once per
		// client.
		if (isHitValid && isMine && mHitRB && turret != null)
		{
			var obj = mHitRB.GetComponentInParent<FactionObject>();

			if (obj)
			{
				ApplyDamage(obj, mHitCol, turret.finalDamage);
			}
			else if (!mHitRB.isKinematic)
			{
				var miss = mHitRB.GetComponentInParent<MissileProjectile>();
				
				if (miss != null)
				{
					turret.ExplodeMissile(miss);
				}
			}
		}
	}

	/// <summary>
	/// Get any additional damage. Useful for derived classes to specify stuff like heat or energy loss over time.
	/// </summary>

	protected virtual float GetExtraAppliedDamage () { return 0f; }

	/// <summary>
	/// Appropriately applies damage to the specified faction object.
	/// </summary>

	virtual protected void ApplyDamage (FactionObject obj, Collider col, Vector2 dmgRange)
	{
		// Per-second damage is scaled by the tick length; e.g. 10 to 20 with a 0.5 interval gives
		// 5 to 10 per tick.
		float damage = Random.Range(dmgRange.x, dmgRange.y) * turret.damageInterval;

		if (!turret.hasAmmo)
		{
			damage *= turret.outOfAmmoDamage;
		}

		float hitChance = turret.finalCritChance;
		float damageLoss = turret.finalDamageLoss;

		// Allow derived classes to tack on more damage
		damage += GetExtraAppliedDamage();

		// Apply damage loss based on distance
		if (damageLoss > 0f)
		{
			// Fraction of final range travelled; at full range damage drops by the whole
			// damageLoss, e.g. 0.4 loss leaves 60%.
			float linear = Mathf.Clamp01((lastHit.point - mPoint0).magnitude / turret.finalRange);
			float dmgLost = 1f - damageLoss;

			damage = Mathf.Lerp(damage, damage * dmgLost, linear);
			hitChance = Mathf.Lerp(hitChance, hitChance * dmgLost, linear);
		}

		var v = obj as ControllableEntity;

		// Randomly determine if this will be a critical hit
		bool crit = (hitChance != 0f && Random.value < hitChance * turret.damageInterval);

		// Healing and power restore the target rather than harm it
		bool isHealOrEnergy = (turret.damageType == DamageResistance.DamageType.Healing || turret.damageType == DamageResistance.DamageType.Power);

		if (isHealOrEnergy)
		{
			// Destroyed objects and wrecks cannot be healed or powered.
			if (obj.isDestroyed || obj is WreckObject) return;
		}

		bool onNPC = obj.isNPCFaction;
		bool selfNPC = (entity == null || entity.isNPCFaction);

		// Players hitting players use the PvP multiplier, NPCs hitting players use the NPC multiplier.
		if (!selfNPC && !onNPC)
		{
			if (!isHealOrEnergy) damage *= GameServerConfig.pvpDamage;
		}
		else if (selfNPC && !onNPC)
		{
			damage *= GameServerConfig.npcDamage;
		}

		if (v != null)
		{
			if (v.isActive && v.tno.canSend)
			{
				// Trigger hits are shield volumes; they go to the shield turret when one is found,
				// otherwise to the vehicle.
				if (col.isTrigger)
				{
					var shield = col.GetComponentInParent<VehicleShieldTurret>();

					if (shield != null)
					{
						shield.ApplyDamage(damage, turret.damageType, entity);
					}
					else
					{
						v.ApplyDamage(damage, turret.damageType, entity, crit);
					}
				}
				else
				{
					// Critical hits are applied at the part level
					if (crit && !isHealOrEnergy && v.CanEnterCombat(entity))
					{
						VehiclePart part = v.FindPartByColliderObject(col.gameObject);
						if (part != null) part.CriticalHit();
					}

					v.ApplyDamage(damage, turret.damageType, entity, crit);
				}

				ApplyEffect(v);
			}
		}
		else if (!isHealOrEnergy)
		{
			var outpost = obj as OutpostObject;

			// If the target is a vulnerable outpost, scale the damage based on which side of it was hit.
			if (outpost != null && outpost.vulnerable)
			{
				// Hits on surfaces that don't face upward get a massive damage multiplier, while hits on
				// upward-facing surfaces such as floors are greatly reduced.
				obj.ApplyDamage(Vector3.Dot(outpost.trans.up, lastHit.normal) < 0.707f ? damage * 10.0 : damage * 0.1, turret.damageType, entity, true);
			}
			else
			{
				obj.ApplyDamage(damage, turret.damageType, entity, crit);
			}
		}
	}

	protected bool mFiring = false;
	protected bool mValidTarget = false;
	protected Rigidbody mHitRB;
	protected Collider mHitCol;
}

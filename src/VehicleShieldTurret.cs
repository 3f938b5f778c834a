using System;
using UnityEngine;
using TNet;

/// <summary>
/// Shield generator: a turret that turns its shield toward the enemy. Damage that hits the shield drains its pool
/// before the rest reaches the hull; some time after the last hit the pool recharges, using power. Part of the
/// absorbed damage can be stored as feedback, which the vehicle's lasers add to their damage. The vehicle's owner
/// keeps the pool and shares it with the other players.
/// </summary>

public class VehicleShieldTurret : VehicleTurret
{
	[Header("Shield")]
	[Tooltip("Shield hit points")]
	public double shieldHP = 100.0;

	[Tooltip("Power used per second while the shield recharges")]
	public double rechargePower = 5.0;

	[Tooltip("Shield hit points restored per unit of power")]
	public double hpPerPower = 2.0;

	[Tooltip("Seconds after a hit before the shield starts recharging")]
	public float rechargeDelay = 3f;

	[Range(0f, 1f)]
	[Tooltip("Fraction of the absorbed damage stored as feedback, which the vehicle's lasers add to their damage")]
	public float feedbackRatio = 0f;

	[System.NonSerialized] double mShields = -1.0;
	[System.NonSerialized] double mFeedback = 0.0;
	[System.NonSerialized] double mSentShields = 0.0;
	[System.NonSerialized] float mNextRecharge = 0f;
	[System.NonSerialized] float mNextSend = 0f;

	/// <summary>
	/// Size of the shield's pool after the shield modifiers.
	/// </summary>

	public double maxShields
	{
		get
		{
			StatModifiers sm = VehicleWeaponTurret.GetModifiers(this);
			return shieldHP * StatModifiers.ModToMultiplier(sm.shieldPercent) * StatModifiers.ModToMultiplier(sm.baseShields);
		}
	}

	/// <summary>
	/// Hit points left in the shield's pool.
	/// </summary>

	public double shields { get { return (mShields < 0.0) ? maxShields : mShields; } }

	/// <summary>
	/// Damage stored as feedback.
	/// </summary>

	public double feedback { get { return mFeedback; } }

	/// <summary>
	/// Spend the specified amount of the stored feedback.
	/// </summary>

	public void UseFeedback (double amount) { mFeedback = Math.Max(0.0, mFeedback - amount); }

	/// <summary>
	/// The shield faces the enemy unless it was set up otherwise, and starts full.
	/// </summary>

	public override void OnStart ()
	{
		if (targetType == TargetType.BasedOnWeapon) targetType = TargetType.Enemy;
		base.OnStart();
		if (mShields < 0.0) mShields = maxShields;
	}

	/// <summary>
	/// Take damage into the shield's pool, passing what it can't hold on to the vehicle. Healing and power go to the
	/// vehicle, as does everything while the shield is down or not working. Critical hits don't go through shields.
	/// </summary>

	public void ApplyDamage (double amount, DamageResistance.DamageType type, FactionObject source, bool crit = false)
	{
		ControllableEntity ent = entity;
		if (ent == null) return;

		if (type == DamageResistance.DamageType.Healing || type == DamageResistance.DamageType.Power || shields <= 0.0 || !isActivePoweredAndFunctional)
		{
			ent.ApplyDamage(amount, type, source, crit);
			return;
		}

		if (!ent.isMine)
		{
			Send("OnHit", ent.tno.owner, amount, type, (source != null) ? source.uid : 0UL);
			return;
		}

		double absorbed = Math.Min(amount, shields);
		mShields = shields - absorbed;
		mFeedback += absorbed * feedbackRatio;
		mNextRecharge = Time.time + rechargeDelay;

		// The vehicle learns of the attack even when the shield took all of it
		ent.ApplyDamage(amount - absorbed, type, source, false);
	}

	/// <summary>
	/// Damage that another player's shot dealt to the shield.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnHit (double amount, DamageResistance.DamageType type, ulong sourceID) { ApplyDamage(amount, type, FactionObject.Find(sourceID)); }

	/// <summary>
	/// The pool as the vehicle's owner has it.
	/// </summary>

	[RFC("uniqueID")]
	protected void SetSH (double val) { mShields = val; }

	/// <summary>
	/// Recharge the pool with the vehicle's power once the shield hasn't been hit for a while, and share it.
	/// </summary>

	public override void OnUpdate (ControllableEntity vehicle, float delta, bool isActiveAndPowered)
	{
		base.OnUpdate(vehicle, delta, isActiveAndPowered);
		if (!vehicle.isMine) return;

		double max = maxShields;
		double val = shields;

		if (val > max) val = max;
		else if (val < max && isActiveAndPowered && isFunctional && Time.time > mNextRecharge)
		{
			// Only the fraction of the power that the vehicle could supply recharges the shield
			double cost = -rechargePower * delta;
			double ret = vehicle.TestAdjustPower(cost);
			vehicle.AdjustPower(cost * ret);
			val = Math.Min(max, val + rechargePower * delta * ret * hpPerPower * StatModifiers.ModToMultiplier(VehicleWeaponTurret.GetModifiers(this).shieldRegenPercent));
		}
		mShields = val;

		if (mShields != mSentShields && Time.time > mNextSend && tno.canSend)
		{
			mNextSend = Time.time + 0.5f;
			mSentShields = mShields;
			Send("SetSH", Target.OthersSaved, mShields);
		}
	}
}

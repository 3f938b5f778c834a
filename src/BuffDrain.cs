using UnityEngine;

/// <summary>
/// Buff that causes damage over time, transferring the drained amount to the buff's source.
/// </summary>

public class BuffDrain : Buff
{
	public Vector2 damage;
	public bool percent;
	public DamageResistance.DamageType damageType = DamageResistance.DamageType.Raw;

	public override void Start (ControllableEntity v, ulong src)
	{
		base.Start(v, src);
		damage = Get<Vector2>("damage");
		percent = Get<bool>("percent", false);
		damageType = Get<DamageResistance.DamageType>("type", DamageResistance.DamageType.Raw);
	}

	protected override void OnUpdate (float delta)
	{
		// Damage is applied only on the owning client, so each tick is applied once.
		if (!mEntity.isActive || !isMine) return;
		// The damage is rolled each tick between damage.x and damage.y. With percent set, it is a
		// fraction of max HP or max power.
		double dmg = Random.Range(damage.x, damage.y);
		if (dmg == 0) return;

		ControllableEntity srcEnt = source;

		// If the buff was caused by an active source...
		if (srcEnt && srcEnt.isActive)
		{
			if (damageType == DamageResistance.DamageType.Kinetic ||
				damageType == DamageResistance.DamageType.Thermal ||
				damageType == DamageResistance.DamageType.Explosive ||
				damageType == DamageResistance.DamageType.Electric ||
				damageType == DamageResistance.DamageType.Raw)
			{
				// Drain some HP
				if (percent) dmg *= mEntity.maxHP;
				double hp = mEntity.currentHP;
				// The drain is capped at the HP the target currently has, so the source can't heal
				// more than was there.
				if (dmg > hp) dmg = hp;

				if (dmg == 0) return;

				// Apply the HP drain
				mEntity.ApplyDamage(dmg, damageType, srcEnt, false, false);

				// Determine how much HP to transfer to the buff source
				DamageResistance dr = mEntity.dr;
				// The source heals by the drained amount after the target's resistance multiplier,
				// so a 0.5 multiplier on 10 drained heals 5.
				if (dr != null) dmg *= dr.GetMultiplier(damageType, false);

				// Apply healing to the source based on HP drained
				srcEnt.ApplyDamage(dmg, DamageResistance.DamageType.Healing, srcEnt, false, false);
			}
			else if (damageType == DamageResistance.DamageType.Power)
			{
				// In percent mode, power uses component z as the maximum and y as the current
				// amount.
				if (percent) dmg *= mEntity.currentPower.z;
			
				// Can't drain what the entity doesn't have
				double pwr = mEntity.currentPower.y;
				if (dmg > pwr) dmg = pwr;
				if (dmg == 0) return;

				// Drain the entity's power
				mEntity.ApplyDamage(-dmg, DamageResistance.DamageType.Power, srcEnt, false, false);

				// Give the source power
				srcEnt.AdjustPower(dmg, false);
			}
		}
	}
}

/// <summary>
/// If vehicles are 'one step' away from dead, they gain half health, invulnerability, and an extra regeneration boost.
/// </summary>

public class BuffLastChance : Buff
{
	public override void Start (ControllableEntity v, ulong src)
	{
		base.Start(v, src);
		v.onConditionChange += OnCondition;
	}

	public override void OnDestroy ()
	{
		base.OnDestroy();
		if (mEntity) mEntity.onConditionChange -= OnCondition;
	}

	void OnCondition (double before, double after, double max, bool isShield)
	{
		// This fires only when hull, not shields, drops to the entity's minimum condition
		// fraction.
		if (!isShield && after <= mEntity.maxHP * mEntity.minCondition)
		{
			// The entity heals half its max HP, then gains 5 seconds of invulnerability and
			// regeneration. The buff then removes itself, so it triggers only once.
			mEntity.ApplyDamage(mEntity.maxHP * 0.5, DamageResistance.DamageType.Healing, mSource, true, true);
			mEntity.AddBuff("BuffInv", 5f, mSource);
			mEntity.AddBuff("BuffRR", 5f, mSource);
			mEntity.RemoveBuff("BuffLastChance", mSource);
		}
	}
}

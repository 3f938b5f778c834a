using UnityEngine;

/// <summary>
/// Periodically applies damage (and optionally a buff) to entities within range.
/// </summary>

public class DamageAura : AutoAdjustable
{
	public enum Affects
	{
		Everyone,
		Enemies,
		Allies,
	}

	[Header("Aura")]
	[Tooltip("Damage per second")]
	public Vector2 damagePerSecond = new Vector2(45f, 55f);

	[Tooltip("Type of damage applied")]
	public DamageResistance.DamageType type = DamageResistance.DamageType.Power;

	[Tooltip("Interval at which the damage will be applied")]
	public float interval = 2f;

	[Tooltip("Maximum range for the damage")]
	public float maxRange = 20f;

	[Tooltip("Whether this aura affects vehicles")]
	public bool affectsVehicles = true;

	[Tooltip("Whether this aura affects turrets")]
	public bool affectsTurrets = true;

	[Tooltip("Whom the aura will affect")]
	public Affects affects = Affects.Everyone;

	[Tooltip("Buff to apply when doing damage, if any")]
	public string applyBuff;

	[Tooltip("")]
	public AnimationCurve distanceCurve;

	protected Transform mTrans;
	protected FactionObject mFO;

	public override void OnStart ()
	{
		mTrans = transform;
		mFO = GetComponentInParent<FactionObject>();
		InvokeRepeating("PeriodicUpdate", interval, interval);
		base.OnStart();
	}

	/// <summary>
	/// Go through all controllable entities and damage the ones that are in range.
	/// </summary>

	protected void PeriodicUpdate ()
	{
		if (mValue == 0f) return;

		// Skip while the owning object has no network id yet.
		if (mFO != null && mFO.tno.uid == 0) return;

		// Damage for one tick scales by the interval, so 50 per second with a 2 second interval
		// and mValue 1 gives 100 before distance and random factors.
		float dam = Random.Range(damagePerSecond.x, damagePerSecond.y) * interval * mValue;
		Vector3 center = mTrans.position;

		// Auras with no faction object or an NPC faction count as NPC-owned for the pvp and npc
		// damage multipliers below.
		bool isMine = (mFO == null || mFO.isNPCFaction);

		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			ControllableEntity e = ControllableEntity.list.buffer[i];

			if (e == null) continue;

			// Only apply the aura effects on locally owned objects
			if (!e.isMine) continue;
			
			float dist = e.GetDistanceTo(center);
			if (dist > maxRange) continue;

			// Skip vehicles if the filter dictates it
			if (!affectsVehicles && e is Vehicle) continue;

			// Skip turrets if the filter dictates it
			if (!affectsTurrets && e is OutpostTurret) continue;

			// Distance is normalized to 0..1 before the curve lookup, so the curve's horizontal
			// axis spans the full range.
			dist /= maxRange;
			float factor = distanceCurve.Evaluate(dist);

			if (factor == 0f) continue;

			// Track faction affiliations
			if (affects != Affects.Everyone && mFO != null)
			{
				GameFaction.Reaction reaction = e.GetReaction(mFO);
				if (affects == Affects.Enemies) { if (reaction != GameFaction.Reaction.Hostile) continue; }
				else if (affects == Affects.Allies) { if (reaction != GameFaction.Reaction.Friendly) continue; }
			}

			// Apply buffs
			if (!string.IsNullOrEmpty(applyBuff)) e.AddBuff(applyBuff, interval * 3f, mFO as ControllableEntity);

			// No damage? No need to go further then
			if (dam == 0f) continue;

			// Healing only applies to broken objects
			if (type == DamageResistance.DamageType.Healing && e.condition == 1f) continue;

			// Power doesn't apply to objects that are nearly full
			if (type == DamageResistance.DamageType.Power && dam > 0f && e.powerPercent > 0.95f) continue;

			// Calculate final damage
			float final = dam * factor;

			// A further plus or minus 10% spread, so with dam 100 and factor 0.5 the final value
			// lands between 45 and 55.
			if (final != 0f) final *= Random.Range(0.9f, 1.1f);

			// Are the two factions in a pvp situation?
			bool isOtherNpc = e.isNPCFaction;

			// Player-owned aura hitting a player entity uses pvp scaling, and an NPC aura hitting
			// a player entity uses npc scaling. Hits on NPC entities are never scaled.
			if (!isMine && !isOtherNpc)
			{
				final *= GameServerConfig.pvpDamage;
			}
			else if (isMine && !isOtherNpc)
			{
				final *= GameServerConfig.npcDamage;
			}

			// A shield turret on the target absorbs the damage in place of the entity itself.
			VehicleShieldTurret st = e.GetPart<VehicleShieldTurret>(true);
			if (st != null) st.ApplyDamage(final, type, mFO, false);
			else e.ApplyDamage(final, type, mFO, false, false);
		}
	}
}

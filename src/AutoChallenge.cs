/*
 * Once a second, and only where the entity isMine, rescales an NPC faction entity's HP and damage
 * by the number of qualifying entities within 120 m. It starts from base scales stored under
 * "bhd", so boosts do not compound.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Automatically increase the HP and damage output of NPC vehicles based on number of detected nearby players within 120 meters.
/// </summary>

[RequireComponent(typeof(ControllableEntity))]
public class AutoChallenge : TNBehaviour
{
	[System.NonSerialized] ControllableEntity mVehicle;
	[System.NonSerialized] Vector2 mBase;

	[Range(0f, 1f)]
	[Tooltip("Percentage of extra HP added with every nearby player")]
	public float extraHP = 0.5f;

	[Range(0f, 1f)]
	[Tooltip("Percentage of extra damage added with every nearby player")]
	public float extraDamage = 0.25f;

	[Tooltip("If false, will scale with all vehicles and turrets, not just player-controlled ones")]
	public bool basedOnPlayers = true;

	public override void OnStart ()
	{
		base.OnStart();
		mVehicle = GetComponent<ControllableEntity>();
		InvokeRepeating("PeriodicAdjust", 1f, 1f);
	}

	/// <summary>
	/// See if an adjustment needs to take place every so often.
	/// </summary>

	[DoNotObfuscate]
	protected void PeriodicAdjust ()
	{
		if (!mVehicle.isMine) return;

		// Base scales come from the stored value first. If there is none, the current scales are
		// captured and stored, and a zero HP scale retries on the next tick.
		if (mBase.x == 0f) mBase = Get<Vector2>("bhd");

		if (mBase.x == 0f)
		{
			mBase.x = mVehicle.hpScale;
			mBase.y = mVehicle.damageScale;

			if (mBase.x == 0f) return;
			Set("bhd", mBase);
		}

		float hp = mBase.x;
		float dmg = mBase.y;

		if (mVehicle.isNPCFaction)
		{
			// The count starts at -1, so the first qualifying entity adds nothing. For example,
			// three entities in range give extra 2, and with extraHP 0.5 that doubles the base HP.
			int extra = -1;
			var p1 = mVehicle.trans.position;

			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				var ent = ControllableEntity.list.buffer[i];
				if (ent == mVehicle) continue;

				if (basedOnPlayers)
				{
					if (ent.mainPlayer == null) continue;

					// 14400 is 120 squared, compared against flat distance. Player entities count
					// unless friendly, while other entities count only when hostile.
					if (ent.GetFlatSqrDistanceTo(p1) < 14400f && ent.GetReaction(mVehicle) != GameFaction.Reaction.Friendly)
					{
						++extra;
					}
				}
				else if (ent.GetFlatSqrDistanceTo(p1) < 14400f && ent.GetReaction(mVehicle) == GameFaction.Reaction.Hostile)
				{
					++extra;
				}
			}

			if (extra < 0) extra = 0;
			hp *= 1f + extraHP * extra;
			dmg *= 1f + extraDamage * extra;
		}

		// Values are sent only when they differ from the current scales.
		if (hp != mVehicle.hpScale) tno.Set("hps", hp);
		if (dmg != mVehicle.damageScale) tno.Set("dmg", dmg);
	}

	[TNet.RFC]
	protected void OnSetBaseVals (float hp, float dmg)
	{
		// Overwrites the base that later adjustments scale from.
		mBase.x = hp;
		mBase.y = dmg;
	}
}

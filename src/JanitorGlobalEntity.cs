using UnityEngine;
using TNet;

/// <summary>
/// All of the janitors are the same. They only differ by their type.
/// </summary>

public class JanitorGlobalEntity : GlobalEntity
{
	/// <summary>
	/// How much damage this janitor does to the environment per second.
	/// </summary>

	public float damagePerSecond { get { return Get("dps", 1000f); } }

	/// <summary>
	/// Clean up the outpost at the destination, or pick a new target if there is nothing to clean.
	/// </summary>

	protected override void OnDestinationReached ()
	{
		// The outpost is looked up from where the janitor stands, so it must be standing on one; a
		// null result is passed straight to the pollution sample.
		FactionOutpost fo = FactionOutpost.Find(truePosition);

		if (Pollution.Sample(fo) < 10000d)
		{
			// Find a new pollution target
			if (!ChooseNewPollutionTarget()) ChooseRandomWanderTarget();
		}
		else
		{
			// Pollution damage
			fo.ApplyDamage(-damagePerSecond, DamageResistance.DamageType.Raw, mEntity, false, false);

			// Eat some pollution
			double mod = -2000.0;

			// Only pollution compounds that are present are reduced, each by a flat 2000 per
			// arrival, while the outpost is healed by damagePerSecond through negative damage.
			for (int b = 0; b < fo.environment.size; ++b)
			{
				ExtractableResource er = fo.environment[b];
				if (er.value == 0f || !er.compound.pollution) continue;
				fo.AdjustEnvironment(er.name, mod, true);
			}
		}
	}

	/// <summary>
	/// Find a janitor that's already assigned to cleaning up the specified outpost.
	/// </summary>

	static JanitorGlobalEntity GetJanitor (FactionOutpost outpost, int type = 0)
	{
		Vector3D pos = outpost.truePosition;

		for (int i = 0; i < list.size; ++i)
		{
			JanitorGlobalEntity ji = list.buffer[i] as JanitorGlobalEntity;
			// Squared distance below 1 means the janitor is heading to within one unit of the
			// outpost's position.
			if (ji != null && Vector3D.SqrMagnitude(ji.targetPosition - pos) < 1.0)
			{
				// Type 0 matches a janitor of any type.
				if (type == 0 || ji.Get<int>("type") == type) return ji;
			}
		}
		return null;
	}

	/// <summary>
	/// Pick a random wander target.
	/// </summary>

	void ChooseRandomWanderTarget ()
	{
		// Wander bounds are half the world size on each side of the origin, or 100 by 100 when no
		// configuration exists.
		Vector2 size = (WorldGenerator.configuration != null) ? (WorldGenerator.configuration.size * 0.5f) : new Vector2(100f, 100f);
		targetPosition = new Vector3D(Random.Range(-size.x, size.x), 0f, Random.Range(-size.y, size.y));
	}

	/// <summary>
	/// Pick a new target to remove pollution, if possible.
	/// </summary>

	bool ChooseNewPollutionTarget ()
	{
		double maxPollution = 0.0;
		FactionOutpost target = null;
		int type = Get("type", 0);

		// Run through all potential targets
		for (int b = 0; b < FactionOutpost.list.size; ++b)
		{
			FactionOutpost fo = FactionOutpost.list.buffer[b];
			if (fo == null) continue;

			GameFaction fac = fo.faction;
			if (fac == null || !fac.isPlayerFaction) continue;

			double pol = Pollution.Sample(fo);

			// The outpost must be both above the danger level and the most polluted player outpost
			// seen so far.
			if (pol > Pollution.dangerPollution && pol > maxPollution)
			{
				// If there is already a janitor assigned to this job, don't consider it
				JanitorGlobalEntity j = GetJanitor(fo, type);
				// Skipping only other janitors lets this one keep its current job if it is still
				// the worst outpost.
				if (j != null && j != this) continue;
				maxPollution = pol;
				target = fo;
			}
		}
		
		if (target != null)
		{
			targetPosition = target.truePosition;
			return true;
		}
		return false;
	}
}

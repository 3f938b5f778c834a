using UnityEngine;

/// <summary>
/// Test Drone: damage bonus based on negative threat, refreshed while out of combat.
/// </summary>

public class BuffTD : BuffStatModifier
{
	float mLastThreat = 0f;

	public override void Start (ControllableEntity v, ulong src)
	{
		CommonStart(v, src);
		// This runs one update right away so the bonus applies from the first frame, not after the
		// first interval.
		OnUpdate(0f);
	}

	protected override void OnUpdate (float delta)
	{
		float threat = mEntity.moddedThreatAmount;

		if (mLastThreat != threat)
		{
			mLastThreat = threat;
			// Only negative threat gives damage: a threat of -3 yields a base damage of 3.
			stats.baseDamage = Mathf.Max(0f, -threat);
			mEntity.MarkStatsAsChanged();
		}

		if (!mEntity.isInCombat && remainingDuration < 5)
		{
			// Out of combat the buff is re-added for 6 seconds whenever fewer than 5 remain, so it
			// never lapses.
			mEntity.AddBuff("BuffTD", 6f, null);
		}
	}
}

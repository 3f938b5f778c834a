/*
 * Heals the buffed entity on each interval tick by an amount based on the source's regeneration,
 * and shows that rate in the tooltip.
 */
using UnityEngine;

/// <summary>
/// Regenerator-Replicator proc buff.
/// </summary>

public class BuffRR : Buff
{
	protected override void OnUpdate (float delta)
	{
		if (isMine && mEntity.isActive)
		{
			ControllableEntity srcEnt = source;

			// If the buff was caused by an active source...
			if (srcEnt != null && srcEnt.isActive)
			{
				// Apply healing to self
				double healing = (mEntity.finalBaseHP * srcEnt.moddedRegenAmount) * mInterval * Get<float>("multiplier", 1f);

				// Healing is base HP times source regen times interval times the multiplier: 1000
				// × 0.01 × 1 × 1 = 10 per tick.
				if (healing > 0)
				{
					mEntity.ApplyDamage(healing, DamageResistance.DamageType.Healing, srcEnt, false, false);
				}
			}
		}
	}

	protected override void OnFillTooltipText (System.Text.StringBuilder sb)
	{
		ControllableEntity srcEnt = source;
		// Unlike OnUpdate, mInterval is left out, and the value is 0 when either entity is
		// inactive.
		double hp = (mEntity.isActive && srcEnt != null && srcEnt.isActive) ?
			mEntity.finalBaseHP * srcEnt.moddedRegenAmount * Get<float>("multiplier", 1f) : 0;

		if (sb.Length > 0) sb.Append("\n\n");
		sb.AppendFormat("(H) {0} / (T)", GameTools.HighlightText(hp.ToString("N1")));
	}
}

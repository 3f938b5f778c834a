/*
 * Sets damage resistance from the entity's threat, floored at zero, once at start; after that,
 * each drop in condition on the local entity adds or refreshes BuffRTD.
 */
using UnityEngine;

/// <summary>
/// Regenerator Test Drone: resistance based on threat; taking damage applies BuffRTD.
/// </summary>

public class BuffRT : BuffStatModifier
{
	public override void Start (ControllableEntity v, ulong src)
	{
		CommonStart(v, src);
		stats.damageResistance = Mathf.Max(0f, v.moddedThreatAmount);
		v.MarkAttachmentsAsChanged();
		v.onConditionChange += OnConditionChange;
	}

	public override void OnDestroy ()
	{
		if (mEntity) mEntity.onConditionChange -= OnConditionChange;
		base.OnDestroy();
	}

	void OnConditionChange (double before, double after, double max, bool isShield)
	{
		if (after < before && mEntity.isMine)
		{
			BuffRTD rtd = mEntity.GetBuff<BuffRTD>();
			// Re-adds only when BuffRTD is missing or has under 5 seconds left.
			if (rtd == null || rtd.remainingDuration < 5f) mEntity.AddBuff("BuffRTD", 6f, null);
		}
	}
}

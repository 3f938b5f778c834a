using UnityEngine;

/// <summary>
/// Regenerator Test Drone damage buff: damage bonus based on threat.
/// </summary>

public class BuffRTD : BuffStatModifier
{
	float mLastThreat = 0f;

	public override void Start (ControllableEntity v, ulong src)
	{
		CommonStart(v, src);
		OnUpdate(0f);
	}

	protected override void OnUpdate (float delta)
	{
		float threat = mEntity.moddedThreatAmount;

		if (mLastThreat != threat)
		{
			mLastThreat = threat;
			// Unlike BuffTD, only positive threat grants damage.
			stats.baseDamage = Mathf.Max(0f, threat);
			mEntity.MarkStatsAsChanged();
		}
	}
}

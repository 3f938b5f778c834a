using UnityEngine;

/// <summary>
/// Need For Speed is a vehicle-only buff: resistance and damage scale with the vehicle's speed.
/// </summary>

public class BuffN4S : BuffStatModifier
{
	Vehicle mVehicle;
	/// <summary>
	/// int.MinValue never equals a rounded speed, so the first update always writes the stats.
	/// </summary>
	int mActiveVal = int.MinValue;

	public override void Start (ControllableEntity v, ulong src)
	{
		CommonStart(v, src);
		mVehicle = mEntity as Vehicle;
		UpdateStats();
	}

	protected override void OnUpdate	(float delta) { UpdateStats(); }

	private void UpdateStats ()
	{
		if (mVehicle)
		{
			int kmph = Mathf.RoundToInt(Mathf.Abs(mVehicle.velocity));

			if (mActiveVal != kmph)
			{
				mActiveVal = kmph;

				// Speed 4 gives zero resistance. Slower gives negative resistance, so speed 0
				// gives -0.2, and speed 14 gives 0.5 with a damage bonus of 0.3.
				stats.damageResistance = (kmph - 4) * 0.05f;
				stats.baseDamage = (kmph > 8) ? (kmph - 8) * 0.05f : 0f;
				mVehicle.MarkStatsAsChanged();
			}

			// The buff keeps renewing itself while moving faster than 4.
			if (kmph > 4 && remainingDuration < 4)
			{
				mEntity.AddBuff("BuffN4S", 5f, null);
			}
		}
	}
}

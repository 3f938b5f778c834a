using TNet;
using UnityEngine;

/// <summary>
/// Sensor object that triggers only when its outpost is in combat.
/// </summary>

public class CombatSensorObject : SensorObject
{
	/// <summary>
	/// Trigger the desired effect outputs based on operational status.
	/// </summary>

	[GameOption(-45, true, null)]
	[Validator("isInteractable")]
	[Clamp(0f, 1f)]
	protected float outputSignalOption
	{
		get
		{
			// A switched-off sensor always outputs 0, whatever the outpost state.
			if (!isOn) return 0f;

			FactionOutpost fo = outpost;

			// Without an outpost, the sensor reports the inactive signal.
			if (fo != null && fo.isInCombat)
				return activeSignalOption;

			return inactiveSignalOption;
		}
	}

	public override float activeOutput { get { return outputSignalOption; } }
}

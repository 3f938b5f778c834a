using UnityEngine;

/// <summary>
/// Assailant encounter that will automatically get destroyed when its owner is destroyed.
/// </summary>

public class EncounterEscortAssailant : EncounterAssailant
{
	protected override void OnUpdate ()
	{
		// An assailant with no target, or whose target has expired, leaves instead of lingering.
		if (mTarget == null)
		{
			Leave();
		}
		else if (mTarget.isExpired)
		{
			if (mTarget.Get<bool>("ph")) Say(Localization.Format("escortWon" + Random.Range(0, 2), mTarget.visibleName), false, null);
			Leave();
		}
	}
}

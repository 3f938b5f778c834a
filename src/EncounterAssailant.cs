using UnityEngine;
using TNet;

/// <summary>
/// Encounter where NPCs approach and attack the player.
/// </summary>

public class EncounterAssailant : EncounterWithPlayer
{
	protected override void OnReachedTarget ()
	{
		ControllableEntity protector = ControllableEntity.Find(Get<ulong>("protector"));

		// The protector is warned only when a player controls it, and is attacked only if aggro is
		// set.
		if (protector != null && protector.mainPlayer != null)
		{
			Say(Localization.Format("protectX" + Random.Range(0, 9), protector.visibleName, mTarget.visibleName));
			if (Get<bool>("aggro")) mVehicle.Aggro(protector);
		}

		mVehicle.Aggro(mTarget);
		SetNextAction(3f, false);
	}

	protected override void OnNextAction ()
	{
		base.OnNextAction();

		// If the target is dead, leave
		if (!mTarget || mTarget == null)
		{
			Leave();
			return;
		}

		mVehicle.Aggro(mTarget);
		// Aggro is refreshed every 3 seconds for as long as the target lives.
		SetNextAction(3f, false);
	}
}

using TNet;
using UnityEngine;

/// <summary>
/// Command is an encounter whose sole purpose is to spawn other encounters that watch out for a player.
/// </summary>

abstract public class EncounterCommander : EncounterWithPlayer
{
	/// <summary>
	/// What command are we issuing to all the guards?
	/// Guards will watch this to see when to attack.
	/// </summary>

	[Tooltip("Guards will watch this to see when to attack")]
	public Commands command = Commands.Wait;

	/// <summary>
	/// Guards act only when this value changes, so setting the same command twice has no effect.
	/// </summary>
	public enum Commands
	{
		Wait,		// Guards are allowed to pick targets
		Attack,		// Attack specific target
		Leave,		// Time is up
	}
}

/// <summary>
/// Guard encounter that follows the commands issued by its commander.
/// </summary>

public class EncounterGuard : EncounterWithPlayer
{
	protected EncounterCommander mCommander;
	protected EncounterCommander.Commands mLastCommand = EncounterCommander.Commands.Wait;

	public override void OnStart ()
	{
		base.OnStart();
		// Guards without a commander entity leave immediately.
		ControllableEntity cd = ControllableEntity.Find(Get<ulong>("commander"));

		if (cd != null)
		{
			mCommander = cd.GetComponent<EncounterCommander>();
		}
		else
		{
			Leave();
		}
	}

	protected override void OnReachedTarget () {}

	protected override void OnUpdate ()
	{
		base.OnUpdate();
		if (mCommander != null)
		{
			var cmd = mCommander.command;

			// React only on a change; a repeated command is ignored.
			if (mLastCommand != cmd)
			{
				mLastCommand = cmd;

				if (cmd == EncounterCommander.Commands.Attack)
				{
					// Switching to the Pirate faction makes the guard hostile before it aggroes
					// the target.
					var zone = GameFaction.Find("Pirate");
					mVehicle.SetFaction(zone);
					mVehicle.Aggro(mTarget);
				}
				else if (cmd == EncounterCommander.Commands.Leave)
				{
					Leave();
				}
			}
		}
	}
}

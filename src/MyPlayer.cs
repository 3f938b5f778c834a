using UnityEngine;
using TNet;

/// <summary>
/// The local player: who they are on the store's service, in the game and on this machine.
/// </summary>

static public class MyPlayer
{
	/// <summary>
	/// Account ID of the local player (the Steam user ID).
	/// </summary>

	static public ulong accountID { get { return Steam.userID; } }

	/// <summary>
	/// Name of the player's account.
	/// </summary>

	static public string username { get { return Steam.username; } }

	/// <summary>
	/// Name the player goes by in the game.
	/// </summary>

	static public string name { get { return TNManager.playerName; } }

	/// <summary>
	/// Whether the player's own entity is fighting.
	/// </summary>

	static public bool isInCombat { get { ControllableEntity ent = ControllableEntity.mine; return ent != null && ent.isInCombat; } }

	/// <summary>
	/// Faction the player is a member of, if any.
	/// </summary>

	static public GameFaction faction { get { return GameFaction.mine; } }

	/// <summary>
	/// ID of the player's faction (0 if none).
	/// </summary>

	static public uint factionID { get { return GameFaction.mineID; } }

	/// <summary>
	/// Quality of the player's equipment: that of their entity's, rounded (0 without an entity).
	/// </summary>

	static public int lootTier { get { ControllableEntity ent = ControllableEntity.mine; return (ent != null) ? Mathf.RoundToInt(ent.lootTier) : 0; } }

	/// <summary>
	/// Give the player credits, into their entity's cargo. With a key, the award is given at most once in the minutes,
	/// the time of the last one kept in the player's data under the key.
	/// </summary>

	static public void AwardCredits (double amount, string key = null, int minutes = 0)
	{
		ControllableEntity ent = ControllableEntity.mine;
		if (ent == null) return;

		if (!string.IsNullOrEmpty(key))
		{
			long now = TNManager.serverTime / 1000;
			long last = TNManager.GetPlayerData<long>(key);
			if (last != 0 && now < last + minutes * 60L) return;
			TNManager.SetPlayerData(key, now);
		}
		ent.AdjustResourceNotify("Credits", amount, true);
	}

	// Seconds the player waits between two trips through GoTo.
	const long mGoToCooldown = 600;

	/// <summary>
	/// Travel to the true position (where the named player or place is), once the player confirms it. Not in combat, and at most
	/// once in ten minutes, the time of the last trip kept in the player's data.
	/// </summary>

	static public void GoTo (Vector3D pos, string name)
	{
		if (isInCombat)
		{
			UIStatusBar.ShowLocalizedError("inCombat", 3f);
			return;
		}

		long now = TNManager.serverTime / 1000;
		long wait = TNManager.GetPlayerData<long>("goto") + mGoToCooldown - now;

		if (wait > 0)
		{
			UIStatusBar.ShowError(Localization.Format("gotoCooldown", GameTools.HighlightText(wait.ToString("N0") + " (T)")), 3f);
			return;
		}

		UIDialogWindow.Show(Localization.Get("goto"), Localization.Format("gotoX", GameTools.HighlightText(name)), delegate ()
		{
			TNManager.SetPlayerData("goto", TNManager.serverTime / 1000);
			GoToIgnoreCD(pos);
		}, null);
	}

	/// <summary>
	/// Move the player's entity to the true position right away, above the ground: there exactly, or, if not 'exact', a little
	/// to the side so it doesn't land on whoever is there.
	/// </summary>

	static public void GoToIgnoreCD (Vector3D pos, bool exact = false)
	{
		ControllableEntity ent = ControllableEntity.mine;
		if (ent == null) return;

		if (!exact)
		{
			Vector2 dir = Random.insideUnitCircle.normalized * 15f;
			pos.x += dir.x;
			pos.z += dir.y;
		}

		pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z) + 5.0;
		ent.TeleportToLocal((Vector3)(pos - FloatingOrigin.positionOffset), ent.trans.rotation);
	}

	/// <summary>
	/// Identifier of this machine, made once and kept in the player's preferences.
	/// </summary>

	static public string deviceID
	{
		get
		{
			string id = PlayerPrefs.GetString("deviceID");

			if (string.IsNullOrEmpty(id))
			{
				id = System.Guid.NewGuid().ToString("N");
				PlayerPrefs.SetString("deviceID", id);
			}
			return id;
		}
	}
}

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

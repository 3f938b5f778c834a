using System.Collections.Generic;
using UnityEngine;
using TNet;

/// <summary>
/// Temporary hostility between two factions, or between a faction and a player, that expires unless refreshed.
/// </summary>

public class LocalWar : TNBehaviour
{
	const float defaultDuration = 20f;

	// Who belongs to the first faction
	public GameFaction faction0;

	// Who belongs to the second faction
	public GameFaction faction1;

	// Player who will get attacked
	public Player player;

	// Expiration timer, preventing endless wars
	public float expiration;

	/// <summary>
	/// Shared list of live wars across the process, used by IsActive and Create for lookups.
	/// </summary>
	[System.NonSerialized] static TNet.List<LocalWar> mWars = new TNet.List<LocalWar>();

	public override void OnStart ()
	{
		base.OnStart();
		InvokeRepeating("InfrequentUpdate", 1f, 1f);
	}

	void OnDestroy () { mWars.Remove(this); }

	void InfrequentUpdate ()
	{
		// Counts down one unit per second, as InfrequentUpdate repeats every second.
		--expiration;

		// Only the owner removes the object, and only when it can send, so every client sees one
		// destroy.
		if (expiration < 0f && tno.isMine && tno.canSend)
		{
			CancelInvoke("InfrequentUpdate");
			tno.DestroySelf();
		}
	}

	/// <summary>
	/// Check to see if the two specified factions are at war.
	/// </summary>

	static public bool IsActive (GameFaction f0, GameFaction f1)
	{
		if (f0 == null || f1 == null || mWars.size == 0) return false;
		// Factions are ordered by uid to match how Create stores them, so the pair is found
		// whichever order the caller passes.
		if (f0.uid > f1.uid) { var temp = f0; f0 = f1; f1 = temp; }

		for (int i = 0; i < mWars.size; ++i)
		{
			var lw = mWars.buffer[i];
			if (lw.faction0 == f0 && lw.faction1 == f1) return true;
		}
		return false;
	}

	/// <summary>
	/// Check to see if the specified faction and player are currently at war.
	/// </summary>

	static public bool IsActive (GameFaction f0, Player p)
	{
		if (f0 == null || p == null || mWars.size == 0) return false;

		for (int i = 0; i < mWars.size; ++i)
		{
			var lw = mWars.buffer[i];
			// Player wars always keep the faction in faction0.
			if (lw.faction0 == f0 && lw.player == p) return true;
		}
		return false;
	}

	/// <summary>
	/// Refresh the local war.
	/// </summary>

	public void Refresh()
	{
		// Refreshes at most once every 5 seconds, since expiration must have fallen below 15
		// before the network call goes out.
		if (expiration < defaultDuration - 5f)
		{
			OnRFR();
			tno.Send("OnRFR", Target.Others);
		}
	}

	[RFC] protected void OnRFR () { expiration = defaultDuration; }

	[System.NonSerialized] static HashSet<ulong> mWait0 = new HashSet<ulong>();
	[System.NonSerialized] static HashSet<ulong> mWait1 = new HashSet<ulong>();

	/// <summary>
	/// Create a new local war within the currently active tile.
	/// </summary>

	static public void Create (Vector3 pos, GameFaction f0, GameFaction f1) { Create(WorldGenerator.instanceID != 0 ? WorldGenerator.instanceID : ProceduralTerrain.GetTileID(pos), f0, f1); }

	/// <summary>
	/// Create a new local war within the currently active tile.
	/// </summary>

	static public void Create (Vector3D pos, GameFaction f0, GameFaction f1) { Create(WorldGenerator.instanceID != 0 ? WorldGenerator.instanceID : ProceduralTerrain.GetTileID(pos), f0, f1); }

	/// <summary>
	/// Create a new local war within the specified tile.
	/// </summary>

	static public void Create (int channelID, GameFaction f0, GameFaction f1)
	{
		if (f0 == null || f1 == null) return;
		if (f0.uid > f1.uid) { var temp = f0; f0 = f1; f1 = temp; }
		
		// See if this local war already exists
		for (int i = 0; i < mWars.size; ++i)
		{
			var lw = mWars.buffer[i];

			// If this local war already exists, just refresh it
			if (lw.tno.channelID == channelID && lw.faction0 == f0 && lw.faction1 == f1 && !lw.tno.hasBeenDestroyed)
			{
				lw.Refresh();
				return;
			}
		}

		// Check to see if this local war has been created already and the RCC is still in transit.
		var id = GetID(f0.uid, f1.uid);
		// The pending set stops duplicate create calls while an instantiation is still on its way;
		// OnCLW clears the entry.
		if (!mWait0.Contains(id))
		{
			mWait0.Add(id);
			TNManager.Instantiate(channelID, "OnCLW", null, true, f0.uid, f1.uid, 0UL, TNManager.serverTime);
		}
	}

	/// <summary>
	/// Create a new local war.
	/// </summary>

	static public void Create (Vector3D pos, GameFaction f0, Player player)
	{
		if (f0 == null || player == null) return;
		int channelID = WorldGenerator.instanceID != 0 ? WorldGenerator.instanceID : ProceduralTerrain.GetTileID(pos);

		// See if this local war already exists
		for (int i = 0; i < mWars.size; ++i)
		{
			var lw = mWars.buffer[i];

			// If this local war already exists, just refresh it
			if (lw.tno.channelID == channelID && lw.faction0 == f0 && lw.player == player && !lw.tno.hasBeenDestroyed)
			{
				lw.Refresh();
				return;
			}
		}

		// Check to see if this local war has been created already and the RCC is still in transit.
		ulong accountID = Game.GetAccountID(player);
		var id = GetID(f0.uid, accountID);
		if (!mWait1.Contains(id))
		{
			mWait1.Add(id);
			TNManager.Instantiate(channelID, "OnCLW", null, true, f0.uid, 0U, accountID, TNManager.serverTime);
		}
	}

	/// <summary>
	/// Local war has been created. Instantiate it.
	/// </summary>

	[RCC]
	static GameObject OnCLW (GameObject prefab, uint f0, uint f1, ulong account, long start)
	{
		var go = DynamicRoot.Create(prefab);
		go.name = "Local War";
		var war = go.AddComponent<LocalWar>();

		war.faction0 = GameFaction.Get(f0);
		war.faction1 = (f1 != 0) ? GameFaction.Get(f1) : null;
		war.player = (account != 0) ? Game.GetPlayer(account) : null;
		war.expiration = defaultDuration;

		// Clears the matching pending entry so a later war for the same pair can be created again.
		if (f1 != 0) mWait0.Remove(GetID(f0, f1));
		else if (account != 0) mWait1.Remove(GetID(f0, account));
		mWars.Add(war);
		return go;
	}

	/// <summary>
	/// Generate a unique 64-bit ID given the two input faction IDs.
	/// </summary>

	static ulong GetID (uint f0, uint f1)
	{
		// The smaller ID goes in the high 32 bits, so (3, 7) and (7, 3) both give 3 << 32 | 7.
		return (f0 < f1) ? (ulong)f0 << 32 | f1 : (ulong)f1 << 32 | f0;
	}

	/// <summary>
	/// Generate a unique 64-bit ID given the two input IDs -- one faction and one account.
	/// </summary>

	static ulong GetID (uint f0, ulong f1)
	{
		// Only the low 32 bits of the account are used, so accounts that share those bits map to
		// the same key.
		f1 &= 0xFFFFFFFF;
		return (f0 < f1) ? (ulong)f0 << 32 | f1 : f1 << 32 | f0;
	}
}

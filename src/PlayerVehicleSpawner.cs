using UnityEngine;
using TNet;

/// <summary>
/// Gives the local player a vehicle whenever they have none: the one of theirs that waits empty in the world, the one
/// their grave holds, or else a new starter vehicle, at the respawn point closest to where they are (a grave that holds
/// the vehicle's wreck brings the wreck back there, and a new starter vehicle beside it). It waits, as IntroTutorial
/// does before it builds its vehicle, until the ground there has been made and stays as it is.
/// </summary>

public class PlayerVehicleSpawner : MonoBehaviour
{
	/// <summary>
	/// Where the player's next vehicle is made: the start a new player chose. Zero: where the player is now.
	/// </summary>

	[System.NonSerialized] static public Vector3D respawnPos = Vector3D.zero;

	[Tooltip("Prefab of the vehicle players start with")]
	public string starterVehicle = "Vehicle A1";

	[System.NonSerialized] float mNextCheck = 0f;
	[System.NonSerialized] bool mSilent = false;
	[System.NonSerialized] DataNode mGrave = null;

	/// <summary>
	/// Turn the spawner on without it looking right away: the player was just given a vehicle that may not be theirs yet.
	/// </summary>

	public void SilentEnable ()
	{
		mSilent = true;
		mNextCheck = Time.time + 5f;
		enabled = true;
	}

	void OnEnable ()
	{
		if (!mSilent) mNextCheck = 0f;
		mSilent = false;
	}

	void Update ()
	{
		float time = Time.time;
		if (mNextCheck > time || UILoadingScreen.isVisible || ProceduralTerrain.isLoading || !TNManager.isConnected || TNManager.isJoiningChannel) return;
		mNextCheck = time + 1f;

		// The vehicle the player is in, brought back with its crew as the world was saved: they control it again
		if (ControllableEntity.mine != null)
		{
			if (ControllableEntity.controlled == null) ControllableEntity.mine.TakeControl();
			return;
		}

		ulong account = Game.GetAccountID(TNManager.player);
		List<ControllableEntity> list = ControllableEntity.list;

		// A vehicle of ours that nobody is in: take it back
		for (int i = 0; i < list.size; ++i)
		{
			ControllableEntity ent = list.buffer[i];

			if (ent is Vehicle && ent.mainAccount == account && ent.players.size == 0 && ent.isActive)
			{
				ent.TakeControl();
				return;
			}
		}

		Spawn(account);
		// The new vehicle needs a moment to arrive
		mNextCheck = time + 2f;
	}

	/// <summary>
	/// Make the player's vehicle: the one their grave holds, or a new starter vehicle.
	/// </summary>

	void Spawn (ulong account)
	{
		GameFaction faction = GameFaction.mine;
		uint factionID = (faction != null) ? faction.uid : 0;
		Vector3D pos = (respawnPos != Vector3D.zero) ? respawnPos : FloatingOrigin.truePosition;
		Vector3D found;
		float dist;

		// A new player on a server that lets them start anywhere starts where they chose
		if ((respawnPos == Vector3D.zero || !GameServerConfig.freeStart) && RespawnPoint.Find(pos, factionID, out found, out dist, true)) pos = found;
		respawnPos = Vector3D.zero;

		PrefabManager.Prefab pf = PrefabManager.Get(starterVehicle);
		Vehicle v = (pf != null && pf.prefab != null) ? pf.prefab.GetComponent<Vehicle>() : null;
		Vector3 local = (Vector3)(pos - FloatingOrigin.positionOffset);
		if (v != null) v.GetValidSpawnPosition(ref local);
		pos = FloatingOrigin.positionOffset + local;

		// The player's grave is taken up where the vehicle was destroyed, before the player goes on to where it comes back
		if (mGrave == null && account != 0) mGrave = VehicleGrave.Retrieve(account);

		// Made where the player is not, it would be kept in a channel they have not joined: the player goes there first,
		// and it is made once the ground there is made and its channel joined
		if (WorldGenerator.instanceID == 0 && !TNManager.IsInChannel(ProceduralTerrain.GetTileID(pos)))
		{
			FloatingOrigin.truePosition = pos;
			return;
		}

		if (mGrave != null)
		{
			// The vehicle comes back as it was before it was destroyed: its saved destruction is left behind
			DataNode grave = mGrave;
			mGrave = null;
			GameTools.ImportGroup(grave, pos, Quaternion.identity, factionID, ProceduralTerrain.GetTileID(pos), false, delegate (DataNode rcc)
			{
				DataNode rfcs = rcc.GetChild("RFCs", false);
				if (rfcs == null) return;
				for (int i = rfcs.children.size; i > 0; ) if (rfcs.children.buffer[--i].Get<string>() == "SetHP") rfcs.children.RemoveAt(i);
			});
		}
		else
		{
			ControllableEntity.Create(starterVehicle, pos, Quaternion.identity, delegate (DataNode data)
			{
				data.SetChild("faction", factionID);
				data.SetChild("account", account);
				data.SetChild("starter", true);
			});
		}
	}
}

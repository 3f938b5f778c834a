using UnityEngine;
using System.Collections;
using TNet;

/// <summary>
/// Intro tutorial is initiated after the first sector has been generated.
/// From there the rest of the tutorial continues at the position of the first instance.
/// </summary>

public class IntroTutorial : MonoBehaviour
{
	static public bool isActive { get; private set; }

	public Transform playerSpawn;
	public int seed;

	void OnEnable ()
	{
		if (TNManager.isConnected)
		{
			WorldGenerator.configuration.seed = seed;
			TNManager.onJoinChannel += OnJoinChannel;
			GameChat.Create();
		}
	}

	void OnDisable ()
	{
		TNManager.onJoinChannel -= OnJoinChannel;
	}

	void OnJoinChannel (int ch, bool success, string message)
	{
		// int.MaxValue is the channel the tutorial waits for. The handler unsubscribes itself so
		// the world is initialised only once.
		if (ch == int.MaxValue)
		{
			WorldGenerator.configuration.seed = seed;
			PlayerVehicleSpawner.respawnPos = Vector3D.zero;
			WorldGenerator.instance.Init();
			TNManager.onJoinChannel -= OnJoinChannel;
		}
	}

	IEnumerator Start ()
	{
		isActive = true;

		// Disable the regular spawner and build our own vehicle here
		var spawn = FindObjectOfType<PlayerVehicleSpawner>();
		if (spawn != null) spawn.enabled = false;

		// Don't generate any of the terrain but the tutorial area
		FloatingOrigin.truePosition = (Vector3D)playerSpawn.position;

		// Wait for the terrain patches to finish generating
		while (UILoadingScreen.isVisible || Drararix.MeshTerrain.isWorking || GameChat.instance == null)
			yield return null;

		// Create a new tutorial faction, if this tutorial hasn't been played before
		var faction = GameFaction.Find("Tutorial");

		if (faction == null)
		{
			GameFaction.Create("Tutorial", true);

			// Creating the faction is not immediate, so polling continues until Find returns it.
			while (GameFaction.Find("Tutorial") == null)
				yield return null;

			faction = GameFaction.Find("Tutorial");
		}

		// Reset all tutorials
		UITutorialManager.ResetAll();

		// Make sure that there are no outposts spawned in the tutorial area
		TNManager.SetServerData("oc", 0f);
		// The outpost and UFO chances, and saving, are turned off both on the server and in the
		// local config, so the tutorial area stays empty and nothing persists.
		TNManager.SetServerData("ufoChance", 0f);
		TNManager.SetServerData("save", false);
		TNManager.SetServerData("tutorial", true);
		GameServerConfig.outpostChance = 0;
		GameServerConfig.ufoChance = 0;
		UITutorialManager.isEnabled = true;
		TNManager.SetPlayerData("tl", true);

		// Spawn the player
		ControllableEntity.Create(
			"Vehicle A1",
			playerSpawn.position,
			playerSpawn.rotation,
			delegate (DataNode data)
			{
				// The "intro" flag is how the conversation-end callback finds this vehicle again
				// among all the entities.
				data.SetChild("faction", "Tutorial");
				data.SetChild("starter", true);
				data.SetChild("intro", true);
				data.GetChild("Attach", true).SetChild("TutorialStarterVehicle", true);
			},
			false, false);

		if (faction != null)
		{
			// Set ourselves as the faction leader
			faction.Set("Members/" + MyPlayer.accountID, 0);

			// Take over the nearest outpost, or build a new one if not found
			var outpost = FactionOutpost.Find(FloatingOrigin.truePosition.x + playerSpawn.position.x, FloatingOrigin.truePosition.z + playerSpawn.position.z);
			if (outpost != null)
			{
				outpost.SetFaction(faction);
				while (outpost.faction != faction) yield return null;
				outpost.Set("tl", true);
			}

			// Tech unlock notifications are muted before the starter technologies are granted.
			TNManager.SetPlayerData("muteTech", true);
			faction.UnlockTech("Electronics");
			faction.UnlockTech("Lasers");
			faction.UnlockTech("Manufacturing 1");
			faction.UnlockTech("Automation");
			faction.UnlockTech("Foundations 1");
			faction.UnlockTech("Manufacturing 2");
		}

		// Load the conversation tree
		var bytes = ResourceLoader.LoadBytes("Conversations/Tutorial - " + Localization.language);

		// If there is no conversation file for the current language, the English file is used
		// instead.
		if (bytes == null)
		{
			Debug.LogWarning("Tutorial dialog is missing for " + Localization.language + " language");
			bytes = ResourceLoader.LoadBytes("Conversations/Tutorial - English");
		}

		var dlg = DataNode.Read(bytes);

		// Finally, start up the conversation
		UIConversationWindow.Show(Localization.Get("Tutorial"), dlg,
			delegate (string result)
			{
				// Find the created starter vehicle
				for (int i = 0; i < ControllableEntity.list.size; ++i)
				{
					var v = ControllableEntity.list.buffer[i];

					// Only the first entity with the intro flag is controlled. The regular spawner
					// is re-enabled once the player owns a vehicle.
					if (v.Get<bool>("intro"))
					{
						v.TakeControl();
						v.SetFaction(faction);
						if (spawn != null) spawn.SilentEnable();
						break;
					}
				}

				// Attach quest-checking logic
				var tq = new QuestTutorial();
				tq.Sync();

				// Move the camera closer and activate the directional control
				GameCamera.instance.Tutorial();

				// Turn on basic movement
				var vehicle = ControllableEntity.mine;
				// The ControllableEntity.mine check guards against no vehicle having been found to
				// take control of.
				if (vehicle) vehicle.gameObject.AddComponent<TutorialBasicMovement>();
			},
			null, null, true, false);
	}

	void OnDestroy () { isActive = false; }

	[ContextMenu("Advance the tutorial")]
	void AdvanceTut ()
	{
		var tut = Game.GetQuest<QuestTutorial>();
		if (tut != null) tut.Advance();
	}
}

using TNet;
using UnityEngine;
using Xunit;

// The game as one whole: a world hosted from the main menu behind the Steam gate, played from the world map in the
// game's scene as start's scene set-up builds it, saved and hosted again.
public class GameTests
{
	// A new world of a chosen seed, hosted as the main menu hosts it, its server's options spawning outposts; the player
	// starts inland from the world map
	static internal ControllableEntity PlayWithOutposts (string name)
	{
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host(name, false, null);
		Host.Step();
		GameServerConfig.outpostChance = 1f;
		WorldTests.PlayOnLand(1f);
		return ControllableEntity.mine;
	}

	[Fact]
	public void AWorldIsPlayedFromTheWorldMapSavedAndHostedAgainWhereItWasLeft ()
	{
		string errors = "";
		Application.LogCallback log = delegate (string text, string trace, LogType type) { if (type == LogType.Exception) errors += text + "\n"; };
		Application.logMessageReceived += log;

		ControllableEntity me = PlayWithOutposts("GameTests");
		Vector3D start = me.truePosition;

		// Outposts appear on the terrain around the player, each at least the server's outpost distance from any other
		double dist;
		int outposts = FactionOutpost.list.size;
		Assert.NotNull(FactionOutpost.Find(start, out dist, 0, 500.0));
		for (int i = 0; i < outposts; ++i)
			for (int j = 0; j < i; ++j) Assert.True(FactionOutpost.list.buffer[i].GetFlatDistanceTo(FactionOutpost.list.buffer[j].pos) >= GameServerConfig.outpostDistance);

		// Driven forward under the player's keys: the floating origin follows the vehicle, on the ground made around it
		Host.PressKey(KeyCode.W);
		Host.Run(180);
		Host.ReleaseKey(KeyCode.W);
		Host.Run(120);
		Vector3D left = me.truePosition;
		Assert.True(left.z - start.z > 5.0);
		Assert.True((FloatingOrigin.truePosition - left).magnitude < 5.0);
		Assert.InRange(left.y - Drararix.MeshTerrain.SampleHeight(left.x, left.z), -1.0, 1.0);

		// The player's next encounter falls due (the server's schedule brings it within half an hour): a new player's
		// first is the air drop, which appears 150 units from the player (the configuration names its template)
		EncounterAirDrop drop = null;
		TNManager.SetPlayerData("enc", 0L);

		QuestTests.Until(() =>
		{
			for (int e = 0; e < ControllableEntity.list.size && drop == null; ++e) drop = ControllableEntity.list.buffer[e].GetComponent<EncounterAirDrop>();
			return drop != null;
		});
		Assert.NotNull(drop);
		Assert.InRange((drop.GetComponent<Vehicle>().truePosition - me.truePosition).magnitude, 140.0, 180.0);

		// Saved, and hosted again: the world map plays on where the player left, with no start to choose; the vehicle is
		// where it was left, and the outposts stand as they were
		TNServerInstance.Stop();
		QuestTests.Host("GameTests", true, null);
		IntroWorldMap map = WorldTests.Map();
		Assert.Equal(0f, map.title.alpha);
		UICamera.Click(map.playButton.gameObject);
		QuestTests.Until(() => Drararix.MeshTerrain.isValid && !Drararix.MeshTerrain.isChanging && ControllableEntity.mine != null);
		Host.Run(70);
		Assert.True((ControllableEntity.mine.truePosition - left).magnitude < 0.5);
		Assert.Equal(outposts, FactionOutpost.list.size);
		// and the player drives on in it
		Drive(120);
		Assert.True((ControllableEntity.mine.truePosition - left).magnitude > 5.0);
		Application.logMessageReceived -= log;
		Assert.Equal("", errors);
		TNServerInstance.Stop();
	}

	// The player drives forward under the key for the frames, then lets go for a second
	static internal void Drive (int frames)
	{
		Host.PressKey(KeyCode.W);
		Host.Run(frames);
		Host.ReleaseKey(KeyCode.W);
		Host.Run(60);
	}

	[Fact]
	public void AVehicleLeftAFewHundredUnitsFromTheStartComesBackAndOneDestroyedFarFromItIsMadeOnceThere ()
	{
		// Left a few hundred units north of the start: beyond the ground made around the player's place when they come back
		// (two patches each way), within what is kept around the player now (three)
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host("GameTests", false, null);
		WorldTests.PlayOnLand(1f);
		ControllableEntity me = ControllableEntity.mine;
		Vector3D start = me.truePosition;
		Host.PressKey(KeyCode.W);
		QuestTests.Until(() => me.truePosition.z - start.z > 2.6 * Drararix.MeshTerrain.patchSize);
		Host.ReleaseKey(KeyCode.W);
		QuestTests.Until(() => ((Vehicle)me).velocity < 0.05f);
		Vector3D left = me.truePosition;

		// Hosted again, the player's vehicle is back where it was left, the player with it all along (not taken on to the
		// start to look for it), and the player drives on in it
		TNServerInstance.Stop();
		QuestTests.Host("GameTests", true, null);
		UICamera.Click(WorldTests.Map().playButton.gameObject);
		double away = 0.0;
		QuestTests.Until(delegate
		{
			if (ControllableEntity.mine == null) away = System.Math.Max(away, (FloatingOrigin.truePosition - left).magnitude);
			return Drararix.MeshTerrain.isValid && !Drararix.MeshTerrain.isChanging && ControllableEntity.mine != null;
		});
		Host.Run(70);
		me = ControllableEntity.mine;
		Assert.InRange((me.truePosition - left).magnitude, 0.0, 0.5);
		Assert.InRange(away, 0.0, 50.0);
		int startPatch = Drararix.MeshTerrain.GetPatchID(start.x, start.z);
		Host.PressKey(KeyCode.W);
		QuestTests.Until(() => (me.truePosition - left).magnitude > 100.0 && !TNManager.IsInChannel(startPatch));
		Host.ReleaseKey(KeyCode.W);
		Host.Run(60);
		Assert.InRange((me.truePosition - left).magnitude, 100.0, 1e4);

		// Destroyed where the start's ground is no longer kept, the vehicle comes back at the start (the server keeps it as
		// a respawn point), made once, and the player is in it
		Assert.False(TNManager.IsInChannel(startPatch));
		me.ApplyDamage(1e9, DamageResistance.DamageType.Raw, null);
		QuestTests.Until(() => ControllableEntity.mine != null && ControllableEntity.mine != me, 60000);
		Host.Run(300);
		Assert.True(ControllableEntity.mine != null && ControllableEntity.mine != me);
		Assert.Same(ControllableEntity.mine, ControllableEntity.controlled);
		Assert.InRange(ControllableEntity.mine.GetFlatDistanceTo(start), 0.0, 5.0);
		TNServerInstance.Stop();

		int made = 0;
		foreach (DataNode ch in DataNode.Read(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GameTests", "world.dat")).GetChild("Channels").children)
			foreach (DataNode obj in ch.GetChild("Objects").children)
				if (obj.GetChild<string>("prefab") == "Vehicle A1") ++made;
		Assert.Equal(1, made);
	}
}

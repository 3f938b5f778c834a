using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game's core classes: its shipped configuration, players and server-wide values,
// seeded names and the main camera.
public class GameCoreTests
{
	[Fact]
	public void ConfigurationComesFromTheShippedResource ()
	{
		// Entries in the form their readers parse: part choices as tier ranges and weights, tech prerequisites as lists
		Assert.True(Game.GetConfig("Parts").GetChild("Armor").GetChild<Vector3>("Part Armor A1") == new Vector3(3f, 10f, 1f));
		Assert.Equal("Basic Mining", Game.GetConfig("Tech").GetChild("Electrolysis").GetChild<string[]>("requires")[0]);
		Assert.Equal(-2.0, Game.GetConfig("Conversion").GetChild("H2O").GetChild<double>("H2O"));
	}

	[Fact]
	public void PlayersAreFoundByAccountAndGlobalsLiveOnTheServer ()
	{
		UnityEngine.Host.Reset();
		string dir = Path.Combine(Path.GetTempPath(), "GameCoreTests");
		Directory.CreateDirectory(dir);
		TNServerInstance.SetRootDirectory(dir);
		TNServerInstance.Start("world.dat");
		TNManager.Connect();
		UnityEngine.Host.Step();

		TNManager.SetPlayerData("account", 76561190000000001UL);
		Assert.Same(TNManager.player, Game.GetPlayer(76561190000000001UL));
		Assert.Same(TNManager.player, Game.GetPlayer("76561190000000001"));
		Assert.Null(Game.GetPlayer(5UL));
		Assert.Null(Game.GetPlayer("not an account"));

		// Version check values as the world map keeps them
		Game.SetGlobal("gid", Game.minVersion);
		Assert.Equal(Game.minVersion, TNManager.GetServerData<int>("gid"));
		Assert.Equal(Game.minVersion, Game.GetGlobal("gid", 0));
		Game.SetGlobal("choice", 3);
		Assert.NotNull(Game.GetGlobal("choice"));
		Game.SetGlobal("choice", null);
		Assert.Null(Game.GetGlobal("choice"));
		TNServerInstance.Stop();
	}

	[Fact]
	public void RandomNamesRepeatForTheSameSeed ()
	{
		string name = Game.GenerateRandomName(42u);
		Assert.Equal(name, Game.GenerateRandomName(42u));
		Assert.NotEqual(name, Game.GenerateRandomName(43u));
		Assert.False(string.IsNullOrEmpty(Game.GenerateRandomName(null)));
	}

	[Fact]
	public void MatchCameraHeightFollowsTheMainCamera ()
	{
		UnityEngine.Host.Reset();
		GameObject cam = new GameObject("Camera");
		cam.AddComponent<Camera>();
		MainCamera main = cam.AddComponent<MainCamera>();
		MatchCameraHeight match = new GameObject("Follower").AddComponent<MatchCameraHeight>();
		match.offset = 2f;
		Transform follower = match.transform;
		follower.position = new Vector3(1f, 2f, 3f);
		cam.transform.position = new Vector3(0f, 50f, 0f);
		UnityEngine.Host.Step();
		Assert.True(follower.position == new Vector3(1f, 52f, 3f));

		// With the main camera disabled there is nothing to follow
		main.enabled = false;
		cam.transform.position = new Vector3(0f, 80f, 0f);
		UnityEngine.Host.Step();
		Assert.Null(MainCamera.instance);
		Assert.Equal(52f, follower.position.y);
	}
}

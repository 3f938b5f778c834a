using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game's core classes: its shipped configuration, players and server-wide values, achievements,
// seeded names, the main camera and the services it wraps.
public class GameCoreTests
{
	[Fact]
	public void ConfigurationComesFromTheShippedResource ()
	{
		// Entries in the form their readers parse: part choices as tier ranges and weights, tech prerequisites as lists
		Assert.True(Game.GetConfig("Parts").GetChild("Armor").GetChild<Vector3>("Part Armor A1") == new Vector3(3f, 10f, 1f));
		Assert.Equal("Basic Mining", Game.GetConfig("Tech").GetChild("Electrolysis").GetChild<string[]>("requires")[0]);
		Assert.Equal(-2.0, Game.GetConfig("Conversion").GetChild("H2O").GetChild<double>("H2O"));

		// A missing section is only made when asked for, and then stays in the configuration
		Assert.Null(Game.GetConfig("Test Section"));
		DataNode made = Game.GetConfig("Test Section", true);
		Assert.Same(made, Game.GetConfig("Test Section"));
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
		TNServerInstance.Stop();
	}

	[Fact]
	public void AchievementsAreEarnedOnce ()
	{
		PlayerPrefs.SetInt("Achievement ac1", 0);
		Assert.False(Game.HasAchievement("ac1"));
		Assert.True(Game.UnlockAchievement("ac1"));
		Assert.False(Game.UnlockAchievement("ac1"));
		Assert.True(Game.HasAchievement("ac1"));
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
		Transform follower = new GameObject("Follower").AddComponent<MatchCameraHeight>().transform;
		follower.position = new Vector3(1f, 2f, 3f);
		cam.transform.position = new Vector3(0f, 50f, 0f);
		UnityEngine.Host.Step();
		Assert.True(follower.position == new Vector3(1f, 50f, 3f));

		// With the main camera disabled there is nothing to follow
		main.enabled = false;
		cam.transform.position = new Vector3(0f, 80f, 0f);
		UnityEngine.Host.Step();
		Assert.Null(MainCamera.instance);
		Assert.Equal(50f, follower.position.y);
	}

	[Fact]
	public void DiscordStaysInactiveWithoutItsClient ()
	{
		UnityEngine.Host.Reset();
		GameObject go = new GameObject("Services");
		go.AddComponent<Discord>();
		UnityEngine.Host.Step();
		Assert.False(Discord.isActive);
		Assert.True(go.GetComponent<Discord>() == null);
	}
}

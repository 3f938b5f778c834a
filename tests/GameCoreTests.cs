using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game's core classes: its shipped configuration, players and server-wide values, achievements,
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

	static UIAchievement Tile (string name, Vector3 pos)
	{
		GameObject go = new GameObject(name);
		go.transform.localPosition = pos;
		UIAchievement tile = go.AddComponent<UIAchievement>();
		tile.nameKey = name;
		tile.sprite = go.AddComponent<UISprite>();
		tile.line = new GameObject("Line").AddComponent<UISprite>();
		tile.line.enabled = false;
		tile.colorTinted = new UIWidget[] { tile.sprite };
		tile.affectedByMat = new UIWidget[0];
		tile.unlockedColor = new Color(0.2f, 0.4f, 0.6f);
		return tile;
	}

	[Fact]
	public void AchievementTilesShowTheirConfigurationAndUnlock ()
	{
		UnityEngine.Host.Reset();
		PlayerPrefs.SetInt("Achievement ac44", 0);
		Tile("ac43", new Vector3(0f, 100f, 0f));
		UIAchievement tile = Tile("ac44", Vector3.zero);
		UnityEngine.Host.Run(2);

		// The configuration names the sprite (the default one here) and the achievement before it, joined by the line
		Assert.Equal("g_34", tile.sprite.spriteName);
		Assert.True(tile.line.enabled);
		Assert.Equal(100, tile.line.height);
		Assert.NotEqual(0.4f, tile.sprite.color.g);

		// Earning it marks the tile, once
		Assert.True(Game.UnlockAchievement("ac44"));
		Assert.Equal(0.4f, tile.sprite.color.g);
		Assert.True(Game.HasAchievement("ac44"));
		Assert.False(Game.UnlockAchievement("ac44"));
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

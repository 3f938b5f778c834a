using System.IO;
using System.Threading;
using Drararix;
using TNet;
using UnityEngine;
using Xunit;

// The world: its seeded terrain, the world map made from it, the seed the server keeps, leaving an instance, and the
// terrain built around a new player who starts from the world map.
public class WorldTests
{
	static Color32[] Map (WorldGenerator gen, int seed)
	{
		WorldGenerator.configuration.seed = seed;
		gen.Clear();
		Texture2D made = null;
		Texture2D tex = gen.GetTexture(48, 32, delegate (Texture2D t) { made = t; }, false, 3);
		Assert.True(gen.isGeneratingTexture);

		QuestTests.Until(() => made != null);

		Assert.Same(tex, made);
		Assert.False(gen.isGeneratingTexture);
		Assert.Same(tex, gen.GetTexture(48, 32));
		return tex.GetPixels32();
	}

	static internal void StartServer (string name)
	{
		Host.Reset();
		Connect(name);
	}

	/// <summary>
	/// Start the local world server in a folder of its own and connect to it, as MainMenu does past the Steam gate. The
	/// player brings no data of their own (an earlier test's place in a world of the same seed would be played on).
	/// </summary>

	static void Connect (string name)
	{
		string dir = Path.Combine(Path.GetTempPath(), name);
		if (Directory.Exists(dir)) Directory.Delete(dir, true);
		Directory.CreateDirectory(dir);
		TNServerInstance.SetRootDirectory(dir);
		TNServerInstance.Start("world.dat");
		TNManager.playerData.children.Clear();
		TNManager.Connect();
		Host.Step();
	}

	[Fact]
	public void TheWorldMapShowsTheSeedsSeasAndLands ()
	{
		Host.Reset();
		WorldGenerator gen = new GameObject("World Generator").AddComponent<WorldGenerator>();
		Color32[] a = Map(gen, 1234);
		Color32[] b = Map(gen, 98765);
		Color32[] c = Map(gen, 1234);
		Assert.Equal(48 * 32, a.Length);

		int sea = 0, land = 0, differ = 0;

		for (int i = 0; i < a.Length; ++i)
		{
			Assert.Equal(a[i], c[i]);
			if (!a[i].Equals(b[i])) ++differ;
			// The sea is blue, the land gray
			if (a[i].b > a[i].r + 20) ++sea;
			else ++land;
		}
		Assert.True(differ > a.Length / 4);
		Assert.True(sea > 0 && land > 0);
		// The edges of the world are all sea
		Assert.True(a[0].b > a[0].r + 20 && a[a.Length - 1].b > a[a.Length - 1].r + 20);
	}

	[Fact]
	public void TheServerKeepsTheSeedOfTheWorldItGenerated ()
	{
		StartServer("WorldTests");
		WorldGenerator gen = new GameObject("World Generator").AddComponent<WorldGenerator>();
		Host.Step();
		Assert.False(WorldGenerator.isSeedLocked);

		WorldGenerator.configuration.seed = 777;
		gen.Init();
		Assert.True(WorldGenerator.isSeedLocked);

		// Another seed chosen afterwards gives way to the server's once the generator starts again
		WorldGenerator.configuration.seed = 5;
		Object.Destroy(gen.gameObject);
		Host.Step();
		new GameObject("World Generator").AddComponent<WorldGenerator>();
		Host.Step();
		Assert.Equal(777, WorldGenerator.configuration.seed);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}

	[Fact]
	public void LeavingAnInstanceReturnsToTheOpenWorld ()
	{
		StartServer("WorldTests");
		TNManager.JoinChannel(40);
		Host.Step();
		WorldGenerator.instanceID = 40;
		WorldGenerator.instanceTier = 3;
		WorldGenerator.instanceIsFinished = true;
		int left = 0;
		System.Action onLeave = delegate () { ++left; };
		WorldGenerator.onLeaveInstance += onLeave;

		WorldGenerator.LeaveInstance();
		WorldGenerator.LeaveInstance();
		Host.Step();
		WorldGenerator.onLeaveInstance -= onLeave;
		Assert.Equal(1, left);
		Assert.Equal(0, WorldGenerator.instanceID);
		Assert.Equal(0, WorldGenerator.instanceTier);
		Assert.False(WorldGenerator.instanceIsFinished);
		Assert.False(TNManager.IsInChannel(40));
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}

	/// <summary>
	/// Once the world map is shown, the new player picks the first land east of its centre (where the shore factor
	/// reaches 'inland': 0 at the coast, 1 inland) and confirms it; the game's
	/// scene loads, its terrain is built around the player, who gets a vehicle, and a second of it runs. Gives the
	/// start, in meters east of the centre.
	/// </summary>

	static internal int PlayOnLand (float inland)
	{
		IntroWorldMap map = Map();
		float h, shore, altitude, temperature, precipitation;
		BiomeContributions bc;
		int meters = 0;

		for (; meters < 25000; meters += 250)
		{
			WorldGenerator.instance.SampleWorldHeight(Game.MetersToUnits(meters), 0.0, out h, out shore, out altitude, out temperature, out precipitation, out bc);
			if (shore >= inland) break;
		}
		Play(map, meters, 0);
		return meters;
	}

	/// <summary>
	/// The world map, once it shows the world.
	/// </summary>

	static internal IntroWorldMap Map ()
	{
		IntroWorldMap map = null;
		QuestTests.Until(() => (map = Object.FindObjectOfType<IntroWorldMap>()) != null && map.ren.sharedMaterial.mainTexture != null && WorkerThread.remainingCallbackCount == 0);
		Assert.True(map != null && map.ren.sharedMaterial.mainTexture != null, "No world map; work left " + WorkerThread.remainingCallbackCount + ", connected " + TNManager.isConnected);
		return map;
	}

	/// <summary>
	/// The new player's start, in meters east and north of the centre, goes into the map's fields (as a click on the
	/// globe puts it there), and is played.
	/// </summary>

	static internal void Play (IntroWorldMap map, int x, int z)
	{
		map.inputX.value = x.ToString();
		map.inputY.value = z.ToString();
		Play(map);
	}

	/// <summary>
	/// Play from the world map where it shows, and confirm: the terrain is built around the player, who gets a
	/// vehicle, and a second of it runs.
	/// </summary>

	static internal void Play (IntroWorldMap map)
	{
		// The map refuses the click while work it sent off is still coming back: clicked again until the start's
		// confirmation shows (in CI a click once came to nothing)
		UIInfoWindow info = Object.FindObjectOfType<UIInfoWindow>();
		QuestTests.Until(delegate
		{
			if (WorkerThread.remainingCallbackCount == 0) UICamera.Click(map.playButton.gameObject);
			Host.Run(30);
			return info.panel.gameObject.activeInHierarchy;
		});
		UIStatusBar bar = Object.FindObjectOfType<UIStatusBar>();
		System.Func<string> state = () => "seed " + WorldGenerator.configuration.seed + " at " + map.inputX.value + ", " + map.inputY.value + "; work left " +
			WorkerThread.remainingCallbackCount + "; status '" + (bar != null ? bar.info.text : "") + "'; ground " + MeshTerrain.isValid + "/" + MeshTerrain.isChanging +
			"/" + ProceduralTerrain.isLoading + "; joining " + TNManager.isJoiningChannel + "; loading screen " + UILoadingScreen.isVisible + "; origin " + FloatingOrigin.truePosition + "; vehicles " + ControllableEntity.list.size + " (" + string.Join(", ", System.Array.ConvertAll(ControllableEntity.list.ToArray(), v => v.prefab + (v.mainAccount == Game.GetAccountID(TNManager.player) ? " ours" : " of " + v.mainAccount) +
			", crew " + v.players.size + ", active " + v.isActive + ", at " + (v.truePosition - FloatingOrigin.truePosition).magnitude)) + "); respawn " + PlayerVehicleSpawner.respawnPos + "; spawner " + (Object.FindObjectOfType<PlayerVehicleSpawner>() != null ? Object.FindObjectOfType<PlayerVehicleSpawner>().enabled.ToString() : "none") + "; channels " + TNManager.channels.size;
		Assert.True(info.panel.gameObject.activeInHierarchy, "The start isn't confirmed: " + state());
		UICamera.Click(info.acceptButton);

		QuestTests.Until(() => MeshTerrain.isValid && !MeshTerrain.isChanging && ControllableEntity.mine != null);
		Assert.True(ControllableEntity.mine != null, "No vehicle: " + state());
		Host.Run(70);
	}

	[Fact]
	public void PlayingFromTheWorldMapGeneratesTheTerrainAroundThePlayer ()
	{
		// Behind the Steam gate, as StartTests' hosting test: the world channel is joined into the world map
		StartTests.LoadMenu();
		string errors = "";
		Application.LogCallback log = delegate (string text, string trace, LogType type) { if (type == LogType.Exception) errors += text + "\n"; };
		Application.logMessageReceived += log;
		WorldGenerator.configuration.seed = 1234; // not the seed an earlier test left
		Connect("WorldTests");
		int meters = PlayOnLand(0f);
		Application.logMessageReceived -= log;
		Assert.Equal("", errors);

		// Patches with their colliders all around the player's start, the ground there at the world's height
		double start = Game.MetersToUnits(meters);
		float h, shore, altitude, temperature, precipitation;
		BiomeContributions bc;

		for (int x = -1; x <= 1; ++x)
			for (int z = -1; z <= 1; ++z)
				Assert.NotNull(MeshTerrain.GetPatch(start + x * MeshTerrain.patchSize, z * MeshTerrain.patchSize).collider.sharedMesh);

		WorldGenerator.instance.SampleWorldHeight(start, 0.0, out h, out shore, out altitude, out temperature, out precipitation, out bc);
		Assert.Equal(h, MeshTerrain.SampleHeight(start, 0.0), 1);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}

	[Fact]
	public void ANewPlayersVehicleIsMadeOnTheGroundAtTheStartChosenOnTheWorldMap ()
	{
		// On a server that keeps the first start as a respawn point, a start within the floating origin's threshold of
		// the centre and one past it: the vehicle is made where it was chosen, on the ground made around it
		foreach (int[] start in new int[][] { new int[] { 3400, -4000 }, new int[] { 0, -20000 } })
		{
			WorldGenerator.configuration.seed = 1234;
			QuestTests.Host("WorldTests", false, null);
			Play(Map(), start[0], start[1]);
			QuestTests.Until(() => ControllableEntity.mine != null);

			Vector3D pos = ControllableEntity.mine.truePosition;
			Assert.InRange((new Vector3D(Game.MetersToUnits(start[0]), pos.y, Game.MetersToUnits(start[1])) - pos).magnitude, 0.0, 1.0);
			Assert.InRange(pos.y - MeshTerrain.SampleHeight(pos.x, pos.z), 0.0, 1.0);
			TNServerInstance.Stop();
		}
	}

	[Fact]
	public void AStartFieldEmptiedAndLeftKeepsTheStartChosen ()
	{
		// The east field submitted, then emptied and left (it submits as it loses the focus): the start keeps its east
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host("WorldTests", false, null);
		IntroWorldMap map = Map();
		map.inputX.value = "3400";
		map.inputX.Submit();
		map.inputX.value = "";
		map.inputX.Submit();
		map.inputY.value = "-4000";
		Play(map);
		Assert.InRange(ControllableEntity.mine.truePosition.x - Game.MetersToUnits(3400f), -1.0, 1.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ThePlayersVehicleDrivesOnAcrossTheFloatingOriginsShift ()
	{
		// From a start just within the origin's threshold of the centre, driven on under the player's keys past it: the
		// ground and the vehicle move back together, the vehicle keeping its true position, on its wheels, and drives on
		WorldGenerator.configuration.seed = 256060497;
		QuestTests.Host("WorldTests", false, null);
		Play(Map(), 6381, 5200);
		ControllableEntity me = ControllableEntity.mine;
		Vector3D before = me.truePosition;
		Host.PressKey(KeyCode.W);
		QuestTests.Until(delegate
		{
			if (FloatingOrigin.positionOffset != Vector3D.zero) return true;
			before = me.truePosition;
			return false;
		}, 60000);
		Assert.NotEqual(Vector3D.zero, FloatingOrigin.positionOffset);
		Assert.InRange((me.truePosition - before).magnitude, 0.0, 1.0);

		Host.Run(120);
		Host.ReleaseKey(KeyCode.W);
		Vector3D pos = me.truePosition;
		Assert.True(pos.z - before.z > 10.0);
		Assert.InRange(pos.y - MeshTerrain.SampleHeight(pos.x, pos.z), -1.0, 1.0);
		Assert.Contains(me.GetComponentsInChildren<Wheel>(), w => w.isGrounded);

		// Backed up through the new origin, where the interface's widgets take the pointer, it isn't stopped there
		Host.PressKey(KeyCode.S);
		Host.Run(360);
		Host.ReleaseKey(KeyCode.S);
		Assert.InRange(me.truePosition.z - before.z, -1000.0, -5.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ANodeOfItsBiomesAbundantResourceNearTheStartIsMinedIntoTheCargo ()
	{
		// The patches around a new player's start hold nodes of what their biomes hold in abundance
		WorldGenerator.configuration.seed = 1234; // not the seed an earlier test left, which may have no land on its line
		QuestTests.Host("WorldTests", false, null);
		PlayOnLand(1f);
		ControllableEntity me = ControllableEntity.mine;
		ResourceNode node = null;

		for (int i = 0; i < ResourceNode.list.size; ++i)
		{
			ResourceNode n = ResourceNode.list.buffer[i];
			if (n.resource.GetState(Weather.temperature) != Compound.State.Solid) continue;
			if (node == null || (n.truePosition - me.truePosition).magnitude < (node.truePosition - me.truePosition).magnitude) node = n;
		}
		Assert.InRange((node.truePosition - me.truePosition).magnitude, 0.0, 2.0 * MeshTerrain.patchSize);
		Vector3D pos = node.truePosition;
		TerrainBiome biome = MeshTerrain.SampleBiomes(pos.x, pos.z).GetMostSignificant().biome;
		Assert.Contains(biome.abundant, a => a.name == node.name);

		// Mined where it lies, as a mining beam's hit mines the ground: its resource goes into the vehicle's cargo
		double value = node.value;
		MiningNode.Get(node.transform.position, Compound.State.Solid).Extract(me, 10.0, 0.0, 0.0);
		double mined = me.GetAvailableResource(node.name);
		Assert.True(mined > 0.0);
		Assert.Equal(value - mined, node.value, 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheGlobeShowsTheMapOnTheSideItsClicksPickAndItsCloudsClearCloseUp ()
	{
		QuestTests.Host("GlobeTests", false, null);
		IntroWorldMap map = Map();
		Host.Run(60);
		Transform globe = map.transform;
		Renderer clouds = globe.Find("Clouds").GetComponent<Renderer>();
		Assert.True(clouds.enabled);

		// The sphere's patches: the map is drawn on side 4, where a click picks a start, the sea elsewhere
		int mapPatches = 0;

		foreach (MeshRenderer r in globe.GetComponentsInChildren<MeshRenderer>())
		{
			if (r.GetComponent<MeshFilter>() == null) continue;
			bool onMap = (r.sharedMaterial == map.ren.sharedMaterial);
			Assert.Equal(onMap, QuadSphere.GetSide((Vector3D)(r.bounds.center - globe.position)) == 4);
			if (onMap) ++mapPatches;
		}
		Assert.True(mapPatches > 0 && map.ren.sharedMaterial.mainTexture != null);

		// Scrolled in to within a radius of its surface, the clouds clear and the map's side is made finer
		for (int i = 0; i < 10; ++i) { Host.Scroll(new Vector2(0f, 1f)); Host.Run(10); }
		Host.Run(120);
		int finer = 0;
		foreach (MeshRenderer r in globe.GetComponentsInChildren<MeshRenderer>()) if (r.sharedMaterial == map.ren.sharedMaterial && r.GetComponent<MeshFilter>() != null) ++finer;
		Assert.False(clouds.enabled);
		Assert.True(finer > mapPatches);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}
}

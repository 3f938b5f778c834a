using System.Threading;
using Drararix;
using MeshSlicing;
using TNet;
using UnityEngine;
using Xunit;

// The terrain: biomes as the world picks and blends them, the mesh terrain's patches with their modifiers and trees,
// the day's cycle with its weather, and meshes cut in two.
public class TerrainTests
{
	/// <summary>
	/// A new scene's world generator object, for its biomes to go under.
	/// </summary>

	static Transform NewWorld ()
	{
		Host.Reset();
		return new GameObject("World Generator").transform;
	}

	static T Add<T> (Transform parent, string name) where T : Component
	{
		var go = new GameObject(name);
		go.transform.parent = parent;
		return go.AddComponent<T>();
	}

	static void StepUntil (System.Func<bool> done)
	{
		QuestTests.Until(done);
		Assert.True(done());
	}

	/// <summary>
	/// A world generated for the seed, its biomes on the generator's children, and the terrain built around the origin.
	/// </summary>

	static internal WorldGenerator MakeWorld (int seed, Transform root, bool withTerrain)
	{
		FloatingOrigin.truePosition = new Vector3D(0.0, 0.0, 0.0);
		WorldGenerator gen = root.gameObject.AddComponent<WorldGenerator>();
		WorldGenerator.configuration.seed = seed;
		gen.Init();
		if (!withTerrain) return gen;

		new GameObject("Terrain").AddComponent<MeshTerrain>().range = 0;
		StepUntil(delegate () { return MeshTerrain.isValid && !MeshTerrain.isChanging; });
		return gen;
	}

	static FlattenTerrain Flatten (float x, float y, float z, float radius, float removeTrees)
	{
		var flat = new GameObject("Flatten").AddComponent<FlattenTerrain>();
		flat.transform.position = new Vector3(x, y, z);
		flat.radius = radius;
		flat.border = 0f;
		flat.removeTrees = removeTrees;
		return flat;
	}

	[Fact]
	public void TheWorldsBiomesBlendByTheClimateAndMixTheirSourcesAsTheirKindsSay ()
	{
		QuestTests.World("BiomeTests");
		WorldGenerator gen = WorldGenerator.instance;
		MaxBiome tundra = null;
		MixBiomes mountains = null;
		VoronoiRiverBiome desert = null;

		foreach (TerrainBiome b in gen.biomes)
		{
			if (b is MaxBiome) tundra = (MaxBiome)b;
			else if (b is MixBiomes) mountains = (MixBiomes)b;
			else if (b is VoronoiRiverBiome) desert = (VoronoiRiverBiome)b;
		}

		int differ = 0;

		for (int i = 0; i < 30; ++i)
		{
			double x = i * 1597.0 - 20000.0, z = i * 733.0 - 10000.0;

			// The tundra takes the higher of its sources, the mountains add their ridges where their hills are high
			float a = tundra.first.GetHeight(x, z), b = tundra.second.GetHeight(x, z);
			if (a != b) ++differ;
			Assert.Equal(Mathf.Max(a, b), tundra.GetHeight(x, z));
			float hills = mountains.first.GetHeight(x, z), ridges = mountains.second.GetHeight(x, z);
			float high = Mathf.Clamp01((hills - mountains.highlands.x) / (mountains.highlands.y - mountains.highlands.x));
			Assert.Equal(hills * mountains.firstScale + ridges * mountains.secondScale * high, mountains.GetHeight(x, z), 5);

			// The four nearest the place's climate blend there, the nearest the most
			float h, shore, altitude, temperature, precipitation;
			BiomeContributions bc;
			gen.SampleWorldHeight(x, z, out h, out shore, out altitude, out temperature, out precipitation, out bc);
			Vector3 climate = new Vector3(altitude, temperature, precipitation) * 2f - Vector3.one;
			TerrainBiome nearest = null;

			foreach (TerrainBiome tb in gen.biomes)
				if (nearest == null || (new Vector3(tb.altitude, tb.temperature, tb.moisture) - climate).sqrMagnitude <
					(new Vector3(nearest.altitude, nearest.temperature, nearest.moisture) - climate).sqrMagnitude) nearest = tb;

			Assert.Equal(4, bc.Count);
			Assert.Equal(1f, bc[0].contribution + bc[1].contribution + bc[2].contribution + bc[3].contribution, 4);
			Assert.Same(nearest, bc.GetMostSignificant().biome);
		}

		Assert.True(differ > 20);

		// Dry riverbeds wind through the desert: its ground sinks to them in narrow channels, under a tenth of it
		int beds = 0;
		float highest = -1f;

		for (int i = 0; i < 10000; ++i)
		{
			float f = desert.GetHeight((i % 100) * 20.0, (i / 100) * 20.0);
			if (f <= 0f) ++beds;
			highest = Mathf.Max(highest, f);
		}
		Assert.InRange(beds, 1, 1000);
		Assert.True(highest > 0.5f);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}

	[Fact]
	public void FlattenTerrainLevelsTheTerrainOnlyInsideItsArea ()
	{
		var root = NewWorld();
		Add<SimplexBiome>(root, "Hills").trees = new TerrainBiome.TreeEntry[0];
		MakeWorld(77, root, true);

		// Away from the world's centre: the observer goes on to (1000, 1000), the floating origin with it, so the modifier
		// placed at (10, 10) from it stands at (1010, 1010)
		FloatingOrigin.truePosition = new Vector3D(1000.0, 0.0, 1000.0);
		StepUntil(delegate () { return MeshTerrain.isValid && !MeshTerrain.isChanging; });
		double center = MeshTerrain.SampleHeight(1010.0, 1010.0), outside = MeshTerrain.SampleHeight(1040.0, 1040.0);

		var flat = Flatten(10f, (float)center + 3f, 10f, 5f, 0f);
		flat.border = 5f;
		Host.Step();
		StepUntil(delegate () { return !MeshTerrain.isChanging; });

		Assert.Equal(center + 3.0, MeshTerrain.SampleHeight(1010.0, 1010.0), 3);
		Assert.Equal(center + 3.0, MeshTerrain.SampleHeight(1014.0, 1010.0), 3);
		Assert.Equal(outside, MeshTerrain.SampleHeight(1040.0, 1040.0), 5);

		// The patch's collider has the new ground
		RaycastHit hit;
		Assert.True(Physics.Raycast(new Vector3(10f, 500f, 10f), Vector3.down, out hit, 1000f));
		Assert.Equal(center + 3.0, hit.point.y, 2);
	}

	[Fact]
	public void TreesGrowOnlyWhereTheirRulesAllow ()
	{
		var root = NewWorld();
		var forest = Add<SimplexBiome>(root, "Forest");
		var tree = new GameObject("Tree");
		tree.AddComponent<MeshFilter>().sharedMesh = new Mesh();
		tree.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Tree"));
		forest.treeDensity = 1f;
		forest.treeChance = 1f;
		forest.trees = new TerrainBiome.TreeEntry[] { new TerrainBiome.TreeEntry { prefab = tree, minHeight = 1f, maxHeight = 25f, chance = 1f } };
		MakeWorld(77, root, true);

		// Ground high enough for trees, ground too low for them, and high ground cleared of them
		Flatten(-30f, 10f, -30f, 20f, 0f);
		Flatten(30f, 0.5f, 30f, 20f, 0f);
		Flatten(30f, 10f, -30f, 20f, 12f);
		Host.Step();
		StepUntil(delegate () { return !MeshTerrain.isChanging && PlaceTrees.tileCount == 1 && PlaceTrees.isReady; });

		Assert.True(PlaceTrees.Count(-30.0, -30.0, 15.0) > 10);
		Assert.Equal(0, PlaceTrees.Count(30.0, 30.0, 15.0));
		Assert.Equal(0, PlaceTrees.Count(30.0, -30.0, 8.0));
		Assert.True(PlaceTrees.Count(30.0, -30.0, 18.0) > 0);
	}

	[Fact]
	public void TheDayMovesTheSunAndTheWeatherWithIt ()
	{
		var root = NewWorld();
		Add<SimplexBiome>(root, "Plains").temperatureRange = new Vector2(0f, 30f);
		MakeWorld(5, root, false);

		var sun = new GameObject("Sun").transform;
		var sky = new GameObject("Sky");
		var atmosphere = sky.AddComponent<Atmosphere>();
		atmosphere.sunTransform = sun;
		atmosphere.sunIsDirectional = true;
		atmosphere.sunColor = new Gradient();
		var weather = sky.AddComponent<Weather>();
		weather.atmosphere = atmosphere;
		// Clear skies (no rain to cool the air): only the sun warms it
		weather.isActive = false;
		var cycle = new GameObject("Planet").AddComponent<PlanetaryCycle>();
		cycle.progressTime = false;
		cycle.localSun = sun;
		cycle.atmosphere = atmosphere;
		cycle.playerPosition = new GameObject("Player").transform;
		cycle.playerPosition.parent = cycle.transform;

		float lastTime = -1f, warmest = float.MinValue, coldest = float.MaxValue;
		Vector3 lastSun = Vector3.zero;

		for (int i = 0; i < 8; ++i)
		{
			PlanetaryCycle.AdvanceTime(6.0, 0.1f, true);
			for (int f = 0; f < 70; ++f) Host.Step();

			// Three hours later (six minutes of the 48-minute day), the sun has moved and the air has warmed or cooled with its height
			if (lastTime >= 0f)
			{
				Assert.Equal((lastTime + 3f) % 24f, PlanetaryCycle.time, 2);
				Assert.True(Vector3.Angle(lastSun, Weather.sunDirection) > 10f);
			}
			Assert.Equal(Mathf.Lerp(0f, 30f, Mathf.Clamp01(Weather.sunDotUp)), Weather.temperature, 1);
			lastTime = PlanetaryCycle.time;
			lastSun = Weather.sunDirection;
			warmest = Mathf.Max(warmest, Weather.temperature);
			coldest = Mathf.Min(coldest, Weather.temperature);
		}
		Assert.True(warmest - coldest > 5f);
	}

	[Fact]
	public void SlicingCutsAMeshIntoItsTwoSidesOfAPlane ()
	{
		Host.Reset();
		var box = new GameObject("Box");
		Mesh mesh = new Mesh();
		mesh.vertices = new Vector3[] { new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1),
			new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, 1), new Vector3(-1, 1, 1) };
		mesh.triangles = new int[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
		box.AddComponent<MeshFilter>().sharedMesh = mesh;
		box.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));

		var settings = new Settings { fragments = 2, detachIslands = Settings.Detach.None, autoDestruct = 0f, fadeOutTime = 0f, layerName = "Default" };
		var pieces = new System.Collections.Generic.List<Fragment>();
		settings.onSetFragment = delegate (Fragment f) { pieces.Add(f); };
		box.Slice(settings);
		StepUntil(delegate () { return pieces.Count == 2; });

		// The cut goes through the box's center, across a direction drawn from the settings' seed
		Vector3 n = new RandomGenerator((uint)settings.seed).insideUnitSphere.normalized;
		float[] min = { float.MaxValue, float.MaxValue }, max = { float.MinValue, float.MinValue };

		for (int p = 0; p < 2; ++p)
		{
			Mesh m = pieces[p].meshFilter.sharedMesh;
			Assert.True(m.triangles.Length >= 12);
			foreach (Vector3 v in m.vertices)
			{
				min[p] = Mathf.Min(min[p], Vector3.Dot(v, n));
				max[p] = Mathf.Max(max[p], Vector3.Dot(v, n));
			}
		}

		// One piece lies on each side, both reaching the cut
		int front = (min[0] > min[1]) ? 0 : 1;
		Assert.InRange(min[front], -0.001f, 0.001f);
		Assert.InRange(max[1 - front], -0.001f, 0.001f);
		Assert.True(max[front] > 0.5f && min[1 - front] < -0.5f);
	}
}

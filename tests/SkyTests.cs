using TNet;
using UnityEngine;
using VolumetricFogAndMist;
using Xunit;

// The sky and the weather of the game's scenes: the day turning, the weather's effects following what it computes,
// and the pollution an outpost's building lets out.
public class SkyTests
{
	/// <summary>
	/// The weather effect of the precipitation falling now (by the form the weather gave it), or null when none falls.
	/// </summary>

	static string Falling ()
	{
		if (Weather.rainPercent == 1f) return "Rain";
		if (Weather.snowPercent == 1f) return "Snow";
		if (Weather.sandPercent == 1f) return "Sandstorm";
		return null;
	}

	/// <summary>
	/// Whether the object's particles are falling (or drifting): playing, at some rate.
	/// </summary>

	static bool Falls (Component c)
	{
		ParticleSystem ps = c.GetComponent<ParticleSystem>();
		return ps.isPlaying && ps.emission.rateOverTime.constant > 0f;
	}

	/// <summary>
	/// Host a world that lets new players start where they choose, and start one on land where the weather, as it
	/// reckons it now from the place and the time, and the place itself suit. The land is looked for over the world's
	/// middle band.
	/// </summary>

	static void PlayWhere (string name, System.Func<double, double, double, bool> suits)
	{
		WorldGenerator.configuration.seed = 1234; // not the seed an earlier test left
		QuestTests.Host(name, false, null);
		IntroWorldMap map = WorldTests.Map();
		GameServerConfig.freeStart = true;
		Vector2 size = WorldGenerator.configuration.size;
		float h, shore, altitude, temperature, precipitation;
		BiomeContributions bc;
		double x = 0.0, z = 0.0;

		for (int i = 0; i < 4000; ++i)
		{
			x = (i % 80 - 40) * size.x * 0.01;
			z = (i / 80 - 25) * size.y * 0.01;
			WorldGenerator.instance.SampleWorldHeight(x, z, out h, out shore, out altitude, out temperature, out precipitation, out bc);
			if (shore >= 0.5f && suits(WorldGenerator.configuration.GetWeather(x, z, Game.time), x, z)) break;
		}
		WorldTests.Play(map, (int)Game.UnitsToMeters(x), (int)Game.UnitsToMeters(z));
	}

	/// <summary>
	/// Play until the sun's light, as the day cycle reads it, has held over two frames (the cycle reads the light the
	/// atmosphere worked out from the sun it turned), and the condition holds. Gives the light.
	/// </summary>

	static float Held (System.Func<bool> also)
	{
		float a = -1f, b = -2f, c;
		QuestTests.Until(delegate { c = b; b = a; a = PlanetaryCycle.currentSunColor.a; return a == b && b == c && also(); });
		return a;
	}

	[Fact]
	public void TheFogParticlesSunAndNightLightFollowTheWeatherAsTheDayTurns ()
	{
		// Where it rains (not storms) now, away from coal, whose deposits pollute (the smog would come in)
		PlayWhere("SkyTests", delegate (double humidity, double x, double z) { return humidity > 0.6 && humidity < 0.8 && !Coal(x, z); });
		Weather weather = Weather.instance;
		Light sun = weather.atmosphere.mainLight;
		Light nightLight = Object.FindObjectOfType<NightLight>().GetComponent<Light>();
		VolumetricFog fog = Object.FindObjectOfType<VolumetricFog>();

		// The haze came in at once behind the loading screen, under its transition time
		Assert.Equal(1f, weather.GetComponentInChildren<SimpleFogLayer>().layer.alpha);

		// Once the precipitation's fog is in (the sun's light dims with it), the brightest and the darkest hours of the
		// place's day (set as the server's fixed time of day), each read once the sun's light holds
		System.Func<bool> fallen = delegate { string f = Falling(); return f != null && weather.atmosphere.fogColor.a == weather.transform.Find(f).GetComponent<WeatherEffect>().fog.density; };
		QuestTests.Until(fallen);
		int noon = 0, midnight = 0;
		float brightest = -1f, darkest = 2f;

		for (int hour = 1; hour < 24; ++hour)
		{
			GameServerConfig.fixedTime = hour;
			float a = Held(delegate { return true; });
			if (a > brightest) { brightest = a; noon = hour; }
			if (a < darkest) { darkest = a; midnight = hour; }
		}

		foreach (int hour in new int[] { noon, midnight })
		{
			// The sun's light holding at the hour, the night light faded in (or out), and the precipitation (its
			// form follows the temperature of the hour) falling with its fog in
			bool night = (hour == midnight);
			GameServerConfig.fixedTime = hour;
			Held(delegate { return nightLight.enabled == night && (!night || nightLight.intensity == 0.5f) && fallen(); });
			string falling = Falling();
			Assert.Equal(Weather.Type.Rain, weather.type);
			Assert.NotNull(falling);

			// The precipitation's particles fall and its fog lies over the haze, thickening the air; the rest are gone
			foreach (WeatherEffect eff in WeatherEffect.list)
			{
				Assert.Equal(eff.name == falling, eff.fog.alpha == 1f);
				if (eff.particles != null) Assert.Equal(eff.name == falling, Falls(eff));
			}
			FogLayer layer = weather.transform.Find(falling).GetComponent<WeatherEffect>().fog;
			Assert.True(fog.enabled && fog.color == new Color(layer.color.r, layer.color.g, layer.color.b, layer.color.a * layer.color.a));
			Assert.Equal(layer.density, weather.atmosphere.fogColor.a);

			// By day the sun shines through the thick air, at night the night light takes over
			Assert.Equal(night, PlanetaryCycle.isNightTime);
			Assert.True(night ? sun.intensity < 0.2f : sun.intensity > 0.5f);
			Assert.True(sun.intensity <= weather.atmosphere.sunIntensity * (1f - layer.density));
			Assert.Equal(night, nightLight.enabled);
			if (night) Assert.Equal(0.5f, nightLight.intensity);
		}

		// The weather, following the player, gives the shaders its place
		Vector3 w = weather.transform.position;
		Assert.True(w.x == FloatingOrigin.localPosition.x && w.y == 0f && w.z == FloatingOrigin.localPosition.z);
		Assert.True(Shader.GetGlobalVector(Shader.PropertyToID("_WorldOffset")) == (Vector4)w);

		// Seen by the camera, the sun's disc glares the less the more of the screen it covers
		Camera cam = Camera.main;
		Renderer disc = Object.FindObjectOfType<Sun>().GetComponent<Renderer>();
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		float[] glare = new float[2];

		for (int i = 0; i < 2; ++i)
		{
			cam.transform.rotation = Quaternion.LookRotation(disc.transform.position - cam.transform.position);
			cam.fieldOfView = (i == 0) ? 60f : 20f;
			cam.Render();
			disc.GetPropertyBlock(block);
			glare[i] = block.GetFloat(Shader.PropertyToID("_Intensity"));
		}
		Assert.True(300f < glare[1] && glare[1] < glare[0] && glare[0] < 15000f);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}

	/// <summary>
	/// Whether a biome holding coal, whose deposits pollute, lies at the point or 300 units around it.
	/// </summary>

	static bool Coal (double x, double z)
	{
		float h, shore, altitude, temperature, precipitation;
		BiomeContributions bc;

		for (int i = 0; i < 9; ++i)
		{
			WorldGenerator.instance.SampleWorldHeight(x + (i % 3 - 1) * 300.0, z + (i / 3 - 1) * 300.0, out h, out shore, out altitude, out temperature, out precipitation, out bc);
			for (int b = 0; b < bc.Count; ++b)
				foreach (TerrainBiome.AbundantRecord r in bc[b].biome.abundant) if (r.name == "Coal") return true;
		}
		return false;
	}

	/// <summary>
	/// A point of the ground, east (x) and north (z) of the player.
	/// </summary>

	static Vector3 Ground (float x, float z)
	{
		Vector3D p = ControllableEntity.mine.truePosition + new Vector3D(x, 0.0, z);
		p.y = Drararix.MeshTerrain.SampleHeight(p.x, p.z);
		return (Vector3)(p - FloatingOrigin.positionOffset);
	}

	/// <summary>
	/// Place the container from the builder at the point and refit it, from its options, to hold the compound.
	/// </summary>

	static void Refit (string name, Vector3 at, string compound)
	{
		ContainerObject c = OutpostTests.Place(name, at).GetComponent<ContainerObject>();
		UICamera.Click(c.gameObject, -2);
		UIPopupList list = HUDTests.Option("resourceOption").GetComponentInChildren<UIPopupList>();
		UICamera.Click(list.gameObject);
		HUDTests.Choose(compound, list);
		QuestTests.Until(delegate { return OutpostTests.Option("Refit") != null; });
		UICamera.Click(OutpostTests.Option("Refit"));
		QuestTests.Until(delegate { return OutpostTests.Option("Refit") == null; });
		Assert.Equal(compound, c.capacity.name);
	}

	[Fact]
	public void PollutionLetOutByACombustionChamberBurningCoalRaisesWhatPollutionReadsAroundIt ()
	{
		// Where the air is clear now, the player founding their faction, with the metal their buildings take
		PlayWhere("PollutionTests", delegate (double humidity, double x, double z) { return humidity < 0.0 && !Coal(x, z); });
		ControllableEntity me = ControllableEntity.mine;
		me.rb.isKinematic = true;
		GameFaction.Create("Settlers");
		QuestTests.Until(delegate { return GameFaction.mine != null; });
		me.inventory.AddItem(new InventoryItem("Fe", 2000.0));
		Vector3D pos = me.truePosition;
		Assert.Equal(0.0, Pollution.Sample(pos));
		Assert.Equal(0f, Pollution.amount);

		// In the clear air, the ambient particles of the biome the player is in come to drift, those of others don't
		System.Func<bool> drift = delegate
		{
			foreach (TerrainBiome b in WorldGenerator.instance.biomes)
				if ((b.ambientParticles == WorldGenerator.instance.dominantBiome.ambientParticles) != Falls(b.ambientParticles)) return false;
			return true;
		};
		QuestTests.Until(drift);
		Assert.True(drift());

		// The player's outpost beside them, its containers refitted for coal, oxygen and the CO2 that the outpost lets
		// out (the container's auto dump option), and the combustion chamber set to burn coal in its options
		FactionOutpost op = OutpostTests.Place("Outpost", Ground(0f, 25f)).GetComponent<FactionOutpost>();
		Refit("Solid Container 00", Ground(-12f, 14f), "Coal");
		Refit("Gas Container 00", Ground(12f, 14f), "O2");
		Refit("Gas Container 00", Ground(12f, 22f), "CO2");
		UICamera.Click(HUDTests.Option("autoDump"));
		Assert.True(op.IsAutoDumping("CO2"));
		CombustionChamberObject chamber = OutpostTests.Place("Combustion Chamber 00", Ground(-12f, 22f)).GetComponent<CombustionChamberObject>();
		UICamera.Click(chamber.gameObject, -2);
		UIPopupList burn = HUDTests.Option("burn").GetComponentInChildren<UIPopupList>();
		UICamera.Click(burn.gameObject);
		HUDTests.Choose("Coal", burn);
		Assert.Equal("Coal", chamber.burn);

		// Stocked with coal and oxygen, it burns them: the CO2 it makes, as much as the coal it burnt, goes out into the
		// outpost's surroundings, where the trees around take some in (in the second that let it out, as much as
		// treeCO2absorption says), and the pollution read around it rises
		op.AdjustResource("Coal", 100.0);
		op.AdjustResource("O2", 100.0);
		QuestTests.Until(delegate { return op.GetEnvironment("CO2") > 0.0; });
		Assert.True(op.GetEnvironment("CO2") > 0.0);
		double burnt = 100.0 - op.GetAvailableResource("Coal");
		Assert.InRange(op.GetEnvironment("CO2") + op.GetAvailableResource("CO2"), 0.9 * burnt + op.treeCO2absorption, burnt + 0.001);
		Assert.True(Pollution.Sample(pos) > 0.0);
		TNManager.Disconnect();
		TNServerInstance.Stop();

		// Where the only polluting deposit around is one of coal (a place near the west end of the world's middle
		// band), the deposit counts the less the farther it lies: what pollution reads at it is more than what it reads
		// 200 units from it, still within its reach
		PlayWhere("PollutionTests", delegate (double humidity, double x, double z) { return System.Math.Abs(x + 19000.0) < 1.0 && System.Math.Abs(z + 12500.0) < 1.0; });
		ResourceNode coal = Assert.Single(System.Array.FindAll(ResourceNode.list.ToArray(), n => n.resource.compound.pollution));
		double near = Pollution.Sample(coal.truePosition), far = Pollution.Sample(coal.truePosition + new Vector3D(200.0, 0.0, 0.0));
		Assert.True(far > 0.0 && far < near, "Read at the coal deposit: " + near + ", 200 units away: " + far);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}
}

using TNet;
using UnityEngine;
using VolumetricFogAndMist;
using Xunit;

// The sky and the weather of the game's scenes: the day turning, the weather's effects following what it computes,
// and the pollution the outposts let out.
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
	/// reckons it now from the place and the time, suits. The land is looked for over the world's middle band.
	/// </summary>

	static void PlayWhere (string name, System.Func<double, bool> suits)
	{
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
			if (shore >= 0.5f && suits(WorldGenerator.configuration.GetWeather(x, z, Game.time))) break;
		}
		WorldTests.Play(map, (int)Game.UnitsToMeters(x), (int)Game.UnitsToMeters(z));
	}

	[Fact]
	public void TheFogParticlesSunAndNightLightFollowTheWeatherAsTheDayTurns ()
	{
		// Where it rains (not storms) now
		PlayWhere("SkyTests", delegate (double humidity) { return humidity > 0.6 && humidity < 0.8; });
		Weather weather = Weather.instance;
		Light sun = weather.atmosphere.mainLight;
		Light nightLight = Object.FindObjectOfType<NightLight>().GetComponent<Light>();
		VolumetricFog fog = Object.FindObjectOfType<VolumetricFog>();

		// The haze came in at once behind the loading screen, under its transition time
		Assert.Equal(1f, weather.GetComponentInChildren<SimpleFogLayer>().layer.alpha);

		// The brightest and the darkest hours of the place's day (set as the server's fixed time of day)
		int noon = 0, midnight = 0;
		float brightest = -1f, darkest = 2f;

		for (int hour = 1; hour < 24; ++hour)
		{
			GameServerConfig.fixedTime = hour;
			Host.Run(2);
			float a = PlanetaryCycle.currentSunColor.a;
			if (a > brightest) { brightest = a; noon = hour; }
			if (a < darkest) { darkest = a; midnight = hour; }
		}

		foreach (int hour in new int[] { noon, midnight })
		{
			GameServerConfig.fixedTime = hour;
			Host.Run(660);
			bool night = (hour == midnight);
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

	[Fact]
	public void PollutionLetOutByAnOutpostBringsTheSmogAndTintsTheGrass ()
	{
		// Where the air is clear now
		PlayWhere("PollutionTests", delegate (double humidity) { return humidity < 0.0; });
		ControllableEntity me = ControllableEntity.mine;
		Vector3D pos = me.truePosition;
		Assert.Equal(0.0, Pollution.Sample(pos));
		Assert.Equal(0f, Pollution.amount);

		// In the clear air, the ambient particles of the biome the player is in drift, those of others don't
		WeatherParticles ambient = WorldGenerator.instance.dominantBiome.ambientParticles;
		foreach (TerrainBiome b in WorldGenerator.instance.biomes) Assert.Equal(b.ambientParticles == ambient, Falls(b.ambientParticles));

		// An outpost where the player is, whose generator makes CO2, let out into its surroundings
		Vector3 here = me.transform.position;
		FactionOutpost op = OutpostTests.Make<FactionOutpost>("Outpost", here);
		OutpostTests.Make<GeneratorObject>("Generator", here + new Vector3(10f, 0f, 0f)).resources = new CompoundRecord[] { new CompoundRecord("CO2", 10000000.0) };
		op.AutoDump("CO2", true);
		Camera mask = Object.FindObjectOfType<GrassColorMask>().GetComponent<Camera>();
		int masks = 0;
		Camera.CameraCallback drawn = delegate (Camera cam) { if (cam == mask) ++masks; };
		Camera.onPostRender += drawn;
		Host.Run(900);
		Camera.onPostRender -= drawn;

		// The air around it is as polluted as it gets: the smog thickens and the grass's mask is drawn again, tinted
		Assert.True(op.GetEnvironment("CO2") >= Pollution.maxPollution);
		Assert.Equal(1.0, Pollution.Sample(pos));
		Assert.InRange(Pollution.amount, 0.9f, 1f);
		WeatherEffect smog = Weather.instance.transform.Find("Smog").GetComponent<WeatherEffect>();
		Assert.True(smog.system.isPlaying && smog.fog.alpha == 1f);
		Assert.True(Weather.particulates > 0.9f && Weather.visibility < 0.75f);
		Assert.True(masks > 0);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}
}

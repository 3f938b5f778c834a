using UnityEngine;
using TNet;

//=================================
// Used to make the weather system more organized.
//=================================

public class Weather : MonoBehaviour
{
	[System.NonSerialized] static public Weather instance;

	/// <summary>
	/// Type of weather the game is currently experiencing.
	/// </summary>

	public enum Type
	{
		Clear,
		Fog,
		Rain,
		Storm,
		Unspecified,
	}

	/// <summary>
	/// Reference to the atmosphere for which this weather is being calculated.
	/// </summary>

	[Tooltip("Reference to the atmosphere for which this weather is being calculated")]
	public Atmosphere atmosphere;

	/// <summary>
	/// Weather particles may be associated with these systems.
	/// </summary>

	[HideInInspector] public WeatherParticles fogSystem;
	[HideInInspector] public WeatherParticles rainSystem;
	[HideInInspector] public WeatherParticles snowSystem;
	[HideInInspector] public WeatherParticles sandSystem;
	[HideInInspector] public WeatherParticles pollutionSystem;

	/// <summary>
	/// Cloud coverage.
	/// </summary>

	public enum Clouds
	{
		None = 0,
		Few = 1,
		Scattered = 2,
		Broken = 3,
		Overcast = 4,
	}

	/// <summary>
	/// How humid the air is -- where 1 means it's raining, and -1 means it's extremely dry.
	/// </summary>

	[System.NonSerialized] static public float humidity = 0f;

	/// <summary>
	/// Extra wind, in addition to normal. Used by storms. -1 is min, meaning 0 wind.
	/// </summary>

	[System.NonSerialized] static public float windExtra = 0f;

	/// <summary>
	/// Air particulates.
	/// </summary>

	[System.NonSerialized] static public float particulates = 0f;

	/// <summary>
	/// Current type of weather.
	/// </summary>

	public Type type;

	/// <summary>
	/// Current cloud coverage.
	/// </summary>

	public Clouds clouds = Clouds.Scattered;

	/// <summary>
	/// Whether the weather is active.
	/// </summary>

	[Tooltip("For debugging purposes weather can be turned off")]
	public bool isActive = true;

	/// <summary>
	/// Allow to rain?
	/// </summary>

	[Tooltip("For debugging purposes rain, snow and sandstorms can be turned off")]
	[System.NonSerialized] public bool allowRain = true;

	/// <summary>
	/// Overall fog air amount.
	/// </summary>

	[System.NonSerialized] static float mFog = 0f;

	/// <summary>
	/// Overall rain air amount.
	/// </summary>

	[System.NonSerialized] static float mRain = 0f;

	/// <summary>
	/// Overall snow air amount.
	/// </summary>

	[System.NonSerialized] static float mSnow = 0f;

	/// <summary>
	/// Overall sand air amount.
	/// </summary>

	[System.NonSerialized] static float mSand = 0f;

	Color mPollColor;
	WeatherParticles mActiveSystem;
	List<WeatherParticles> mFadingOutEffects = new List<WeatherParticles>();

	/// <summary>
	/// Overall fog.
	/// </summary>

	static public float fogPercent { get { return mFog; } }

	/// <summary>
	/// Overall rain.
	/// </summary>

	static public float rainPercent { get { return mRain; } }

	/// <summary>
	/// Overall snow.
	/// </summary>

	static public float snowPercent { get { return mSnow; } }

	/// <summary>
	/// Overall sand.
	/// </summary>

	static public float sandPercent { get { return mSand; } }

	/// <summary>
	/// Time it takes weather to transition.
	/// </summary>

	[Range(1f, 20f)] public float fadeTime = 10f;

	/// <summary>
	/// Time of day logic.
	/// </summary>

	public enum TOD
	{
		Unspecified,
		Night,
		Morning,
		Day,
		Evening,
	}

	/// <summary>
	/// Time of the day -- morning, day, evening or night?
	/// </summary>

	[System.NonSerialized] static TOD mTOD;
	[System.NonSerialized] static public float temperature = 20f;
	[System.NonSerialized] static public float relativeTemperature = 0.5f;

	/// <summary>
	/// Time of the day.
	/// </summary>

	static public TOD timeOfDay { get { return mTOD; } }

	/// <summary>
	/// Wind multiplier indicating how fast the wind should be on average.
	/// </summary>

	[System.NonSerialized] static public float windMultiplier = 1f;

	/// <summary>
	/// Solar multiplier indicating how much sunlight gets through.
	/// </summary>

	[System.NonSerialized] static public float solarMultiplier = 1f;

	/// <summary>
	/// How radioactive the environment is.
	/// </summary>

	[System.NonSerialized] static public float radiation = 0f;

	/// <summary>
	/// Sun intensity in the range of [0-1] where 1 means max sunlight and 0 means night time.
	/// </summary>

	static public float sunIntensity
	{
		get
		{
			if (instance == null || instance.atmosphere == null) return 1f;
			return Mathf.Clamp01(instance.atmosphere.currentSunColor.a);
		}
	}

	/// <summary>
	/// Sun color takes local fog color into consideration.
	/// </summary>

	static public Color sunColor
	{
		get
		{
			if (instance == null || instance.atmosphere == null) return Color.white;
			return instance.atmosphere.currentSunColor;
		}
	}

	/// <summary>
	/// Sun direction.
	/// </summary>

	static public Vector3 sunDirection
	{
		get
		{
			if (instance == null || instance.atmosphere == null) return Vector3.down;
			return instance.atmosphere.sunDirection;
		}
	}

	[System.NonSerialized] static float mLastSunDot = float.MinValue;

	/// <summary>
	/// Last known sun dot product, stored during the last weather update.
	/// </summary>

	static public float sunDotUp { get { return mLastSunDot; } }

	/// <summary>
	/// Fog color settings for when it's clear.
	/// </summary>

	[Header("Fog color")]
	public Gradient clearFogDay;
	public Gradient clearFogNight;

	/// <summary>
	/// Fog color settings for when it's raining.
	/// </summary>

	public Gradient rainFogDay;
	public Gradient rainFogNight;

	/// <summary>
	/// Fog color settings for when it's snowing.
	/// </summary>

	public Gradient snowFogDay;
	public Gradient snowFogNight;

	/// <summary>
	/// Fog color settings for when there is a sandstorm.
	/// </summary>

	public Gradient sandFogDay;
	public Gradient sandFogNight;

	/// <summary>
	/// Visibility components.
	/// </summary>

	static public float visibility
	{
		get
		{
			// Each source of haze maps to its own floor: at full strength fog leaves 0.8
			// visibility, rain and pollution 0.7, sand and snow 0.6.
			float visFog = NGUIMath.Lerp(1f, 0.8f, mFog);
			float visRain = NGUIMath.Lerp(1f, 0.7f, mRain);
			float visSand = NGUIMath.Lerp(1f, 0.6f, mSand);
			float visSnow = NGUIMath.Lerp(1f, 0.6f, mSnow);
			float visPoll = NGUIMath.Lerp(1f, 0.7f, Pollution.amount);

			// The worst single factor wins, with no multiplying, so full rain and full sand
			// together still give 0.6 rather than 0.42.
			float vis = (visFog < visRain ? visFog : visRain);
			if (visSand < vis) vis = visSand;
			if (visSnow < vis) vis = visSnow;
			if (visPoll < vis) vis = visPoll;
			return vis;
		}
	}

	void OnEnable() { instance = this; }

	void OnDisable() { if (instance == this) instance = null; }

	/// <summary>
	/// Evaluate the day-night time using the specified gradients.
	/// </summary>

	static Color Evaluate (ref Gradient night, ref Gradient day, float nightTime, float dayTime, float nightDayLerp)
	{
		var colorDay	= ApplyAlpha(day.Evaluate(dayTime));
		var colorNight	= ApplyAlpha(night.Evaluate(nightTime));
		return Color.Lerp(colorNight, colorDay, nightDayLerp);
	}

	/// <summary>
	/// Apply the specified color's alpha to the result.
	/// </summary>

	static public Color ApplyAlpha(Color color)
	{
		// Premultiplies by alpha and forces alpha to 1, so a gradient key's alpha darkens the fog
		// colour rather than making it see-through.
		float a = color.a;
		return new Color(color.r * a, color.g * a, color.b * a, 1f);
	}

	/// <summary>
	/// Evaluate the weather by day and by night.
	/// </summary>

	Color GetFogColor (float dayTime, float nightTime, float nightDayLerp)
	{
		// Rain, snow and sand can overlap while one fades in and another fades out, so their sum
		// can go past 1.
		float airF = mRain + mSnow + mSand;

		if (airF > 0f)
		{
			float clearPortion = 0f;

			// Below 1, the gap is filled with the clear gradient so the weights add up to 1. For
			// example, rain 0.3 alone gives 0.3 rain colour plus 0.7 clear colour.
			if (airF < 1f)
			{
				clearPortion = 1f - airF;
				airF = 1f;
			}
			else airF = 1f / airF;

			Color color = new Color(0f, 0f, 0f, 0f);

			if (mRain > 0.001f) color += Evaluate(ref rainFogNight, ref rainFogDay, nightTime, dayTime, nightDayLerp) * (mRain * airF);
			if (mSnow > 0.001f) color += Evaluate(ref snowFogNight, ref snowFogDay, nightTime, dayTime, nightDayLerp) * (mSnow * airF);
			if (mSand > 0.001f) color += Evaluate(ref sandFogNight, ref sandFogDay, nightTime, dayTime, nightDayLerp) * (mSand * airF);

			if (clearPortion > 0.001f) color += Evaluate(ref clearFogNight, ref clearFogDay, nightTime, dayTime, nightDayLerp) * (clearPortion * airF);
			return color;
		}
		else
		{
			return Evaluate(ref clearFogNight, ref clearFogDay, nightTime, dayTime, nightDayLerp);
		}
	}

	/// <summary>
	/// Start the process.
	/// </summary>

	protected void Start()
	{
		// Periodic updates
		if (atmosphere != null)
		{
			UpdateTemperature();
			UpdatePrecipitation(1f, 1f);
		}
		InvokeRepeating("PeriodicUpdate", 1f, 1f);
	}

	float GetDensity (float density)
	{
		// Sand and snow can raise density by up to 35%, and then fog and rain pull it toward 20%.
		// The second lerp starts from the first result, so the order matters.
		float result = Mathf.Lerp(density, density * 1.35f, Mathf.Max(mSand, mSnow));
		result = Mathf.Lerp(result, density * 1.2f, Mathf.Max(mFog, mRain));
		return result;
	}

	TerrainBiome.PrecipitationType mPrecipitation = TerrainBiome.PrecipitationType.Rain;

	/// <summary>
	/// Update the temperature based on the sun's position and the world's temperature range, then update the dominant biome's precipitation type.
	/// </summary>

	void UpdateTemperature()
	{
		TerrainBiome biome = (WorldGenerator.instance != null) ? WorldGenerator.instance.dominantBiome : null;

		// The dominant biome's ambient particles are the active system; those of the biome left behind fade out
		WeatherParticles ambient = (biome != null) ? biome.ambientParticles : null;

		if (ambient != mActiveSystem)
		{
			if (mActiveSystem != null) mFadingOutEffects.Add(mActiveSystem);
			mFadingOutEffects.Remove(ambient);
			mActiveSystem = ambient;
		}

		if (biome != null)
		{
			if (WorldGenerator.instance != null)
			{
				var range = WorldGenerator.instance.temperatureRange;
				// Only the sun's height above the horizon sets temperature, so every night sits at
				// the bottom of the range. High particulates pull it down by up to half.
				float day = Mathf.Clamp01(mLastSunDot);
				day = Mathf.Lerp(day, 0f, particulates * 0.5f);

				relativeTemperature = day;
				temperature = Mathf.Lerp(range.x, range.y, relativeTemperature);
				// The world range is in Kelvin. For example, a range of 263 to 303 at
				// relativeTemperature 0.5 gives 283 K, which is 9.85 °C.
				temperature -= 273.15f; // Convert from Kelvin to Celcius
			}

			// The precipitation type depends on the converted temperature, so this call must come
			// after the Kelvin conversion.
			mPrecipitation = biome.GetPrecipitation(temperature);
		}
	}

	/// <summary>
	/// Get the solar multiplier based on the specified location in the terrain.
	/// </summary>

	static public float GetSolarMultiplier (double x, double z)
	{
		var config = (WorldGenerator.instance != null) ? WorldGenerator.configuration : null;
		if (config == null) return 0f;

		float h = (float)config.GetWeather(x, z, Game.time);
		return GetSolarMultiplier(h);
	}

	static public float GetSolarMultiplier (float humidity)
	{
		// Hard threshold with no blend: above 0.5 humidity, which is where rain starts, only 5% of
		// sunlight gets through.
		return (humidity > 0.5f) ? 0.05f : 1f;
	}

	/// <summary>
	/// Periodically recalculate humidity.
	/// </summary>

	[TNet.DoNotObfuscate]
	protected void PeriodicUpdate()
	{
		// Update the temperature, and move it to a new one if needed.
		UpdateTemperature();

		if (!isActive)
		{
			// When weather is inactive, humidity is pinned to a value inside the band of the
			// current type, so the rest of the system stays consistent with the chosen weather.
			if (type == Type.Clear || type == Type.Fog) humidity = 0f;
			else if (type == Type.Rain) humidity = 0.7f;
			else if (type == Type.Storm) humidity = 0.9f;
			solarMultiplier = GetSolarMultiplier(humidity);
			return;
		}

		var config = (WorldGenerator.instance != null) ? WorldGenerator.configuration : null;

		if (config != null)
		{
			TNet.Vector3D pos = FloatingOrigin.truePosition;
			humidity = (float)config.GetWeather(pos.x, pos.z, Game.time);
		}

		// In creative mode with rain disabled, humidity is capped at 0.4, below the 0.5 rain
		// threshold, while fog can still form.
		if (!allowRain && GameOptions.creativeMode && humidity > 0.4f)
		{
			humidity = 0.4f;
		}
	}

	/// <summary>
	/// Update the weather.
	/// </summary>

	protected void Update ()
	{
		// While the loading screen is visible, every fade completes in a single frame. Otherwise a
		// full 0 to 1 transition takes fadeTime seconds.
		float delta = (UILoadingScreen.isVisible) ? 1f : Time.deltaTime / fadeTime;

		// Calculate day or night
		if (atmosphere != null)
		{
			float dot = Vector3.Dot(Game.upDirection, atmosphere.sunDirection);

			// float.MinValue marks that no sample has been taken yet. The first frame can't tell
			// rising from setting, so it picks plain night or day.
			if (mLastSunDot == float.MinValue)
			{
				mTOD = (dot < 0f) ? TOD.Night : TOD.Day;
				mLastSunDot = dot;
			}
			else
			{
				float diff = dot - mLastSunDot;
				mLastSunDot = dot;

				// Between -0.2 and 0.1 is twilight, and the sign of the change since the last
				// frame tells morning from evening. If the dot didn't change at all, the previous
				// value is kept.
				if (dot		> 0.1f) mTOD = TOD.Day;
				else if (dot < -0.2f) mTOD = TOD.Night;
				else if (diff > 0) mTOD = TOD.Morning;
				else if (diff < 0) mTOD = TOD.Evening;
			}
		}

		if (isActive)
		{
			float windy = 1f;

			if (humidity > 0.85f)
			{
				type = Type.Storm;
				clouds = Clouds.Overcast;
				windy = 2f;
			}
			else if (humidity > 0.5f)
			{
				type = Type.Rain;
				clouds = Clouds.Overcast;
				windy = (mPrecipitation == TerrainBiome.PrecipitationType.Sand) ? 2f : 1f;
			}
			else if (humidity > -0.7f)
			{
				// Fog only forms in the morning, and only with humidity between 0.2 and 0.5.
				if (humidity > 0.2f && mTOD == TOD.Morning)
				{
					type = Type.Fog;
					clouds = Clouds.Broken;
					windy = 0.75f;
				}
				else
				{
					type = Type.Clear;
					clouds = Clouds.Scattered;
				}
			}
			else
			{
				type = Type.Clear;
				clouds = Clouds.None;
				windy = (humidity < -0.85f) ? 0.5f : 0.75f;
			}

			// windMultiplier stays at 1 or below. Anything above 1 is carried in windExtra
			// instead, so a storm with windy 2 gives a multiplier of 1 plus an extra of 1.
			if (windy > 1f)
			{
				windMultiplier = Mathf.MoveTowards(windMultiplier, 1f, delta);
				windExtra = Mathf.MoveTowards(windExtra, windy - 1f, delta);
			}
			else
			{
				windMultiplier = Mathf.MoveTowards(windMultiplier, windy, delta);
				windExtra = Mathf.MoveTowards(windExtra, 0f, delta);
			}

			solarMultiplier = GetSolarMultiplier(humidity);
		}

		if (atmosphere != null) UpdatePrecipitation(1f, delta);

		// Fade out weather effects
		for (int i = 0; i < mFadingOutEffects.size; ++i)
		{
			var eff = mFadingOutEffects.buffer[i];
			eff.alpha -= delta;

			if (eff.alpha <= 0f)
			{
				eff.alpha = 0f;
				mFadingOutEffects.RemoveAt(i--);
			}

			eff.DoUpdate(true);
		}

		// Active system's alpha should be zero when there is too much weather
		if (mActiveSystem != null)
		{
			// Doubling the weather sum hides this system completely once the combined weather
			// reaches 0.5.
			float visible = GameOptions.enhancedAmbience ? Mathf.Clamp01(1f - (mRain + mFog + mSand + mSnow) * 2f) : 0f;

			// If the weather is clear, but below sea level, fade out gradually
			if (visible != 0f && Drararix.Grass.instance != null)
			{
				var visibleHeight = Drararix.Grass.instance.visibleTerrainHeight;
				// Fades linearly below sea level and is fully gone once the visible terrain height
				// is 4 units down.
				if (visibleHeight.x < 0f) visible = Mathf.Lerp(visible, 0f, Mathf.Clamp01(visibleHeight.x * -0.25f));
			}

			mActiveSystem.alpha = visible;
			mActiveSystem.shouldBeVisible = GameOptions.enhancedAmbience;
			mActiveSystem.DoUpdate(true);
		}

		var ent = ControllableEntity.mine;
		if (ent != null) radiation = (float)ent.radiation.x;

		// Update all enabled weather effects
		if (WeatherEffect.list.size != 0)
		{
			float pol = Pollution.amount;
			float total = 0;

			for (int i = 0; i < WeatherEffect.list.size; ++i)
			{
				var eff = WeatherEffect.list.buffer[i];
				// total is shared across the list, which is sorted by priority, so higher-priority
				// effects claim their alpha first.
				eff.DoUpdate(type, timeOfDay, temperature, pol, radiation, delta, ref total);
			}
		}
	}

	int mWeatherProp = -1;

	/// <summary>
	/// Update the fog, rain, snow and sand amounts and pass them to the shaders.
	/// </summary>

	void UpdatePrecipitation (float intensity, float delta)
	{
		bool fog	= (type == Type.Fog);
		bool rain	= false;
		bool snow	= false;
		bool sand	= false;

		if (type == Type.Rain || type == Type.Storm)
		{
			if (mPrecipitation == TerrainBiome.PrecipitationType.Sand) sand = true;
			else if (mPrecipitation == TerrainBiome.PrecipitationType.Snow) snow = true;
			else rain = true;
		}

		// Fog builds up only while enhanced ambience is on. Otherwise it decays even during foggy
		// weather.
		mFog = Mathf.Clamp01(mFog + (fog && GameOptions.enhancedAmbience ? delta : -delta));
		mRain = Mathf.Clamp01(mRain + (rain ? delta : -delta));
		mSnow = Mathf.Clamp01(mSnow + (snow ? delta : -delta));
		mSand = Mathf.Clamp01(mSand + (sand ? delta : -delta));

		float pol = Pollution.amount;
		// Pollution up to 0.15 counts as nothing, and the rest is rescaled to the range 0 to 1.
		pol = (pol > 0.15f) ? (pol - 0.15f) / 0.85f : 0f;

		if (pol != 0f)
		{
			// 1-(1-p)^8 rises steeply, so rescaled pollution 0.25 already gives about 0.9. This is
			// then scaled down by any precipitation, so the two aren't counted twice.
			pol = 1f - pol;
			pol *= pol;
			pol *= pol;
			pol *= pol;
			pol = 1f - pol;
			pol *= 1f - Mathf.Clamp01(mRain + mSnow + mSand);
		}

		particulates = Mathf.Clamp01(mFog + mRain + mSnow + mSand + pol);
		
		// The property ID is looked up once and cached, with -1 meaning not yet resolved.
		if (mWeatherProp == -1) mWeatherProp = Shader.PropertyToID("_Weather");
		// Shaders read the x, y, z and w components as fog, rain, snow and sand.
		Shader.SetGlobalVector(mWeatherProp, new Vector4(mFog, mRain, mSnow, mSand));
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Weather effect that fades its fog, particles and audio in and out depending on the current conditions.
/// </summary>

public class WeatherEffect : MonoBehaviour
{
	[System.NonSerialized] static public List<WeatherEffect> list = new List<WeatherEffect>();

	/// <summary>
	/// Whether this effect should attempt to automatically update its target alpha value.
	/// </summary>

	[Tooltip("If set to true, target alpha will be calculated based on the conditions below")]
	public bool autoUpdate = true;

	/// <summary>
	/// Target alpha value, where 1 is full opacity and 0 is invisible.
	/// </summary>

	[Range(0f, 1f)]
	[Tooltip("Effect's target alpha")]
	public float targetAlpha;

	/// <summary>
	/// The higher the priority, the more the game will wait for it to fade in before displaying the next one.
	/// </summary>

	[Tooltip("Effect's priority, with higher values appearing on top, replacing those with lower priority")]
	public int priority;

	[System.NonSerialized] float mAlpha = 0f;
	[System.NonSerialized] bool mAdded = false;

	//-------------------------------------
	// Auto-update conditions
	//-------------------------------------

	[Header("Conditions")]

	/// <summary>
	/// When the current weather type is this one, the target alpha is derived from the humidity.
	/// </summary>

	[Tooltip("Expected weather type for this effect to be active")]
	public Weather.Type weather = Weather.Type.Unspecified;

	/// <summary>
	/// Whether the underlying biome should match this one.
	/// </summary>

	[Tooltip("Explicitly set precipitation type of the biome underneath the origin")]
	public TerrainBiome.PrecipitationType precipitationType;

	/// <summary>
	/// What time of day it should be.
	/// </summary>

	[Tooltip("When the weather effect should be active")]
	public Weather.TOD time;

	/// <summary>
	/// Temperature at which this weather will appear.
	/// </summary>

	[MinMaxRange(-20f, 40f)]
	[Tooltip("Expected temperature for the effect to appear")]
	public Vector2 temperatureRange;

	/// <summary>
	/// Pollution at which this weather will appear.
	/// </summary>

	[MinMaxRange(0f, 1f)]
	[Tooltip("Expected pollution for the effect to appear")]
	public Vector2 pollutionRange;

	/// <summary>
	/// Radiation at which this weather will appear.
	/// </summary>

	[MinMaxRange(0f, 10f)]
	[Tooltip("Expected radiation for the effect to appear")]
	public Vector2 radiationRange;

	//-------------------------------------
	// Effects associated with this scripts
	//-------------------------------------

	[Header("Fog Properties")]

	/// <summary>
	/// If there is a fog component attached, you can transition it as well.
	/// </summary>

	[Tooltip("Fog transition properties")]
	public VolumetricFogAndMist.FogLayer fog;

	[Header("References")]

	/// <summary>
	/// Weather particles associated with this effect, if any.
	/// </summary>

	[Tooltip("Weather particles associated with this effect, if any")]
	public WeatherParticles particles;

	/// <summary>
	/// System with the effect's particles, if any.
	/// </summary>

	[Tooltip("Particle system with the effect's particles, if any")]
	public ParticleSystem system;

	/// <summary>
	/// An audio source may be added that will accompany the effect.
	/// </summary>

	[Tooltip("Audio source associated with this effect, if any")]
	public AudioSource audioSource;

	[System.NonSerialized] float mVolume = 0f;
	[System.NonSerialized] float mStartVolume = 0f;
	[System.NonSerialized] bool mAudioEnabled = false;

	[System.NonSerialized] bool mPartActive = false;
	[System.NonSerialized] float mPartAlpha = 0f;

	void OnEnable ()
	{
		// The list is re-sorted on every enable so that Weather walks the effects from highest to
		// lowest priority.
		list.Add(this);
		list.Sort(Compare);
	}

	void OnDisable ()
	{
		list.Remove(this);

		if (mAdded)
		{
			VolumetricFogAndMist.FogLayer.Remove(fog);
			mAdded = false;
		}

		if (mAudioEnabled)
		{
			GameAmbience.RemoveOverride(audioSource);
			mAudioEnabled = false;
			audioSource.enabled = false;
		}
	}

	void Start ()
	{
		// Audio must start on mute
		if (audioSource != null)
		{
			// Without a clip, the start volume is 0, which turns off the audio branch in DoUpdate
			// for good.
			mStartVolume = (audioSource.clip != null) ? audioSource.volume : 0f;
			audioSource.volume = 0f;
			audioSource.enabled = false;
		}

		// Particles must start on mute
		if (system != null)
		{
			// The authored start alpha is kept so it can be scaled by the fade value later.
			mPartAlpha = GameTools.GetStartAlpha(system);
			system.Stop();
		}
	}

	/// <summary>
	/// Compare two effects by their priority.
	/// </summary>

	static int Compare (WeatherEffect left, WeatherEffect right)
	{
		int a = (left  != null) ? left.priority  : 0;
		int b = (right != null) ? right.priority : 0;
		// The arguments are compared in reverse to give descending order. A null entry counts as
		// priority 0.
		return b.CompareTo(a);
	}

	public void DoUpdate (Weather.Type currentWeather, Weather.TOD timeOfDay, float temp, float pollution, float radiation, float delta, ref float total)
	{
		// Auto-update logic
		if (autoUpdate)
		{
			// Default, assume that it's visible
			targetAlpha = 1f;

			if (weather != Weather.Type.Unspecified)
			{
				if (weather != currentWeather)
				{
					// A rain effect also stays visible during a storm.
					if (currentWeather == Weather.Type.Storm && weather == Weather.Type.Rain) { }
					else targetAlpha = 0f;
				}
			}

			if (time != Weather.TOD.Unspecified && time != timeOfDay)
			{
				targetAlpha = 0f;
			}

			if (targetAlpha != 0f && precipitationType != TerrainBiome.PrecipitationType.Automatic)
			{
				// A SetGroundColor primary biome takes precedence over the most significant
				// procedural biome.
				TerrainBiome biome = (SetGroundColor.instance != null) ? SetGroundColor.instance.primary : ProceduralTerrain.currentBiomes.GetMostSignificant().biome;

				if (biome == null || biome.GetPrecipitation(temp) != precipitationType)
				{
					targetAlpha = 0f;
				}
			}

			// If the range is empty or inverted, this check is skipped. Inside the range, alpha is
			// a hard 1 or 0.
			if (targetAlpha != 0f && temperatureRange.y > temperatureRange.x)
			{
				if (temp < temperatureRange.x)
				{
					targetAlpha = 0f;
				}
				else if (temp < temperatureRange.y)
				{
					// This resets alpha to 1 even if something earlier lowered it.
					targetAlpha = 1f;
				}
				else targetAlpha = 0f;
			}

			if (targetAlpha != 0f && pollutionRange.y > pollutionRange.x)
			{
				if (pollution < pollutionRange.x)
				{
					targetAlpha = 0f;
				}
				else if (pollution < pollutionRange.y)
				{
					// Alpha ramps up linearly across the range. For example, range 0.2 to 0.6 at
					// pollution 0.4 gives 0.5. At or above the upper bound, alpha is left
					// unchanged.
					targetAlpha *= (pollution - pollutionRange.x) / (pollutionRange.y - pollutionRange.x);
				}
			}

			if (targetAlpha != 0f && radiationRange.y > radiationRange.x)
			{
				if (radiation < radiationRange.x)
				{
					targetAlpha = 0f;
				}
				else if (radiation < radiationRange.y)
				{
					targetAlpha *= (radiation - radiationRange.x) / (radiationRange.y - radiationRange.x);
				}
			}
		}

		if (targetAlpha != mAlpha)
		{
			mAlpha = Mathf.MoveTowards(mAlpha, targetAlpha, delta);
		}

		// Automatically fade out elements that are overshadowed by more weights
		float after = 0f;

		// Only the part of this effect's alpha that exceeds what higher-priority effects already
		// used is shown. For example, with total 0.7 and mAlpha 1, after is 0.3. Once total
		// reaches 1, after stays 0.
		if (total < 1f)
		{
			after = mAlpha - total;
			if (after < 0f) after = 0f;

			total += mAlpha;
			if (total > 1f) total = 1f;
		}

		// Lite system update
		{
			if (fog != null)
			{
				// A fog layer with zero colour alpha is never added, so no invisible layers sit in
				// the fog list.
				if (mAlpha > 0f && fog.color.a > 0f)
				{
					fog.alpha = mAlpha;

					if (!mAdded)
					{
						VolumetricFogAndMist.FogLayer.Add(fog);
						mAdded = true;
					}
				}
				else if (mAdded)
				{
					VolumetricFogAndMist.FogLayer.Remove(fog);
					mAdded = false;
				}
			}
		}

		// Weather particles
		if (particles != null)
		{
			particles.alpha = after;
			particles.shouldBeVisible = GameOptions.enhancedAmbience;
			particles.DoUpdate(true);
		}

		// Particle system
		if (system != null)
		{
			if (after > 0f)
			{
				GameTools.SetStartAlpha(system, mPartAlpha * after);

				if (!mPartActive)
				{
					mPartActive = true;
					system.Play(true);
				}
			}
			else if (mPartActive)
			{
				mPartActive = false;
				system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			}
		}

		// If there is an audio source, fade it in and out
		if (audioSource != null && mStartVolume > 0f)
		{
			mVolume = mStartVolume * after * GameAmbience.finalVolume;
			audioSource.volume = mVolume;

			// Small volumes below 0.001 count as silence, so the source and its ambience override
			// are released.
			if (mVolume > 0.001f)
			{
				if (!mAudioEnabled)
				{
					GameAmbience.AddOverride(audioSource, mStartVolume);
					mAudioEnabled = true;
					audioSource.enabled = true;
					audioSource.Play();
				}
			}
			else if (mAudioEnabled)
			{
				GameAmbience.RemoveOverride(audioSource);
				mAudioEnabled = false;
				audioSource.enabled = false;
			}
		}
	}
}

/*
 * Plays biome ambience: a looping day, night or polluted track plus random one-shot sounds for
 * each enabled instance. The static members work out how loud ambience may be. They combine a
 * saved base gain, a GameVoice factor, the loudest registered override source, and whatever
 * onAdjustVolume subscribers allow. GameAudio subscribes to onAdjustVolume so that ocean noise
 * ducks the ambience, and it sets isActive on the instances in the static list. Each Update builds
 * the loop sources once the instance is active, fades every loop toward its target volume, and
 * schedules the next one-shot.
 */
using TNet;
using Drararix;
using UnityEngine;

/// <summary>
/// An entity and system that manage in-game ambient sounds.
/// </summary>

public class GameAmbience : MonoBehaviour
{
	/// <summary>
	/// Holds -1 until the first read of baseVolume, which then loads the saved value; the setter
	/// clamps to 0..1, so -1 cannot be stored again through it.
	/// </summary>
	static float mGlobal = -1f;

#region Volume Control

	// Save volume adjust function
	public delegate void AdjustVolume (ref float vol);
	/// <summary>
	/// Every subscriber receives the same ref value in turn, so each one sees what the previous one
	/// left; subscribers are expected to only lower it.
	/// </summary>
	public static AdjustVolume onAdjustVolume;

	/// <summary>
	/// Overall gain of the ambience.
	/// </summary>

	static public float baseVolume
	{
		get
		{
			// Loads lazily with a default of 0.5 when nothing has been saved yet.
			if (mGlobal == -1f) mGlobal = PlayerPrefs.GetFloat("ambienceVolume", 0.5f);
			return mGlobal;
		}
		set
		{
			value = Mathf.Clamp01(value);

			// PlayerPrefs is written only when the clamped value actually changes.
			if (value != mGlobal)
			{
				mGlobal = value;
				PlayerPrefs.SetFloat("ambienceVolume", value);
			}
		}
	}

	/// <summary>
	/// Summary save volume multiplier from subscribers.
	/// </summary>

	static public float volumeMultiplier
	{
		get
		{
			float val = 1f;
			// Starts from 1 so that with no subscribers the multiplier has no effect; with
			// GameAudio subscribed and the ocean at 0.3, the result is min(1, 0.7) = 0.7.
			if (onAdjustVolume != null) onAdjustVolume(ref val);
			return val;
		}
	}

	/// <summary>
	/// Final volume of the ambience.
	/// </summary>

	static public float finalVolume
	{
		get
		{
			float val = 1f;
			// Takes whatever factor GameVoice applies to a starting value of 1, then scales the
			// saved ambience gain by it.
			GameVoice.AdjustVolume(ref val);
			return baseVolume * val;
		}
	}
#endregion
#region Overrides

	/// <summary>
	/// Additional class that stores an audio source entry and volume for ambience override.
	/// </summary>

	public class OverrideEntry
	{
		public AudioSource audio;
		public float maxVolume;

		public float volume
		{
			get
			{
				// Expresses the source's current volume as a fraction of its maximum: a volume of
				// 0.4 with a maxVolume of 0.8 gives 0.5. It reads 0 when maxVolume is 0, when the
				// source is gone, or when it isn't playing.
				return (maxVolume != 0f && audio != null && audio.isPlaying) ? Mathf.Clamp01(audio.volume / maxVolume) : 0f;
			}
		}
	}

	/// <summary>
	/// List of override ambience entries.
	/// </summary>

	static public List<OverrideEntry> overrideAmbient = new List<OverrideEntry>();

	/// <summary>
	/// Add an ambience override.
	/// </summary>

	static public void AddOverride (AudioSource audio, float maxVolume = 1f)
	{
		// A source that is already registered is ignored, so its first maxVolume is kept.
		for (int i = 0; i < overrideAmbient.size; ++i)
		{
			OverrideEntry e = overrideAmbient.buffer[i];
			if (e.audio == audio) return;
		}

		OverrideEntry x = new OverrideEntry();
		x.audio = audio;
		x.maxVolume = maxVolume;
		overrideAmbient.Add(x);
	}

	/// <summary>
	/// Remove the ambience override.
	/// </summary>

	static public void RemoveOverride (AudioSource audio)
	{
		for (int i = 0; i < overrideAmbient.size; ++i)
		{
			OverrideEntry e = overrideAmbient.buffer[i];

			if (e.audio == audio)
			{
				// Entries are unique per source, so removing the first match is enough.
				overrideAmbient.RemoveAt(i);
				break;
			}
		}
	}

	/// <summary>
	/// Calculate the volume of the override audio.
	/// </summary>

	static public float overrideVolume
	{
		get
		{
			float vol = 0f;

			for (int i = 0; i < overrideAmbient.size; ++i)
			{
				OverrideEntry e = overrideAmbient.buffer[i];
				float v = e.volume;

				if (v == 0f)
				{
					// The getter also prunes: any entry reading 0 is dropped, and i is stepped
					// back so the entry that shifts into this slot is still checked.
					overrideAmbient.RemoveAt(i--);
					continue;
				}

				// The loudest override wins instead of the overrides adding up: entries at 0.3 and
				// 0.6 give 0.6, which leaves the ambience at 0.4 of its level in Update.
				vol = Mathf.Max(vol, e.volume);
			}
			return vol;
		}
	}
#endregion

	/// <summary>
	/// Filled and emptied by OnEnable and OnDisable; GameAudio.PeriodicAmbience walks this list to
	/// pick the active instance.
	/// </summary>
	[System.NonSerialized] static public List<GameAmbience> list = new List<GameAmbience>();
	public bool isActive = false;
	public GameSound dayLoop, nightLoop, pollutedLoop;
	public GameSound[] daySounds, nightSounds;

	/// <summary>
	/// Minimum and maximum number of seconds between random one-shots, picked anew after each
	/// sound.
	/// </summary>
	[MinMaxRange(1f, 20f)] public Vector2 daySoundRange = new Vector2(2f, 8f);
	[MinMaxRange(1f, 20f)] public Vector2 nightSoundRange = new Vector2(2f, 8f);

	AudioSource mDay, mNight, mPolluted;
	float mNextSound = 0f;
	/// <summary>
	/// Current faded levels of the three loops, moved a step each frame toward their targets.
	/// </summary>
	float mDayVolume = 0f, mNightVolume = 0f, mPollutedVolume = 0f;

	void OnEnable () { list.Add(this); }
	void OnDisable () { list.Remove(this); }

	void Update ()
	{
		// Nothing runs, and no fade or timer advances, until the terrain is valid.
		if (!MeshTerrain.isValid) return;

		float time = Time.time;
		bool isDay = (Weather.timeOfDay != Weather.TOD.Night);
		// Fade step in volume units: 4 per second while the loading screen shows, otherwise 0.1
		// per second, so a full fade from 1 to 0 takes 10 seconds in play but a quarter second
		// during loading.
		float adj = UILoadingScreen.isVisible ? Time.deltaTime * 4f : Time.deltaTime * 0.1f;

		if (isActive)
		{
			// Loop sources are built only after the instance first becomes active, and only if a
			// clip exists; they start silent, disabled, non-spatial and at high priority.
			if (mDay == null && dayLoop != null && dayLoop.clip != null)
			{
				GameObject go = UnityTools.AddChild(gameObject);
				go.name = "Day";
				mDay = go.AddComponent<AudioSource>();
				mDay.clip = dayLoop.clip;
				mDay.loop = true;
				mDay.volume = 0f;
				mDay.pitch = dayLoop.pitch;
				mDay.priority = 10;
				mDay.spatialBlend = 0f;
				mDay.enabled = false;
			}

			if (mNight == null && nightLoop != null && nightLoop.clip != null)
			{
				GameObject go = UnityTools.AddChild(gameObject);
				go.name = "Night";
				mNight = go.AddComponent<AudioSource>();
				mNight.clip = nightLoop.clip;
				mNight.loop = true;
				mNight.volume = 0f;
				mNight.pitch = nightLoop.pitch;
				mNight.priority = 10;
				mNight.spatialBlend = 0f;
				mNight.enabled = false;
			}

			if (mPolluted == null && pollutedLoop != null && pollutedLoop.clip != null)
			{
				GameObject go = UnityTools.AddChild(gameObject);
				go.name = "Polluted";
				mPolluted = go.AddComponent<AudioSource>();
				mPolluted.clip = pollutedLoop.clip;
				mPolluted.loop = true;
				mPolluted.volume = 0f;
				mPolluted.pitch = pollutedLoop.pitch;
				mPolluted.priority = 10;
				mPolluted.spatialBlend = 0f;
				mPolluted.enabled = false;
			}
		}

		// With finalVolume 0.5, an override at 0.6 and a multiplier of 0.7, v = 0.5 * 0.4 * 0.7 =
		// 0.14.
		float v = finalVolume * (1f - overrideVolume) * volumeMultiplier;
		float pol = Pollution.amount;
		// Pollution above 0.5 switches to the polluted loop only when that source exists;
		// otherwise the day or night loop keeps going.
		bool polluted = (pol > 0.5f && mPolluted != null);

		if (mDay != null)
		{
			mDayVolume = Mathf.MoveTowards(mDayVolume, (isActive && isDay && !polluted) ? dayLoop.volume * v : 0f, adj);
			mDay.volume = mDayVolume;

			// A loop starts only when it matches the current time of day, but it keeps playing
			// while it fades out. Once it drops to 0.001 or below it is paused and disabled, so it
			// resumes from the same point later.
			if (mDayVolume > 0.001f)
			{
				if (isDay && !mDay.isPlaying)
				{
					mDay.enabled = true;
					mDay.Play();
				}
			}
			else if (mDay.enabled)
			{
				mDay.Pause();
				mDay.enabled = false;
			}
		}

		if (mNight != null)
		{
			mNightVolume = Mathf.MoveTowards(mNightVolume, (isActive && !isDay && !polluted) ? nightLoop.volume * v : 0f, adj);
			mNight.volume = mNightVolume;

			if (mNightVolume > 0.001f)
			{
				if (!isDay && !mNight.isPlaying)
				{
					mNight.enabled = true;
					mNight.Play();
				}
			}
			else if (mNight.enabled)
			{
				mNight.Pause();
				mNight.enabled = false;
			}
		}

		if (mPolluted != null)
		{
			mPollutedVolume = Mathf.MoveTowards(mPollutedVolume, (isActive && polluted) ? pollutedLoop.volume * v : 0f, adj);
			mPolluted.volume = mPollutedVolume;

			if (mPollutedVolume > 0.001f)
			{
				if (polluted && !mPolluted.isPlaying)
				{
					mPolluted.enabled = true;
					mPolluted.Play();
				}
			}
			else if (mPolluted.enabled)
			{
				mPolluted.Pause();
				mPolluted.enabled = false;
			}
		}

		// While loading, the timer keeps being pushed ahead, so no one-shot fires and the first
		// one after loading waits a full random interval.
		if (UILoadingScreen.isVisible) mNextSound = time + (isDay ? Random.Range(daySoundRange.x, daySoundRange.y) : Random.Range(nightSoundRange.x, nightSoundRange.y));
		else if (mNextSound < time)
		{
			mNextSound = time + (isDay ? Random.Range(daySoundRange.x, daySoundRange.y) : Random.Range(nightSoundRange.x, nightSoundRange.y));

			if (isActive)
			{
				// Pollution thins out one-shots: below 0.01 they always play; otherwise they play
				// with a chance of about 1 - pol, so pol 0.3 lets roughly 70% through.
				if (pol < 0.01f || Random.value > pol)
				{
					// v is passed as the volume, and GameAudio.Play also scales by the sound's own
					// volume and by the sound-effect volume.
					GameAudio.Play(isDay ? daySounds : nightSounds, v);
				}
			}
		}
	}
}

/*
 * Drives the music through three AudioSources: primary holds the current track, secondary holds
 * the one fading out, and oneShot plays short clips over both. The private Play swaps primary into
 * secondary, so a new track fades in while the old one drops by 0.5 per second. Update plays
 * combat clips while the local entity is in combat. When nothing plays and the timer has passed,
 * it draws an ambient clip from a pool that plays each clip once per round. Volumes scale by
 * finalVolume, which includes GameVoice's factor. AdjustVolume caps GameAmbience levels while
 * music is loud, and both settings persist in PlayerPrefs.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Game's music driver. Should work with all spot music.
/// </summary>

[RequireComponent(typeof(AudioSource))]
[AddComponentMenu("Game/Music")]
public class GameMusic : MonoBehaviour
{
	/// <summary>
	/// -1 means the volume has not been read from PlayerPrefs yet.
	/// </summary>
	[System.NonSerialized] static float mGlobal = -1f;

	[System.NonSerialized] public static GameMusic instance;

	public AudioSource primary;
	public AudioSource secondary;
	public AudioSource oneShot;

	[Header("Music")]
	public AudioClip intro;
	public AudioClip achievement;
	public AudioClip[] combat;
	public AudioClip[] ambient;

	/// <summary>
	/// Ambient clips not yet played this round; Update removes each pick and refills the pool when
	/// it empties.
	/// </summary>
	List<AudioClip> mAmbient = new List<AudioClip>();

	/// <summary>
	/// -1 means unread; otherwise 1 is on and 0 is off.
	/// </summary>
	[System.NonSerialized] static int mMuteAmbiance = -1;

	/// <summary>
	/// Whether music mutes other nearby ambiance or not.
	/// </summary>

	static public bool muteAmbiance
	{
		get
		{
			if (mMuteAmbiance == -1) mMuteAmbiance = PlayerPrefs.GetInt("musicMutesAmb", 1);
			return mMuteAmbiance == 1;
		}
		set
		{
			// Comparing through the getter loads the saved value first, so PlayerPrefs is written
			// only on a real change.
			if (muteAmbiance != value)
			{
				mMuteAmbiance = value ? 1 : 0;
				PlayerPrefs.SetInt("musicMutesAmb", mMuteAmbiance);
			}
		}
	}

	/// <summary>
	/// Music volume slider affects this.
	/// </summary>

	static public float baseVolume
	{
		get
		{
			if (mGlobal == -1f) mGlobal = PlayerPrefs.GetFloat("musicVolume", 0.25f);
			return mGlobal;
		}
		set
		{
			value = Mathf.Clamp01(value);

			if (value != mGlobal)
			{
				mGlobal = value;
				PlayerPrefs.SetFloat("musicVolume", value);
			}
		}
	}

	/// <summary>
	/// Final music volume after voice playback has been taken into consideration.
	/// </summary>

	static public float finalVolume
	{
		get
		{
			float vol = 1f;
			// Whatever factor GameVoice.AdjustVolume leaves in vol multiplies the slider value.
			GameVoice.AdjustVolume(ref vol);
			return baseVolume * vol;
		}
	}

	public bool isPlaying { get { return primary.isPlaying; } }

	/// <summary>
	/// Whether we are playing combat music.
	/// </summary>

	public bool isPlayingCombat
	{
		get
		{
			if (!primary.isPlaying) return false;

			if (combat != null)
			{
				AudioClip clip = primary.clip;

				for (int i = 0, imax = combat.Length; i < imax; ++i)
				{
					if (clip == combat[i]) return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Helper functions.
	/// </summary>

	float GetTime (AudioSource audio)
	{
		if (!audio.isPlaying) return 0f;
		AudioClip clip = audio.clip;
		if (clip == null) return 0f;
		// Both operands are integers, so the result is whole seconds.
		return audio.timeSamples / clip.frequency;
	}

	float GetLength (AudioSource audio)
	{
		if (!audio.isPlaying) return 0f;
		AudioClip clip = audio.clip;
		if (clip == null) return 0f;
		return clip.length;
	}

	float GetPrimaryFadeInVolume () { return GetFadeInVolume(primary, mPrimaryStartTime, mClipLength, mPrimaryFadeIn); }
	float GetOneShotFadeInVolume () { return GetFadeInVolume(oneShot, mOneShotStartTime, mOneShotLength); }

	/// <summary>
	/// Ramps linearly up over fadeIn seconds. After that, looping clips stay at 1, and other clips
	/// fade over their last 5 seconds; at length 60 and delta 57 this gives 0.6.
	/// </summary>
	float GetFadeInVolume (AudioSource audio, float clipStart, float clipLength, float fadeIn = 1f)
	{
		float delta = Time.realtimeSinceStartup - clipStart;

		if (delta < fadeIn) return delta / fadeIn;
		return (audio.loop) ? 1f : Mathf.Clamp01((clipLength - delta) / 5f);
	}

	void OnEnable ()
	{
		if (instance == null)
		{
			instance = this;
			GameAmbience.onAdjustVolume += AdjustVolume;
		}
	}

	void OnDisable ()
	{
		if (instance == this)
		{
			instance = null;
			GameAmbience.onAdjustVolume -= AdjustVolume;
		}
	}

	void Start()
	{
		for (int i = 0; i < ambient.Length; ++i)
		{
			AudioClip ac = ambient[i];
			mAmbientLength += ac.length;
			mAmbient.Add(ac);
		}
		Play(intro);
		// Play(intro) binds to the one-shot overload, and the first ambient track waits at least
		// 60 seconds.
		mNextAmbient = Time.time + 60f;
	}

	float mAmbientLength;
	float mNextAmbient;
	float mClipLength;

	float mPrimaryStartTime;
	float mPrimaryVolume;
	float mPrimaryFadeIn = 1f;

	float mSecondaryVolume;

	float mOneShotStartTime;
	float mOneShotLength;

	void Update ()
	{
		// Final music volume must be taken into consideration
		float vol = finalVolume;

		// Skips the frame when music is muted and both main sources are already silent.
		if (vol == 0f && secondary.volume == 0f && primary.volume == 0f) return;

		bool inCombat = false;
		bool isOneShotPlaying = (oneShot != null && oneShot.isPlaying);

		// Are we in combat?
		if (combat != null && combat.Length > 0)
		{
			ControllableEntity me = ControllableEntity.mine;

			if (me != null && me.isInCombat)
			{
				inCombat = true;

				// Play combat music
				if (!isPlayingCombat && !isOneShotPlaying)
				{
					// The isPlayingCombat check keeps a combat clip from restarting every frame,
					// and a running one-shot delays it.
					AudioClip clip = combat[Random.Range(0, combat.Length)];
					Play(clip, 2f, true);
				}
			}
		}

		// Ending combat music
		if (isPlayingCombat && !inCombat && primary.isPlaying && !secondary.isPlaying)
		{
			// The combat track moves to secondary to fade out below, and the silent former
			// secondary becomes primary.
			AudioSource temp = secondary;
			secondary = primary;
			primary = temp;
			mSecondaryVolume = mPrimaryVolume;
		}
		// Primary music playing
		else if (primary.isPlaying)
		{
			mPrimaryVolume = GetPrimaryFadeInVolume();

			if (isOneShotPlaying)
			{
				float f = GetOneShotFadeInVolume();
				oneShot.volume = vol * f;
				// Crossfades: as the one-shot rises by f, the primary track drops by 1 - f.
				primary.volume = vol * mPrimaryVolume * (1f - f);
			}
			else primary.volume = vol * mPrimaryVolume;
		}
		// One-shot clip playing
		else if (isOneShotPlaying)
		{
			oneShot.volume = vol * GetOneShotFadeInVolume();
		}
		else
		{
			primary.volume = 0f;
			mPrimaryVolume = 0f;

			// If not in combat, it may be the time to play ambient music
			float time = Time.time;

			// Ambient music starts only when no source plays and the timer set by ResetAmbientTime
			// has passed.
			if (mNextAmbient < time && mAmbient.size > 0)
			{
				int idx = Random.Range(0, mAmbient.size);
				AudioClip clip = mAmbient.buffer[idx];
				mAmbient.RemoveAt(idx);
				Play(clip, 5f, false);
				// Refilling after the last draw starts a new round, so no clip repeats before all
				// have played.
				if (mAmbient.size == 0) for (int i = 0; i < ambient.Length; ++i) mAmbient.Add(ambient[i]);
			}
		}

		// Fade out the secondary clip
		if (secondary.isPlaying)
		{
			// A fade from 1 takes about 2 seconds before the source is stopped below 0.001.
			float sv = Mathf.Max(0f, mSecondaryVolume - Time.deltaTime * 0.5f);
			mSecondaryVolume = sv;

			if (sv < 0.001f)
			{
				secondary.Stop();
			}
			else secondary.volume = mSecondaryVolume * vol;
		}
		else mSecondaryVolume = 0f;
	}

	void AdjustVolume (ref float vol)
	{
		float local = Mathf.Max(mPrimaryVolume, mSecondaryVolume) * baseVolume;
		// Takes the lower cap only; at base 0.25 and full fade, local is 0.25, so ambience is
		// capped at 0.775, and at full local volume it falls to 0.1.
		vol = Mathf.Min(vol, 0.1f + 0.9f * (1f - local));
	}

	/// <summary>
	/// Play the specified music once.
	/// </summary>

	void Play (AudioClip clip, float fadeInTime = 2f, bool loop = false)
	{
		float v = finalVolume;
		// When effectively muted the clip never starts, and the ambient timer is left as it was.
		if (v < 0.001f) return;

		if (primary.isPlaying)
		{
			AudioSource temp = primary;
			primary = secondary;
			secondary = temp;
			mSecondaryVolume = mPrimaryVolume;
		}

		mPrimaryFadeIn = fadeInTime;
		mClipLength = clip.length;
		// This start level holds only until Update computes the fade from the new start time.
		mPrimaryVolume = fadeInTime == 0f ? 1f : Mathf.Max(mPrimaryVolume, 0.01f);
		primary.clip = clip;
		primary.loop = loop;
		primary.volume = mPrimaryVolume * v;
		primary.Play();
		if (muteAmbiance) GameAmbience.AddOverride(primary, v);
		// Restarts the primary fade clock and moves the next ambient track 3 to 10 minutes ahead.
		ResetAmbientTime();
	}

	/// <summary>
	/// One-shot achievement and other one-time audio clips use this method.
	/// It's played separately from the primary and secondary audio sources.
	/// </summary>

	public void Play (AudioClip clip)
	{
		float v = finalVolume;
		if (v < 0.001f) return;

		// A clip requested while another one-shot plays is dropped, not queued.
		if (clip != null && oneShot != null && !oneShot.isPlaying)
		{
			mOneShotStartTime = Time.realtimeSinceStartup;
			mOneShotLength = clip.length;
			oneShot.clip = clip;
			oneShot.loop = false;
			oneShot.volume = v;
			oneShot.Play();
			if (muteAmbiance) GameAmbience.AddOverride(oneShot, v);
		}
	}

	void ResetAmbientTime ()
	{
		mPrimaryStartTime = Time.realtimeSinceStartup;
		mNextAmbient = Time.time + Random.Range(180f, 600f);
	}
}

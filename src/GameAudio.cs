/*
 * Central sound-effect player set up as a singleton that survives scene loads; later copies
 * destroy themselves in Awake. The static Play overloads pick a random clip where given several,
 * multiply by finalVolume and drop anything quieter than 0.001. They then play the sound either as
 * a 2D one-shot on this object's AudioSource or as a positional sound on a temporary object.
 * LateUpdate puts the listener between the main and game cameras and fades an ocean loop from the
 * visible terrain height; through the GameAmbience.onAdjustVolume subscription, that ocean level
 * ducks ambience. Once a second PeriodicAmbience marks which GameAmbience matches the dominant
 * biome, and a disconnect forces the ocean silent on the next frame.
 */
using System.IO;
using TNet;
using Drararix;
using UnityEngine;

/// <summary>
/// The object's own AudioSource plays every non-positional one-shot.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class GameAudio : MonoBehaviour
{
	static public GameAudio instance;

	[Header("Sounds")]
	public AudioClip showWindow;
	public AudioClip hideWindow;
	public AudioClip error;
	public AudioClip success;
	public AudioClip tap;
	public AudioClip buy;
	public AudioClip sell;
	public AudioClip boom;
	public AudioClip note;
	public AudioClip questAdvance;
	public AudioClip questComplete;
	public AudioClip questFail;
	public AudioClip alarm;
	public AudioClip[] metalCreaks;
	public AudioClip[] construct;
	public AudioClip[] deconstruct;
	public AudioClip[] craft;
	public AudioClip[] activate;
	public AudioClip[] deactivate;
	public AudioClip[] incomingComm;

	[Header("Ocean")]
	public AudioSource ocean;
	public AudioClip[] oceanSplashes;

	[Range(0f, 1f)]
	[Tooltip("The closer to 1, the closer the listener will be to the game camera's position")]
	public float positionBias = 0.65f;

	/// <summary>
	/// Custom rolloff for newly added positional sources: full volume at the source, falling to
	/// silence at maxDistance (the range argument).
	/// </summary>
	public AnimationCurve soundCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
	public float soundMaxDistance = 100f;

	Transform mTrans;
	AudioSource mAudio;
	/// <summary>
	/// Starts true so no positional sound can play before this object claims the singleton in
	/// Awake; it is set back to true on quit.
	/// </summary>
	bool mShuttingDown = true;
	/// <summary>
	/// The ocean source's configured volume, captured in Awake and used as its ceiling.
	/// </summary>
	float mOceanBaseVolume = 1f;
	/// <summary>
	/// Seconds until the next splash; it counts down only while the ocean is louder than 0.1.
	/// </summary>
	float mNextSplash = 5f;
	/// <summary>
	/// Faded ocean level from 0 to 1, also used by AdjustVolume to duck ambience.
	/// </summary>
	float mOceanVolume;
	/// <summary>
	/// Tracks whether Play has been called, so Play and Stop are issued only on transitions.
	/// </summary>
	bool mOceanPlaying = false;
	/// <summary>
	/// Set by OnDisconnect and consumed once by LateUpdate.
	/// </summary>
	bool mForceOceanStop = false;

	/// <summary>
	/// Default audio source component.
	/// </summary>

	public AudioSource audioSource
	{
		get
		{
			if (mAudio == null) mAudio = gameObject.GetComponent<AudioSource>();
			return mAudio;
		}
	}

	/// <summary>
	/// Default audio listener's position.
	/// </summary>

	static public Vector3 position { get { return instance != null ? instance.mTrans.position : Vector3.zero; } }

	/// <summary>
	/// Global volume.
	/// </summary>

	static public float baseVolume
	{
		get
		{
			// The sound-effect gain is stored in NGUI's setting, so UI sounds and game sounds
			// share one volume.
			return NGUITools.soundVolume;
		}
		set
		{
			NGUITools.soundVolume = value;
		}
	}

	/// <summary>
	/// Final volume of the sound effects.
	/// </summary>

	static public float finalVolume
	{
		get
		{
			float val = 1f;
			GameVoice.AdjustVolume(ref val);
			return baseVolume * val;
		}
	}

	/// <summary>
	/// Get the point on the segment from 'a' to 'b' that is closest to the listener's position.
	/// </summary>

	static public Vector3 GetClosestPosition(Vector3 a, Vector3 b)
	{
		Vector3 direction = b - a;
		float length = direction.magnitude;

		// A zero-length segment collapses to its start point.
		if (length == 0f)
		{
			return a;
		}

		direction /= length;

		Vector3 vector = position - a;
		// Projects the listener onto the segment and clamps the result to its ends. For a =
		// (0,0,0), b = (10,0,0) and the listener at (4,3,0), the projection is 4 and the result is
		// (4,0,0); a listener behind a gives a itself.
		float projection = Vector3.Dot(direction, vector);

		if (projection <= 0f)
		{
			return a;
		}

		if (projection >= length)
		{
			return b;
		}

		return a + (direction * projection);
	}

	// Common interface sounds
	static public void PlayError () { if (instance != null) Play(instance.error, 0.5f); }
	static public void PlaySuccess () { if (instance != null) Play(instance.success); }
	static public void PlayQuestAdvance() { if (instance != null) Play(instance.questAdvance); }
	/// <summary>
	/// The quest-complete sting goes through the music player rather than the effect source.
	/// </summary>
	static public void PlayQuestComplete() { if (instance != null && GameMusic.instance) GameMusic.instance.Play(instance.questComplete); }
	static public void PlayQuestFail() { if (instance != null) Play(instance.questFail); }
	static public void PlayTap () { if (instance != null) Play(instance.tap); }
	static public void PlayBuy () { if (instance != null) Play(instance.buy); }
	static public void PlaySell () { if (instance != null) Play(instance.sell); }
	static public void PlayCraft() { if (instance != null) Play(instance.craft); }
	static public void PlayNoteSound() { if (instance != null) Play(instance.note); }
	static public void PlayAlarm() { if (instance != null) Play(instance.alarm); }

	static public bool Play (string path, float volume = 1f)
	{
		// Returns true whenever the clip loads, even if the volume later turns out too low to
		// play.
		AudioClip ac = ResourceLoader.LoadAudioClip(path, false);

		if (ac != null)
		{
			Play(ac, volume);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Play an incoming transmission sound if the voice-over can't be played.
	/// </summary>

	static public void PlayVoiceOver (string s = null, object id = null)
	{
		if (instance == null) return;

		// The incoming-transmission sound stands in when there is no line to speak or
		// GameVoice.Play reports that it did not play it.
		if (string.IsNullOrEmpty(s) || !GameVoice.Play(s, id))
		{
			Play(instance.incomingComm);
		}
	}

	/// <summary>
	/// Play a random clip out of the list.
	/// </summary>

	static public void Play (AudioClip[] clips, float volume = 1f)
	{
		// The volume gate here is applied before finalVolume; the single-clip overload checks
		// again after scaling.
		if (clips == null || clips.Length == 0 || volume < 0.001f) return;
		Play(clips[UnityEngine.Random.Range(0, clips.Length)], volume);
	}

	/// <summary>
	/// Play a sound clip.
	/// </summary>

	static public void Play (AudioClip clip, float volume = 1f)
	{
		// A request at 0.5 with finalVolume 0.8 plays at 0.4. Without a singleton nothing plays,
		// unlike the positional overload.
		volume *= finalVolume;
		if (volume < 0.001f) return;
		if (instance != null) instance.audioSource.PlayOneShot(clip, volume);
	}

	/// <summary>
	/// Play a random sound at the specified world coordinates.
	/// </summary>

	static public void Play (AudioClip[] clips, Vector3 pos, float volume = 1f, float range = 35f, float pitch = 1f)
	{
		if (clips == null || clips.Length == 0 || volume < 0.001f) return;
		Play(clips[UnityEngine.Random.Range(0, clips.Length)], pos, volume, range, pitch);
	}

	static public void Play(GameSound[] sounds, float volume = 1f)
	{
		if (sounds == null || sounds.Length == 0 || volume < 0.001f) return;
		Play(sounds[Random.Range(0, sounds.Length)], volume);
	}
	static public void Play(GameSound[] sounds, Vector3 pos, float volume = 1f, float range = 35f)
	{
		if (sounds == null || sounds.Length == 0 || volume < 0.001f) return;
		Play(sounds[Random.Range(0, sounds.Length)], pos, volume, range);
	}

	static public void Play(GameSound sound, float volume = 1f)
	{
		if (sound == null || sound.clip == null) return;
		// The sound's own volume scales the caller's volume before the sound-effect gain is
		// applied.
		Play(sound.clip, volume * sound.volume);
	}

	static public void Play(GameSound sound, Vector3 pos, float volume = 1f, float range = 25f, float pitch = 1f)
	{
		if (sound == null || sound.clip == null) return;
		Play(sound.clip, pos, volume * sound.volume, range, 1f);
	}

	/// <summary>
	/// Play the specified sound.
	/// </summary>

	static public void Play(AudioClip clip, Vector3 pos, float volume = 1f, float range = 25, float pitch = 1f)
	{
		// Positional playback needs the singleton to be active and enabled. With no singleton at
		// all it falls back to Unity's PlayClipAtPoint, which ignores range and pitch.
		if (clip == null) return;
		volume *= finalVolume;
		if (volume < 0.001f) return;

		if (instance != null)
		{
			if(instance.isActiveAndEnabled)
				instance.PlayOneShot(clip, pos, volume, pitch, 128, range);
		}
		else AudioSource.PlayClipAtPoint(clip, pos, volume);
	}

	/// <summary>
	/// Play a random sound at the specified world coordinates.
	/// </summary>
	public void PlayOneShot(AudioClip[] clips, Vector3 pos, float volume = 1f, float pitch = 1f, int priority = 128, float range = 25f)
	{
		if (clips == null || clips.Length == 0 || volume < 0.001f) return;
		PlayOneShot(clips[Random.Range(0, clips.Length)], pos, volume, pitch, priority, range);
	}

	/// <summary>
	/// Play the specified sound.
	/// </summary>

	public void PlayOneShot (AudioClip clip, Vector3 pos, float volume = 1f, float pitch = 1f, int priority = 128, float range = 25)
	{
		// Positional sounds are dropped while the game is shutting down or the loading screen is
		// visible.
		if (mShuttingDown || UILoadingScreen.isVisible) return;

		GameObject go = DynamicRoot.Create(clip, pos, Quaternion.identity, false);
		AudioSource aud = go.GetComponent<AudioSource>();

		// If the created object already carries an AudioSource, only range, priority, volume and
		// pitch are overwritten. Otherwise a fully 3D source with the custom rolloff curve is
		// added.
		if (aud == null)
		{
			aud = go.AddComponent<AudioSource>();
			aud.clip = clip;
			aud.spatialBlend = 1f;
			aud.maxDistance = range;
			aud.priority = priority;
			aud.volume = volume;
			aud.pitch = pitch;
			aud.rolloffMode = AudioRolloffMode.Custom;
			aud.SetCustomCurve(AudioSourceCurveType.CustomRolloff, soundCurve);
		}
		else
		{
			aud.maxDistance = range;
			aud.priority = priority;
			aud.volume = volume;
			aud.pitch = pitch;
		}

		aud.Play();
		// The temporary object is removed after the clip's length in seconds.
		DynamicRoot.Destroy(go, clip.length);
	}

	void Awake ()
	{
		// The first instance becomes the singleton and later ones destroy themselves. The parent
		// is kept alive when there is one, so the whole hierarchy survives scene loads.
		if (instance == null)
		{
			instance = this;
			mTrans = transform;

			if (mTrans.parent != null)
				Object.DontDestroyOnLoad(mTrans.parent.gameObject);
			else
				Object.DontDestroyOnLoad(gameObject);

			// The method is looked up by name, so renaming PeriodicAmbience breaks this call.
			InvokeRepeating("PeriodicAmbience", 1f, 1f);
			mShuttingDown = false;

			if (ocean != null)
			{
				// The ocean starts silent and is faded in by LateUpdate.
				mOceanBaseVolume = ocean.volume;
				ocean.volume = 0f;
			}
		}
		else Destroy(gameObject);
	}

	void OnEnable ()
	{
		// This subscription lets the ocean level cap ambience volume; it is paired with the
		// removal in OnDisable.
		GameAmbience.onAdjustVolume += AdjustVolume;
		TNManager.onDisconnect += OnDisconnect;
	}

	void OnDisable ()
	{
		GameAmbience.onAdjustVolume -= AdjustVolume;
		TNManager.onDisconnect -= OnDisconnect;
	}

	void Start ()
	{
		UIWindow.showSound = showWindow;
		UIWindow.hideSound = hideWindow;
	}

	void AdjustVolume (ref float vol)
	{
		// Caps the ambience multiplier at 1 - ocean level: with the ocean at 0.3, a value of 1
		// becomes 0.7.
		vol = Mathf.Clamp01(Mathf.Min(vol, 1f - mOceanVolume));
	}

	void LateUpdate ()
	{
		Camera cam = MainCamera.instance;
		if (cam == null) return;

		Transform camTrans = cam.transform;
		// positionBias is the blend factor: 0 keeps the listener at the main camera, 1 puts it at
		// the game camera.
		mTrans.position = (GameCamera.instance != null) ? Vector3.Lerp(camTrans.position, GameCamera.instance.transform.position, positionBias) : cam.transform.position;
		mTrans.rotation = camTrans.rotation;

		// Calculate the ocean's volume
		if (ocean != null)
		{
			float delta = Time.deltaTime;
			float target = 0f;
			Grass grass = Grass.instance;

			if (grass != null)
			{
				var vis = grass.visibleTerrainHeight;

				// The ocean is silent when vis.x is above -1.5 or the range is flat.
				if (vis.x > -1.5f || vis.x == vis.y)
				{
					target = 0f;
				}
				else
				{
					float h = vis.y - vis.x;
					target = Mathf.Clamp01(h > 0f ? -vis.x / h : 1f);
					// Otherwise the target is the share of the range below zero, ramped in by
					// depth; the lerp factor reaches 1 at vis.x = -6.5. For vis = (-4, 6): h = 10,
					// share 0.4, factor 0.5, so the target is 0.2.
					target = Mathf.Lerp(0f, target, (-1.5f - vis.x) * 0.2f);
				}
			}

			// Fades at 0.5 per second, so silence to full takes 2 seconds.
			mOceanVolume = Mathf.MoveTowards(mOceanVolume, target, delta * 0.5f);

			// The ocean follows the ambience gain and the voice factor, not the sound-effect
			// volume.
			float vol = mOceanVolume * GameAmbience.baseVolume;

			float vox = 1f;
			GameVoice.AdjustVolume(ref vox);
			vol *= vox;

			float val = mOceanBaseVolume * vol;

			// A disconnect silences the ocean for one frame and resets its level, so it has to
			// fade in again from zero.
			if (mForceOceanStop)
			{
				mOceanVolume = 0;
				val = 0f;
				mForceOceanStop = false;
				vol = 0f;
			}

			ocean.volume = val;

			if (!mOceanPlaying && val > 0.001f)
			{
				mOceanPlaying = true;
				ocean.Play();
			}
			else if (mOceanPlaying && val < 0.001f)
			{
				mOceanPlaying = false;
				ocean.Stop();
			}

			// Splashes come every 4 to 12 seconds while the ocean is louder than 0.1, unless music
			// has muted ambiance.
			if (val > 0.1f)
			{
				mNextSplash -= delta;

				if (mNextSplash < 0f)
				{
					mNextSplash = Random.Range(4f, 12f);

					if (oceanSplashes != null && oceanSplashes.Length != 0 && !GameMusic.muteAmbiance)
					{
						ocean.PlayOneShot(oceanSplashes[Random.Range(0, oceanSplashes.Length)], vol);
					}
				}
			}
		}
	}

	void OnApplicationQuit () { mShuttingDown = true; }

	/// <summary>
	/// Periodically update the ambience.
	/// </summary>

	[TNet.DoNotObfuscate]
	void PeriodicAmbience ()
	{
		// Waits until a world exists, loading has finished and the floating origin is active.
		if (WorldGenerator.instance == null ||
			UILoadingScreen.isVisible ||
			!FloatingOrigin.isActive) return;

		TerrainBiome biome = WorldGenerator.instance.dominantBiome;
		if (biome == null) return;

		List<GameAmbience> list = GameAmbience.list;

		for (int i = 0; i < list.size; ++i)
		{
			GameAmbience amb = list.buffer[i];
			// Only the instance that the dominant biome references becomes active; every other
			// instance fades its loops out in its own Update.
			amb.isActive = (biome.ambience == amb);
		}
	}

	/// <summary>
	/// Ensure that the ocean isn't playing after the 'server stopped' has appeared.
	/// </summary>

	void OnDisconnect ()
	{
		// The stop is deferred to the next LateUpdate instead of touching the source here.
		mForceOceanStop = true;
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Voice playback script that deletes itself once the clip has finished playing.
/// </summary>

[RequireComponent(typeof(AudioSource))]
public class GameVoice : MonoBehaviour
{
	/// <summary>
	/// -1 means "not yet read from PlayerPrefs". The first read of the getter replaces it with the
	/// stored value, or 1 if none is stored.
	/// </summary>
	static float mVoiceVolume = -1f;

	static public float volume
	{
		get
		{
			if (mVoiceVolume == -1f) mVoiceVolume = PlayerPrefs.GetFloat("Voice", 1f);
			return mVoiceVolume;
		}
		set
		{
			// Compares through the getter, so the stored value is loaded first and PlayerPrefs is
			// only written when the volume really changes.
			if (volume != value)
			{
				mVoiceVolume = value;
				PlayerPrefs.SetFloat("Voice", value);
			}
		}
	}

	/// <summary>
	/// Simple way to create a game voice entry and play it.
	/// </summary>

	static public bool Play (string clipName, object id = null)
	{
		// Muted voices count as played, so callers do not treat mute as a missing clip.
		if (volume == 0f) return true;

		AudioClip clip = ResourceLoader.LoadAudioClip("Voice/" + clipName);

		if (clip != null)
		{
			Play(clip, id);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Create a game voice entry and play it.
	/// </summary>

	static public void Play (AudioClip clip, object id = null)
	{
		if (id != null)
		{
			// Entries with the same non-null id (reference comparison) reuse one source, so the
			// new clip replaces the old one instead of overlapping it.
			for (int i = 0; i < mActive.size; ++i)
			{
				GameVoice v = mActive.buffer[i];

				if (v.mID == id)
				{
					v.PlayImpl(clip);
					return;
				}
			}
		}

		GameObject go = DynamicRoot.CreateEmpty("Voice: " + clip.name);

		AudioSource ad = go.AddComponent<AudioSource>();
		ad.playOnAwake = false;
		ad.clip = clip;
		ad.priority = 1;
		ad.spatialBlend = 0f; // STATIC.
		ad.dopplerLevel = 0f;
		ad.volume = volume;
		ad.Play();

		GameVoice gv = go.AddComponent<GameVoice>();
		// Ducks the background at full strength from the first frame, before Update runs.
		gv.mAlpha = 1f;
		gv.mID = id;
	}

	AudioSource mAudio;
	float mAlpha;
	object mID;
	static List<GameVoice> mActive = new List<GameVoice>();

	/// <summary>
	/// Cache the audio source.
	/// </summary>

	void Awake ()
	{
		mAudio = GetComponent<AudioSource>();
	}

	/// <summary>
	/// Start reducing the background volume while a voice is playing.
	/// </summary>

	void OnEnable ()
	{
		mActive.Add(this);

		// The handler is subscribed once, when the first voice becomes active, and removed when
		// the last one goes.
		if (mActive.size == 1)
		{
			GameAmbience.onAdjustVolume += AdjustVolume;
		}
	}

	/// <summary>
	/// No longer reducing the background volume.
	/// </summary>

	void OnDisable ()
	{
		mActive.Remove(this);

		if (mActive.size == 0)
		{
			GameAmbience.onAdjustVolume -= AdjustVolume;
		}
	}

	/// <summary>
	/// Clip audio can interrupt background audio.
	/// </summary>

	static public void AdjustVolume (ref float vol)
	{
		if (mActive.size != 0)
		{
			float f = 0f;

			for (int i = 0; i < mActive.size; ++i)
			{
				f = Mathf.Max(f, mActive.buffer[i].mAlpha);
			}

			// Only ever lowers vol. Alpha 1 caps the background at 0.25, and alpha 0.4 caps it at
			// 0.7.
			vol = Mathf.Clamp01(Mathf.Min(vol, 1f - f * 0.75f));
		}
	}

	/// <summary>
	/// Fade out the clip and destroy it.
	/// </summary>

	void Update ()
	{
		if (mAudio.isPlaying)
		{
			mAlpha = 1f;
			mAudio.volume = volume;
		}
		else
		{
			// After the clip ends, alpha falls over about one second, so the background volume
			// comes back gradually before the object is destroyed.
			mAlpha -= Time.deltaTime;

			if (mAlpha < 0f)
			{
				mAlpha = 0f;
				Destroy(gameObject);
			}
		}
	}

	/// <summary>
	/// Play a new clip on this existing voice entry.
	/// </summary>

	void PlayImpl (AudioClip clip)
	{
		if (mAudio.isPlaying) mAudio.Stop();
		mAudio.clip = clip;
		mAudio.volume = volume;
		mAudio.Play();
	}
}

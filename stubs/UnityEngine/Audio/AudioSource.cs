// Stand-in for the engine's AudioSource and AudioClip: play state, position and settings kept and advancing with game time; no sound is made.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
/// <summary>
/// A sound: its length, rate and channels (the samples are not kept: nothing plays them).
/// </summary>

public class AudioClip : Object
{
	/// <summary>
	/// Length in sample frames.
	/// </summary>

	public int samples { get; private set; }

	/// <summary>
	/// Sample frames per second.
	/// </summary>

	public int frequency { get; private set; }

	/// <summary>
	/// Number of channels.
	/// </summary>

	public int channels { get; private set; }

	/// <summary>
	/// Length in seconds.
	/// </summary>

	public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

	/// <summary>
	/// A clip of the given length, channels and rate.
	/// </summary>

	static public AudioClip Create (string name, int lengthSamples, int channels, int frequency, bool stream)
	{
		return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
	}

	/// <summary>
	/// Fill the clip with interleaved samples from a sample frame on: true when they fit (nothing keeps them, as nothing plays them).
	/// </summary>

	public bool SetData (float[] data, int offsetSamples)
	{
		return channels > 0 && offsetSamples >= 0 && offsetSamples + data.Length / channels <= samples;
	}

	/// <summary>
	/// A clip from a PCM WAV file's header, or null when the file is not one.
	/// </summary>

	static internal AudioClip FromWav (string path)
	{
		byte[] b = File.ReadAllBytes(path);
		if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
		int channels = 0, rate = 0, bits = 0;

		for (int i = 12; i + 8 <= b.Length;)
		{
			string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
			int size = System.BitConverter.ToInt32(b, i + 4);

			if (id == "fmt ")
			{
				channels = System.BitConverter.ToInt16(b, i + 10);
				rate = System.BitConverter.ToInt32(b, i + 12);
				bits = System.BitConverter.ToInt16(b, i + 22);
			}
			else if (id == "data" && channels > 0 && bits > 0)
			{
				return Create(Path.GetFileNameWithoutExtension(path), size / (channels * bits / 8), channels, rate, false);
			}
			i += 8 + size + (size & 1);
		}
		return null;
	}
}

/// <summary>
/// Plays clips in the world: the play state and position follow game time; nothing is heard.
/// </summary>

public class AudioSource : Behaviour
{
	[SerializeField] AudioClip mClip;
	bool mPlaying, mPaused, mOn;
	double mStart;
	float mPausedAt;
	List<KeyValuePair<double, double>> mShots = new List<KeyValuePair<double, double>>();

	/// <summary>
	/// Loudness, 0..1.
	/// </summary>

	public float volume = 1f;

	/// <summary>
	/// Playback speed.
	/// </summary>

	public float pitch = 1f;

	/// <summary>
	/// Whether the clip starts over when it ends.
	/// </summary>

	public bool loop;

	/// <summary>
	/// Whether it starts playing when enabled.
	/// </summary>

	public bool playOnAwake = true;

	/// <summary>
	/// Priority, 0 (highest) to 256.
	/// </summary>

	public int priority = 128;

	/// <summary>
	/// 0 = flat, 1 = fully in the world.
	/// </summary>

	public float spatialBlend;

	/// <summary>
	/// Distance the volume starts falling at.
	/// </summary>

	public float minDistance = 1f;

	/// <summary>
	/// Distance the volume stops falling at.
	/// </summary>

	public float maxDistance = 500f;

	/// <summary>
	/// How the volume falls with distance.
	/// </summary>

	public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

	/// <summary>
	/// Doppler strength.
	/// </summary>

	public float dopplerLevel = 1f;

	/// <summary>
	/// The clip played by Play.
	/// </summary>

	public AudioClip clip { get { return mClip; } set { if (mClip != value) { mClip = value; mPlaying = false; } } }

	float elapsed { get { return mPaused ? mPausedAt : (float)(Time.time - mStart) * pitch; } }

	/// <summary>
	/// Whether the clip or a one-shot is playing.
	/// </summary>

	public bool isPlaying
	{
		get
		{
			double now = Time.time;
			mShots.RemoveAll(s => s.Value <= now);
			bool main = mPlaying && !mPaused && mClip != null && (loop || elapsed < mClip.length);
			return isActiveAndEnabled && (main || mShots.Count != 0);
		}
	}

	/// <summary>
	/// Playback position in seconds.
	/// </summary>

	float time
	{
		get
		{
			if (!mPlaying || mClip == null || mClip.length <= 0f) return 0f;
			float t = elapsed;
			return loop ? t % mClip.length : Mathf.Min(t, mClip.length);
		}
		set
		{
			if (mPaused) mPausedAt = value;
			else mStart = Time.time - value / pitch;
		}
	}

	/// <summary>
	/// Playback position in sample frames.
	/// </summary>

	public int timeSamples
	{
		get { return mClip != null ? Mathf.Min((int)(time * mClip.frequency), mClip.samples) : 0; }
		set { if (mClip != null) time = (float)value / mClip.frequency; }
	}

	/// <summary>
	/// Start the clip from the beginning (or go on after Pause).
	/// </summary>

	public void Play ()
	{
		if (mPaused && mPlaying) { mPaused = false; time = mPausedAt; return; }
		mPlaying = true;
		mPaused = false;
		mStart = Time.time;
	}

	/// <summary>
	/// On becoming enabled and active, a source set to play on awake starts its clip.
	/// </summary>

	internal void Refresh ()
	{
		bool on = isActiveAndEnabled;
		if (on && !mOn && playOnAwake && mClip != null) Play();
		mOn = on;
	}

	/// <summary>
	/// Stop the clip.
	/// </summary>

	public void Stop () { mPlaying = false; mPaused = false; }

	/// <summary>
	/// Hold the clip where it is.
	/// </summary>

	public void Pause ()
	{
		if (!mPlaying || mPaused) return;
		mPausedAt = elapsed;
		mPaused = true;
	}

	/// <summary>
	/// Play a clip on top of the current one, once.
	/// </summary>

	public void PlayOneShot (AudioClip clip, float volumeScale = 1f)
	{
		double now = Time.time;
		mShots.Add(new KeyValuePair<double, double>(now, now + clip.length / pitch));
	}

	/// <summary>
	/// Set a distance curve (it would only shape the sound, which is not made).
	/// </summary>

	public void SetCustomCurve (AudioSourceCurveType type, AnimationCurve curve) { }

	/// <summary>
	/// Play a clip at a point: a temporary object with a source, removed when the clip ends.
	/// </summary>

	static public void PlayClipAtPoint (AudioClip clip, Vector3 position, float volume = 1f)
	{
		var go = new GameObject("One shot audio");
		go.transform.position = position;
		var src = go.AddComponent<AudioSource>();
		src.clip = clip;
		src.spatialBlend = 1f;
		src.volume = volume;
		src.Play();
		Destroy(go, clip.length);
	}
}

/// <summary>
/// How volume falls with distance.
/// </summary>

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

/// <summary>
/// Which distance curve.
/// </summary>

public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
}

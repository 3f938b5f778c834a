/*
 * Plays or stops the audio source and sets its volume and pitch from the inherited fade value,
 * scaled by the global volume for its type.
 */
using UnityEngine;

/// <summary>
/// Automatically adjustable script that adjusts the volume of the attached audio source.
/// </summary>

[RequireComponent(typeof(AudioSource))]
public class AutoAdjustableAudio : AutoAdjustable
{
	public enum Type
	{
		Sound,
		Ambient,
		Music,
	}

	[Tooltip("What type of audio this is (changes which volume it's affected by)")]
	public Type type = Type.Ambient;
	[Tooltip("Used to alter the pitch based on volume")]
	public AnimationCurve pitchCurve;

	AudioSource mAudioSource;
	float mFullVolume = 1f;
	float mRandomPitch = 1f;

	protected override float finalMultiplier
	{
		get
		{
			// Ambient and music follow their own global volumes, and any other type uses the sound
			// volume.
			if (type == Type.Ambient) return multiplier * GameAmbience.finalVolume;
			if (type == Type.Music) return multiplier * GameMusic.baseVolume;
			return multiplier * NGUITools.soundVolume;
		}
	}

	protected override void Awake ()
	{
		base.Awake();
		mAudioSource = GetComponent<AudioSource>();
		// The authored volume becomes full strength, and the source stays disabled until a
		// positive value starts it.
		mFullVolume = mAudioSource.volume;
		mAudioSource.enabled = false;
		// Each instance gets a fixed random pitch factor between 0.85 and 1.15.
		mRandomPitch = UnityEngine.Random.Range(0.85f, 1.15f);
	}

	protected override void OnChange ()
	{
		float target = mValue * mFullVolume;

		if (target > 0f)
		{
			mAudioSource.volume = target;
			// Pitch follows the fade state before global volume, so changing the volume setting
			// does not shift the pitch.
			mAudioSource.pitch = mRandomPitch * pitchCurve.Evaluate(mValue01);

			if (!mAudioSource.isPlaying)
			{
				mAudioSource.enabled = true;
				mAudioSource.Play();
			}
		}
		else if (target == 0f && mAudioSource.isPlaying)
		{
			mAudioSource.Stop();
			mAudioSource.enabled = false;
		}
	}
}

using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class ApplySoundVolume : MonoBehaviour
{
	public enum VolumeType
	{
		Sound,
		Ambient,
		Music,
	}

	public enum FadeIn
	{
		None,
		In,
		Out,
	}

	/// <summary>
	/// Type of volume that should apply to this sound.
	/// </summary>

	[Tooltip("Type of volume that should apply to this sound")]
	public VolumeType type;

	/// <summary>
	/// Currently active fade operation, if any.
	/// </summary>

	[Tooltip("Active fade operation, if any")]
	public FadeIn fade = FadeIn.None;

	/// <summary>
	/// How quickly the sound should fade in and out.
	/// </summary>

	[Range(1f, 20f)]
	[Tooltip("How quickly the sound will fade in and out")]
	public float fadeSpeed = 10f;

	/// <summary>
	/// Whether the game object will be destroyed via DynamicRoot when it finishes playing.
	/// </summary>

	[Tooltip("Whether the game object will be destroyed via DynamicRoot when it finishes playing")]
	public bool autoDestroy = false;

	AudioSource	mAudio;
	float		mBaseVolume;
	float		mAlpha;
	bool		mPlaying;

	void Awake()
	{
		mAudio = GetComponent<AudioSource>();
		// The volume set in the inspector becomes the base that alpha and category volume scale
		// every frame.
		mBaseVolume = mAudio.volume;
		mAudio.volume = 0f;
	}

	void OnEnable ()
	{
		// Each enable restarts a fade in from silence and allows the clip to be played again.
		mAlpha = 0f;
		mAudio.volume = 0f;
		mPlaying = false;
		fade = FadeIn.In;
	}

	void Update ()
	{
		// Update the alpha based on whether we should be fading in or out
		
		if (fade == FadeIn.In)
		{
			mAlpha += Time.deltaTime * fadeSpeed;
			if (mAlpha > 1f) mAlpha = 1f;
		}
		else if (fade == FadeIn.Out)
		{
			mAlpha -= Time.deltaTime * fadeSpeed;
			if (mAlpha < 0f) mAlpha = 0f;
		}
		else
		{
			// With no fade, alpha snaps to full volume.
			mAlpha = 1f;
		}

		// Calculate the final volume
		float finalVolume = mAlpha * mBaseVolume;

		if (type == VolumeType.Sound)
		{
			finalVolume *= GameAudio.finalVolume;
		}
		else if (type == VolumeType.Ambient)
		{
			finalVolume *= GameAmbience.finalVolume;
		}
		else if (type == VolumeType.Music)
		{
			finalVolume *= GameMusic.finalVolume;
		}

		if (mAlpha > 0f)
		{
			mAudio.volume = finalVolume;

			// Below 0.01 the source is not started; an inaudible auto-destroy sound that is fully
			// faded in and not playing is destroyed instead.
			if (finalVolume > 0.01f)
			{
				if (!mAudio.enabled) mAudio.enabled = true;

				if (!mAudio.isPlaying)
				{
					// A source that stopped after this component started it counts as finished,
					// and is destroyed when autoDestroy is set.
					if (!mPlaying)
					{
						mPlaying = true;
						mAudio.Play();
					}
					else if (autoDestroy) DynamicRoot.Destroy(gameObject);
				}
			}
			else if (autoDestroy && mAlpha == 1f && !mAudio.isPlaying) DynamicRoot.Destroy(gameObject);
		}
		else
		{
			// At zero alpha the source is disabled, which also happens immediately on the first
			// frame after a fade out completes.
			mAudio.enabled = false;
			if (autoDestroy) DynamicRoot.Destroy(gameObject);
		}
	}

	/// <summary>
	/// Fade out and destroy the object.
	/// </summary>

	public void DestroySelf()
	{
		fade = FadeIn.Out;
		autoDestroy = true;
	}
}

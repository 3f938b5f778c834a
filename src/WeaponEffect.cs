using UnityEngine;

/// <summary>
/// Script that acts like an animation, looking at outputs like a particle system, animation, or camera sequence.
/// Works great for charge-up effects and similar.
/// </summary>

public class WeaponEffect : MonoBehaviour
{
	/// <summary>
	/// Weapon turret who's state triggers the effect.
	/// </summary>

	public VehicleWeaponTurret turret;

	[Header("When to Activate")]
	public bool whenInactive = false;
	public bool whenReady = false;
	public bool whenCharging = true;
	public bool whenFiring = true;
	public bool whenRecharging = true;

	[Header("Tween")]
	/// <summary>
	/// Tween to be affected by the weapon state.
	/// </summary>

	public UITweener tween;

	[Header("Audio")]
	/// <summary>
	/// Audio source to activate when the effect is active.
	/// </summary>

	public AudioSource audio;

	[Header("Particle System")]
	/// <summary>
	/// Particle emitter to activate when active.
	/// </summary>

	public ParticleSystem system;

	[Header("Light")]
	/// <summary>
	/// Light source to activate when active.
	/// </summary>

	public Light light;

	[Header("Smoothing Speed")]
	/// <summary>
	/// How fast the effect should fade-in.
	/// </summary>

	public float fadeIn = 2f;

	/// <summary>
	/// How fast the effect should fade-out.
	/// </summary>

	public float fadeOut = 2f;

	/// <summary>
	/// Min/Max range for audio pitch.
	/// </summary>

	[MinMaxRange(0.6f, 1.2f)]
	public Vector2 pitchRange = new Vector3(0.8f, 1f);

	/// <summary>
	/// Type of the audio.
	/// </summary>

	public AutoAdjustableAudio.Type audioType = AutoAdjustableAudio.Type.Ambient;

	[System.NonSerialized] float mBaseVolume = 1f;
	[System.NonSerialized] float mAlpha = 0f;
	[System.NonSerialized] float mTime = 0f;
	[System.NonSerialized] Color mBaseEmitterColor;
	[System.NonSerialized] float mBaseIntensity;
	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// There are two different update modes: if the object is unparented and remains active (for example the shield),
	/// it needs to be smooth. If it's parented, it can work based on delta between updates.
	/// </summary>

	void Update()
	{
		// Setup runs in the first Update rather than Awake so a turret assigned in the meantime is
		// still used.
		if (!mStarted)
		{
			mStarted = true;

			if (turret == null) turret = GetComponentInParent<VehicleWeaponTurret>();
			if (tween != null) tween.enabled = false;

			if (audio != null)
			{
				mBaseVolume = audio.volume;
				audio.volume = 0f;
			}

			if (system != null)
			{
				mBaseEmitterColor = GameTools.GetStartColor(system);
			}

			if (light != null)
			{
				mBaseIntensity = light.intensity;
			}

			// Immediate update
			UpdateState(1000f);
		}
		else
		{
			UpdateState(Time.deltaTime);
		}
	}

	/// <summary>
	/// Update weapon's current state.
	/// </summary>

	void UpdateState (float delta)
	{
		bool state = false;

		// Determine the target alpha based on the turret's state
		if (turret != null && turret.isActivePoweredAndFunctional)
		{
			switch (turret.firingStage)
			{
				case VehicleWeaponTurret.Stage.Ready: state = whenReady; break;
				case VehicleWeaponTurret.Stage.Charging: state = whenCharging; break;
				case VehicleWeaponTurret.Stage.Firing:
				{
					state = whenFiring;

					if (state)
					{
						var w = turret.currentWeapon;
						// While firing, a weapon without a valid hit keeps the effect only if
						// whenCharging is set.
						state = (w != null && w.isHitValid) || whenCharging;
					}
					break;
				}
				case VehicleWeaponTurret.Stage.Recharging: state = whenRecharging; break;
			}
		}
		else
		{
			state = whenInactive;
		}

		float prev = mAlpha;
		bool end = false;

		if (delta == 1000f)
		{
			mAlpha = state ? 1f : 0f;
			end = !state;
		}
		else
		{
			// Exponential approach toward the target; a larger fadeIn or fadeOut converges faster.
			mAlpha = Mathf.Lerp(mAlpha, state ? 1f : 0f, delta * (state ? fadeIn : fadeOut));

			if (!state && mAlpha < 0.001f)
			{
				mAlpha = 0f;
				end = true;
			}
			else if (state && mAlpha > 0.999f) mAlpha = 1f;
		}

		if (tween != null && tween.duration > 0f && mAlpha != 0f)
		{
			mTime += delta * mAlpha / tween.duration;
			// Tween time wraps into the 0 to 1 range so the sampled tween loops.
			if (mTime > 1f) mTime = mTime - Mathf.Floor(mTime);
			tween.Sample(mTime, end);
		}

		if (audio != null)
		{
			float mult;

			if (audioType == AutoAdjustableAudio.Type.Ambient) mult = GameAmbience.finalVolume;
			else if (audioType == AutoAdjustableAudio.Type.Music) mult = GameMusic.baseVolume;
			else mult = NGUITools.soundVolume;

			// A square root makes volume fade more slowly than alpha at low values; e.g. alpha
			// 0.25 gives half volume.
			mult *= mBaseVolume * Mathf.Sqrt(mAlpha);

			audio.pitch = Mathf.Lerp(pitchRange.x, pitchRange.y, mAlpha);
			audio.volume = mult;

			// Audio is never stopped here; fading out only brings volume to zero.
			if (state && mult > 0.001f && !audio.isPlaying)
			{
				audio.Play();
			}
		}

		// Particle and light are updated only when alpha changes, avoiding per-frame color writes.
		if (mAlpha != prev || delta == 1000f)
		{
			if (system != null)
			{
				var current = mBaseEmitterColor;
				current.a *= mAlpha;
				GameTools.SetStartColor(system, current);

				if (mAlpha == 0f)
				{
					if (system.isPlaying)
					{
						system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
					}
				}
				else if (!system.isPlaying)
				{
					system.Play(true);
				}
			}

			if (light != null)
			{
				float intensity = mBaseIntensity * mAlpha;
				light.intensity = intensity;
				light.enabled = (intensity > 0.01f);
			}
		}
	}
}

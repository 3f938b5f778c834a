/*
 * Draws a laser weapon's beam from its firing point to the hit point the base weapon computes,
 * with particles, lights, a fading sound and scorch marks. When the base UpdateForwardHit
 * succeeds, UpdateBeam stretches the beam and orients the hit effect, and a scorch mark deepens
 * while firing. MakeActive switches every visual part together, and Update fades the sound on
 * isFiring.
 */
using UnityEngine;

/// <summary>
/// Laser weapon firing script.
/// </summary>

public class LaserWeapon : PeriodicDamageWeapon
{
	[Header("Laser Beam")]
	[Tooltip("Mesh renderer for the beam itself. Its length should be 1 unit long.")]
	public MeshRenderer beamRenderer;

	[Tooltip("Other renderers that should be enabled/disabled alongside the beam renderer")]
	public GameObject[] otherRenderers;

	[Tooltip("List of particles on the beam renderer. The emission rate will be adjusted based on the length of the beam.")]
	public ParticleSystem[] beamParticles;

	[Tooltip("Point lights for the beam")]
	public LightCurve[] beamLights;

	[Tooltip("Scorch mark used by the weapon, if any")]
	public string scorchMarkPrefab;

	[Tooltip("UVs will be scrolled horizontally using this multiplier.")]
	public float uvScrollSpeed = 10f;

	[Tooltip("Scorch mark fade in multiplier")]
	public float scorchMarkFade = 1f;

	[Header("Hit Effect")]
	[Tooltip("Transform to place at the beam's hit point.")]
	public Transform hitParticleRoot;

	[Range(0f, 1f)]
	[Tooltip("By default, Particle Root is positioned to face back along the beam. Set this to '1' to face along the hit normal instead.")]
	public float faceAlongNormal = 0f;

	[Tooltip("Particles used by the hit effect. They will be enabled on hit.")]
	public ParticleSystem[] hitParticles;

	[Tooltip("Point lights for the hit effect")]
	public LightCurve[] hitLights;

	[System.NonSerialized] protected AutoAdjustableEmitter[] mAuto;
	[System.NonSerialized] protected float mVolume;

	[System.NonSerialized] protected Transform mBeamTrans;
	/// <summary>
	/// Time of the last activation; UV scrolling is measured from here, so each shot starts at
	/// offset zero.
	/// </summary>
	[System.NonSerialized] protected float mStartTime;

	[System.NonSerialized] protected int mFieldName = -1;
	[System.NonSerialized] protected Vector4 mST;
	[System.NonSerialized] protected float[] mEmissionRate;

	protected void OnEnable ()
	{
		if (beamParticles != null)
		{
			// The arrays are sized from beamParticles and built whenever it is set, so
			// MakeActive can index them alongside it.
			int size = beamParticles.Length;

			mEmissionRate = new float[size];
			mAuto = new AutoAdjustableEmitter[size];

			for (int i = 0; i < size; ++i)
			{
				mEmissionRate[i] = GameTools.GetEmissionRate(beamParticles[i]);
				mAuto[i] = beamParticles[i].GetComponent<AutoAdjustableEmitter>();
			}
		}

		MakeActive(false);
	}

	/// <summary>
	/// Fade the beam's sound in and out while firing.
	/// </summary>

	protected virtual void Update ()
	{
		if (audio == null) return;
		// Fades at 10 units per second, so a full fade-in or fade-out lasts 0.1 seconds, about 6
		// frames at 60 fps.
		float delta = Time.deltaTime * 10f;
		float goal = Mathf.MoveTowards(mVolume, isFiring ? 1f : 0f, delta);

		if (goal > 0.001f)
		{
			// The sound follows the point GameAudio.GetClosestPosition picks from the beam's start
			// and hit points, and stays where it was once silent.
			audio.transform.position = GameAudio.GetClosestPosition(mPoint0, hitPoint);
		}

		if (mVolume != goal)
		{
			mVolume = goal;
			float vol = mBaseVolume * mVolume * NGUITools.soundVolume;
			audio.volume = vol;

			// Starting playback picks a pitch within 10% of the base pitch, so repeated shots vary
			// slightly; at or below the threshold the source is disabled rather than stopped.
			if (vol > 0.001f)
			{
				audio.enabled = true;

				if (!audio.isPlaying)
				{
					audio.pitch = mBasePitch * Random.Range(0.9f, 1.1f);
					audio.Play();
				}
			}
			else audio.enabled = false;
		}
	}

	public override bool UpdateForwardHit (Vector3 target, float maxRange)
	{
		if (base.UpdateForwardHit(target, maxRange))
		{
			// Only a successful hit update moves the beam, and a scorch layer is added on each
			// such call while the weapon fires.
			UpdateBeam(mAimDir);
			if (isFiring) OnAddScorchMark();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Turn the beam's renderers, particles and lights on or off.
	/// </summary>

	protected override void MakeActive (bool active)
	{
		base.MakeActive(active);

		// Restarting the clock on activation resets the UV offset that UpdateBeam computes.
		if (active) mStartTime = Time.time;

		if (beamRenderer != null) beamRenderer.enabled = active;

		if (otherRenderers != null)
		{
			foreach (var go in otherRenderers) go.SetActive(active);
		}

		if (beamParticles != null)
		{
			for (int i = 0, imax = beamParticles.Length; i < imax; ++i)
			{
				var p = beamParticles[i];
				var auto = mAuto[i];
				if (auto)
				{
					auto.multiplier = active ? 1 : 0;
				}
				else
				{
					GameTools.SetEmission(p, active);
				}
			}
		}

		if (hitParticles != null)
		{
			for (int i = 0, imax = hitParticles.Length; i < imax; ++i)
			{
				var p = hitParticles[i];
				GameTools.SetEmission(p, active);
			}
		}

		if (beamLights != null)
		{
			for (int i = 0, imax = beamLights.Length; i < imax; ++i)
			{
				var lc = beamLights[i];
				lc.isActive = active;
			}
		}

		if (hitLights != null)
		{
			for (int i = 0, imax = hitLights.Length; i < imax; ++i)
			{
				var lc = hitLights[i];
				lc.isActive = active;
			}
		}
	}

	/// <summary>
	/// Add another layer of scorch after every direct line of sight hit.
	/// </summary>

	protected virtual void OnAddScorchMark ()
	{
		var scorchmark = AddScorchMark();
		// Each call adds deltaTime times scorchMarkFade to the target alpha, so the mark darkens
		// with time on target: 50 calls of 0.02 s at a fade of 1 add 1.0.
		if (scorchmark != null) scorchmark.targetAlpha += Time.deltaTime * scorchMarkFade;
	}

	/// <summary>
	/// Directly add a scorch mark where the laser beam has hit.
	/// </summary>

	protected ScorchMark AddScorchMark ()
	{
		if (!string.IsNullOrEmpty(scorchMarkPrefab))
		{
			var rb = mHitRB;

			// Marks are placed only on hits with no rigidbody or a kinematic one; hits on dynamic
			// bodies, or an empty prefab name, return null.
			if (rb == null || rb.isKinematic)
			{
				return ScorchMark.Create(scorchMarkPrefab, hitPoint, hitNormal, 0.2f);
			}
		}
		return null;
	}

	/// <summary>
	/// Adjust the beam's length to be a different value.
	/// </summary>

	protected void UpdateBeam (Vector3 dir)
	{
		if (hitParticleRoot != null)
		{
			// The hit effect sits at the hit point facing back along the beam flattened to the
			// horizontal; faceAlongNormal blends that toward the hit normal, fully at 1.
			hitParticleRoot.position = hitPoint;
			var o = -dir;
			o.y = 0f;
			o.Normalize();
			if (faceAlongNormal != 0f) o = Vector3.Lerp(o, hitNormal, faceAlongNormal);
			hitParticleRoot.forward = o;
		}

		float dist = (hitPoint - mPoint0).magnitude;

		if (beamRenderer != null)
		{
			if (mBeamTrans == null)
			{
				mBeamTrans = beamRenderer.transform;
				var sh = beamRenderer.sharedMaterial;
				mFieldName = Shader.PropertyToID("_MainTex_ST");
				mST = sh.GetVector(mFieldName);
				beamRenderer.AddOnRender(ScrollUV, true);
			}

			mST.x = dist;
			mST.z = (Time.time - mStartTime) * uvScrollSpeed;

			var scale = mBeamTrans.localScale;
			// The mesh is one unit long, so its local z scale is the length divided by the
			// parent's world z scale: 12 units under a parent scaled 3 gives 4.
			scale.z = dist / mBeamTrans.parent.lossyScale.z;
			mBeamTrans.localScale = scale;
		}

		if (beamParticles != null)
		{
			for (int i = 0, imax = beamParticles.Length; i < imax; ++i)
			{
				var p = beamParticles[i];
				GameTools.SetEmissionRate(p, dist * mEmissionRate[i]);
			}
		}
	}

	protected void ScrollUV (MaterialPropertyBlock block) { block.SetVector(mFieldName, mST); }

	/// <summary>
	/// Extra damage drawn from the feedback stored by a functional shield turret.
	/// </summary>

	protected override float GetExtraAppliedDamage ()
	{
		var ss = vehicle.GetPart<VehicleShieldTurret>(false);
		if (ss == null || !ss.isFunctional) return 0;
		double fbStored = ss.feedback;
		// All stored feedback is consumed at once and returned as extra damage; a missing or
		// non-functional turret adds 0.
		if (fbStored != 0d) ss.UseFeedback(fbStored);
		return (float)fbStored;
	}
}

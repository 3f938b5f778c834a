/*
 * Places its own transform at a start point facing an end point, stretches a unit-length beam mesh
 * to the gap between them, scrolls its texture and scales beam particle emission by that length.
 * OnEnable caches the per-particle base emission rates and emitter components, then switches
 * everything off. MakeActive toggles renderers, particles and lights as a group, and UpdateBeam is
 * called with new endpoints whenever the beam moves.
 */
using UnityEngine;

/// <summary>
/// Laser beam effect stretched between two points, with optional hit particles and lights.
/// </summary>

public class LaserBeam : MonoBehaviour
{
	[Tooltip("Mesh renderer for the beam itself. Its length should be 1 unit long.")]
	public MeshRenderer beamRenderer;

	[Tooltip("UVs will be scrolled horizontally using this multiplier.")]
	public float uvScrollSpeed = 10f;

	[Tooltip("Beam particles associated with the effect")]
	public ParticleSystem[] beamParticles;

	[Tooltip("Particles used by the hit effect. They will be enabled on hit.")]
	public ParticleSystem[] hitParticles;

	[Tooltip("Other renderers that should be enabled/disabled alongside the beam renderer")]
	public GameObject[] otherRenderers;

	[Tooltip("Lights active while the segment is active")]
	public LightCurve[] lights;

	[Header("Hit Effect")]
	[Tooltip("Transform to place at the beam's hit point.")]
	public Transform hitPoint;

	public bool isActive = true;

	[System.NonSerialized] protected Transform mTrans;
	[System.NonSerialized] protected float[] mEmissionRate;
	[System.NonSerialized] protected AutoAdjustableEmitter[] mAuto;

	[System.NonSerialized] protected int mFieldName = -1;
	[System.NonSerialized] protected Vector4 mST;
	[System.NonSerialized] protected float mStartTime;
	/// <summary>
	/// Tri-state: -1 means no state has been applied yet, otherwise 1 for on and 0 for off, so
	/// MakeActive can skip repeated calls without skipping the first.
	/// </summary>
	[System.NonSerialized] protected int mActive = -1;

	protected void OnEnable ()
	{
		mTrans = transform;

		// The emission arrays are sized from beamParticles and only filled when beamParticles is
		// set, so MakeActive and UpdateBeam index beamParticles against them.
		if (beamParticles != null)
		{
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

	[System.NonSerialized] protected Transform mBeamTrans;

	/// <summary>
	/// Turn the beam on or off.
	/// </summary>

	public void MakeActive (bool active)
	{
		if (mActive != -1 && mActive == (active ? 1 : 0)) return;
		mActive = (active ? 1 : 0);
		isActive = active;

		if (beamRenderer != null) beamRenderer.enabled = active;

		if (beamParticles != null)
		{
			for (int i = 0, imax = beamParticles.Length; i < imax; ++i)
			{
				var p = beamParticles[i];
				var auto = mAuto[i];
				// Particle systems with an AutoAdjustableEmitter are toggled through its
				// multiplier instead of their emission module.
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

		if (otherRenderers != null)
		{
			foreach (var go in otherRenderers) go.SetActive(active);
		}

		if (lights != null)
		{
			for (int i = 0, imax = lights.Length; i < imax; ++i)
			{
				var lc = lights[i];
				lc.isActive = active;
			}
		}
	}

	/// <summary>
	/// Adjust the beam's length to be a different value.
	/// </summary>

	public void UpdateBeam (Vector3 v0, Vector3 v1, Vector3 hitNormal, float faceAlongNormal = 1f)
	{
		var diff = v1 - v0;
		float dist = diff.magnitude;
		if (dist != 0f) diff /= dist;

		mTrans.position = v0;
		mTrans.rotation = Quaternion.LookRotation(diff);

		if (hitPoint != null)
		{
			hitPoint.position = v1;
			var dir = -diff;
			// Flattening to the horizontal plane keeps the hit effect upright; a faceAlongNormal
			// of 1 swaps this for the hit normal, and 0.5 blends halfway.
			dir.y = 0f;
			dir.Normalize();
			if (faceAlongNormal != 0f) dir = Vector3.Lerp(dir, hitNormal, faceAlongNormal);
			hitPoint.forward = dir;
		}

		if (beamRenderer != null)
		{
			// Set up once, on the first update: the material's own tiling and offset are copied,
			// and ScrollUV is registered to push mST when the renderer draws.
			if (mBeamTrans == null)
			{
				mBeamTrans = beamRenderer.transform;
				var sh = beamRenderer.sharedMaterial;
				mFieldName = Shader.PropertyToID("_MainTex_ST");
				mST = sh.GetVector(mFieldName);
				beamRenderer.AddOnRender(ScrollUV, true);
			}

			// Horizontal tiling equals the length, so the texture repeats with the beam's length,
			// and the offset in z scrolls it by uvScrollSpeed per second.
			mST.x = dist;
			mST.z = (Time.time - mStartTime) * uvScrollSpeed;

			var scale = mBeamTrans.localScale;
			// Dividing by the parent's world z scale makes the unit mesh exactly dist long in
			// world space: dist 8 under a parent scaled 2 gives a local z of 4.
			scale.z = dist / mBeamTrans.parent.lossyScale.z;
			mBeamTrans.localScale = scale;
		}

		if (beamParticles != null)
		{
			for (int i = 0, imax = beamParticles.Length; i < imax; ++i)
			{
				var p = beamParticles[i];
				// The rate captured in OnEnable acts as a per-unit rate: a base of 5 on an 8-unit
				// beam emits 40.
				GameTools.SetEmissionRate(p, dist * mEmissionRate[i]);
			}
		}
	}

	protected void ScrollUV (MaterialPropertyBlock block) { block.SetVector(mFieldName, mST); }
}

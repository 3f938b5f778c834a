/*
 * Animates a turbine's visuals from its parent AirVehicle: it spins a transform, crossfades a
 * solid mesh into a blurred quad, and drives downwash dust particles. The first Update finds the
 * vehicle, caches each particle system's main module, start speed and colour, and hooks
 * OnRenderQuad. It disables the component if there is no AirVehicle. Each frame, mSpeed (turbine
 * speed clamped to 0–1 and gated by forward velocity) drives the mesh/quad choice, the quad's
 * alpha and the particles' alpha and speed. In full mode, a downward sphere cast and a height
 * plane place the particle root, and biome and weather tint the dust.
 */
using UnityEngine;

public class VehicleTurbineRenderer : MonoBehaviour
{
	[Header("Renderer")]
	public Transform spin;
	public float rps = -2f;
	public Renderer meshRenderer;
	public Renderer quadRenderer;

	[Header("Particles")]
	[MinMaxRange(-1f, 1f), Tooltip("Relative movement speed during which the particles should be active")]
	public Vector2 speedRange = new Vector2(-1f, 1f);
	public ParticleSystem[] particles;
	public Transform particleRoot;
	public float rayRadius = 1f;
	public float rayLength = 10f;
	public float rayPadding = 0.25f;
	public float minHeight = 0f;
	[Tooltip("Simplified mode means the effect won't be moved. It will only be turned on/off.")]
	public bool simplified = false;

	LODObject mMeshLOD;
	LODObject mQuadLOD;
	AirVehicle mVehicle;
	float mRot;

	Color[] mColor;
	float[] mStartSpeed;
	float mSpeed;
	ParticleSystem.MainModule[] mMain;
	Color mRotorColor;
	bool mStarted;

	/// <summary>
	/// Shared by all instances and looked up once; -1 means it has not been looked up yet.
	/// </summary>
	[System.NonSerialized]
	static int mColorID = -1;

	[System.NonSerialized]
	static int mMask = 0;

	/// <summary>
	/// Vehicle's custom renderer callback function that updates the necessary properties on the material block.
	/// </summary>

	void OnRenderQuad (MaterialPropertyBlock block)
	{
		Color c = mRotorColor;
		// The quad fades in between speeds 0.25 and 0.75; at a speed of 0.5 the alpha is halved.
		c.a *= Mathf.Lerp(0f, 1f, (mSpeed - 0.25f) * 2f);
		if (mColorID == -1) mColorID = Shader.PropertyToID("_Color");
		block.SetColor(mColorID, c);
	}

	static void Set (Renderer ren, LODObject lod, bool state)
	{
		// When an LODObject is present, visibility goes through it; otherwise the renderer is
		// toggled directly. Nothing changes when the state already matches, which avoids redundant
		// Refresh calls.
		if (lod != null)
		{
			if (lod.visible != state)
			{
				lod.visible = state;
				lod.Refresh(false);
			}
		}
		else if (ren.enabled != state)
		{
			ren.enabled = state;
		}
	}

	/// <summary>
	/// Set to 0 or 1 by the velocity range test. The default range (-1, 1) differs from (0, 1), so
	/// the test runs by default.
	/// </summary>
	float mSpeedAlpha = 0f;

	void Update ()
	{
		// Runs only on the first Update, and only when no particles were assigned.
		if (!mStarted && !simplified && (particles == null || particles.Length == 0))
		{
			// If we don't have the particle systems, try to find them now
			if (particleRoot != null)
				particles = particleRoot.GetComponentsInChildren<ParticleSystem>(true);
		}

		int pCount = (particles != null) ? particles.Length : 0;

		if (!mStarted)
		{
			mStarted = true;

			mVehicle = GetComponentInParent<AirVehicle>();

			if (mVehicle == null)
			{
				enabled = false;
				return;
			}

			if (pCount != 0 && mMain == null)
			{
				mMain = new ParticleSystem.MainModule[pCount];
				mStartSpeed = new float[pCount];
				mColor = new Color[pCount];

				// Defaults the root to the first particle's transform, so the ground placement
				// below has something to move.
				if (!simplified && particleRoot == null) particleRoot = particles[0].transform;

				for (int i = 0; i < pCount; ++i)
				{
					mMain[i] = particles[i].main;
					// Reads the constant start speed and colour as baselines and stops each
					// system, so particles start only once the conditions below allow.
					mStartSpeed[i] = mMain[i].startSpeed.constant;
					mColor[i] = mMain[i].startColor.color;
					particles[i].Stop(true);
				}
			}

			if (meshRenderer != null)
			{
				mMeshLOD = meshRenderer.GetComponent<LODObject>();
				Set(meshRenderer, mMeshLOD, true);
			}

			if (quadRenderer != null)
			{
				mQuadLOD = quadRenderer.GetComponent<LODObject>();
				Set(quadRenderer, mQuadLOD, false);
				quadRenderer.AddOnRender(OnRenderQuad);
				// The quad material's colour is the base tint; OnRenderQuad changes only its alpha
				// through the property block.
				mRotorColor = quadRenderer.sharedMaterial.color;
			}
		}

		float delta = Time.deltaTime;
		float speed = mVehicle.turbineSpeed;
		mSpeed = Mathf.Clamp01(speed);

		// Determine if the vehicle is within allowed speed range
		if (speedRange.x != 0f || speedRange.y != 1f)
		{
			float rv = mVehicle.relativeForwardVelocity;

			if (rv < speedRange.x || rv > speedRange.y)
			{
				mSpeedAlpha = 0f;
			}
			else mSpeedAlpha = 1f;

			mSpeed *= mSpeedAlpha;
		}

		if (spin != null && speed > 0f)
		{
			// The angle changes by 1000 × rps × speed degrees per second; with rps -2 and speed 1
			// that is -2000 degrees per second.
			mRot += delta * 1000f * rps * speed;
			spin.localRotation = Quaternion.Euler(0f, mRot, 0f);
		}

		if (meshRenderer != null && quadRenderer != null)
		{
			bool hides = Game.scenicMode && mVehicle.containsMe;
			// Between speeds 0.25 and 0.75 both renderers are visible while the quad fades in. In
			// scenic mode with the player aboard, both are hidden.
			Set(meshRenderer, mMeshLOD, !hides && mSpeed < 0.75f);
			Set(quadRenderer, mQuadLOD, !hides && mSpeed > 0.25f);
		}

		if (simplified)
		{
			// Simplified mode just turns the particles on or off, without moving them
			if (mSpeed > 0.25f)
			{
				float dist = mVehicle.GetDistanceTo(FloatingOrigin.localPosition);

				// Beyond 150 units all particles are stopped and cleared. Between 75 and 150 the
				// alpha fades linearly, so at 112.5 it is halved.
				if (dist > 150f)
				{
					for (int i = 0; i < pCount; ++i)
					{
						var p = particles[i];
						p.Stop(true);
						if (p.isPlaying) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					}
					return;
				}

				for (int i = 0; i < pCount; ++i)
				{
					Color c = mColor[i];
					var p = particles[i];
					var m = mMain[i];
					// For example, a speed of 0.625 gives an alpha of 0.5 and a start speed of
					// 0.75 times the cached value.
					float alpha = Mathf.Clamp01((mSpeed - 0.25f) / 0.75f);

					c.a *= alpha * (1f - Mathf.Clamp01((dist - 75f) / 75f));

					if (c.a > 0.001f)
					{
						m.startColor = c;
						m.startSpeed = mStartSpeed[i] * (0.5f + 0.5f * alpha);
						if (!p.isPlaying) p.Play(true);
					}
					else if (p.isPlaying)
					{
						p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					}
				}
			}
			else if (pCount != 0)
			{
				for (int i = 0; i < pCount; ++i)
				{
					var p = particles[i];
					if (p.isPlaying) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				}
			}
		}
		else if (pCount != 0)
		{
			if (mMask == 0) mMask = LayerMask.GetMask("Terrain", "Structural", "Platform");

			if (mSpeed > 0.25f)
			{
				float dist = mVehicle.GetDistanceTo(FloatingOrigin.localPosition);

				if (dist > 150f)
				{
					for (int i = 0; i < pCount; ++i)
					{
						var p = particles[i];
						p.Stop(true);
						if (p.isPlaying) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					}
					return;
				}

				RaycastHit hit;
				float ipt = 0f;
				float radius = rayPadding + rayRadius;
				Vector3 up = mVehicle.trans.up;
				Vector3 localPosition = mVehicle.trans.position;
				// The cast starts one padded radius above the vehicle and reaches rayLength plus
				// that radius, so it begins clear of the ground directly below.
				Vector3 start = localPosition + up * radius;
				Ray ray = new Ray(start, -up);
				float length = rayLength;
				Vector3 hitPos = localPosition;
				bool hitAnything = false;
				bool hitTerrain = false;

				// See if it hits the terrain or any non-trigger collider
				if (Physics.SphereCast(ray, rayRadius, out hit, rayLength + radius, mMask, QueryTriggerInteraction.Ignore))
				{
					hitTerrain = (hit.collider != null && hit.collider.CompareTag("Terrain"));
					length = hit.distance - rayPadding;
					Vector3 hitNormal = hit.normal;
					hitPos = hit.point + hitNormal * rayRadius;
					particleRoot.position = hitPos;
					particleRoot.up = hitNormal;
					// Closer ground means stronger dust: a hit length of 5 with a rayLength of 10
					// gives 1 - 0.25 = 0.75.
					ipt = Mathf.Clamp01(length / rayLength);
					ipt *= ipt;
					ipt = 1f - ipt;
					hitAnything = true;
				}

				// Test to see if the vehicle would also touch the local horizontal plane at specified altitude
				up = Vector3.up;
				// This plane is y = minHeight. It replaces the cast result only when it is nearer,
				// and the larger intensity of the two is kept.
				Plane plane = new Plane(up, -minHeight);
				float enter = 0f;

				if (plane.Raycast(ray, out enter) && enter < length)
				{
					hitPos = ray.GetPoint(enter) + up * rayRadius;
					particleRoot.position = hitPos;
					particleRoot.up = up;
					float a = Mathf.Clamp01(enter / rayLength);
					a *= a;
					a = 1f - a;
					ipt = a > ipt ? a : ipt;
					hitAnything = true;
				}

				// Determine the dust's color
				Color dustCol = new Color(0f, 0f, 0f, 0f);

				// Biomes are sampled only within 100 units of the floating origin (a squared
				// distance of 10000); farther away, the dust stays transparent black.
				if ((hitPos - FloatingOrigin.localPosition).sqrMagnitude < 10000f)
				{
					var sampler = mVehicle.biomeSampler;

					if (sampler.Sample() != null)
					{
						for (int b = 0; b < sampler.biomes.Count; ++b)
						{
							var c = sampler.biomes[b];
							dustCol += c.biome.SampleDustColor(hitPos.y) * c.contribution;
						}

						// Asphalt caps dust alpha at 0.05.
						if (dustCol.a > 0.05f && AsphaltModifier.Affects(FloatingOrigin.positionOffset + hitPos)) dustCol.a = 0.05f;

						// Weather blends in order: rain, then snow, then sand. Once snow or sand
						// exceeds 0.01, it gets at least half weight.
						if (Weather.rainPercent > 0.01f)
						{
							float wp = Weather.rainPercent;
							dustCol = Color.Lerp(dustCol, new Color(0.95f, 0.95f, 1f, 0.5f), wp);
						}

						if (Weather.snowPercent > 0.01f)
						{
							float wp = 0.5f + 0.5f * Weather.snowPercent;
							dustCol = Color.Lerp(dustCol, Color.white, wp);
						}

						if (Weather.sandPercent > 0.01f)
						{
							float wp = 0.5f + 0.5f * Weather.sandPercent;
							dustCol = Color.Lerp(dustCol, new Color(1f, 0.9f, 0.75f), wp);
						}
					}
					else
					{
						// Used when Sample returns null.
						dustCol = new Color(1f, 0.86f, 0.75f, 0.15f);
					}
				}

				for (int i = 0; i < pCount; ++i)
				{
					Color c = mColor[i];
					var p = particles[i];
					var m = mMain[i];

					// Terrain hits take the dust colour but keep the particle's authored alpha.
					if (hitAnything && hitTerrain)
					{
						float alpha = c.a;
						c = dustCol;
						c.a = alpha;
					}
					else
					{
						// Vehicle is hittig something that's not the terrain -- dampen the alpha
						c.a *= 0.25f;
					}

					if (Game.scenicMode && mVehicle.containsMe) ipt = 0f;

					// Speed and distance affect the opacity
					float s = Mathf.Clamp01((mSpeed - 0.25f) / 0.75f);
					float h = 1f - Mathf.Clamp01((dist - 75f) / 75f);

					// For example, s = 0.5, ipt = 0.75 and h = 1 scale the alpha by 0.375.
					c.a *= s * ipt * h;

					if (c.a > 0.001f)
					{
						m.startColor = c;
						m.startSpeed = mStartSpeed[i] * (0.5f + 0.5f * s);
						if (!p.isPlaying) p.Play(true);
					}
					else if (p.isPlaying)
					{
						p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					}
				}
			}
			else if (pCount != 0)
			{
				for (int i = 0; i < pCount; ++i)
				{
					var p = particles[i];
					if (p.isPlaying) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				}
			}
		}
	}
}

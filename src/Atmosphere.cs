/*
 * Drives a planet's atmospheric scattering by computing shader parameters from the planet radius,
 * the sun direction and the viewer position. It publishes them as global shader values and also as
 * per-renderer or per-material overrides. LateUpdate derives the radii, bakes a sun color lookup
 * texture, orients and tints the main and distant lights, and schedules reflection probe renders.
 * UpdateProperties runs before each camera culls and recomputes the camera-dependent values; both
 * paths share cached vectors through UpdateCameraParams, and OnRender and UpdateMaterial copy
 * whatever those caches last held. Shader property IDs and the FOG keyword state are static, so
 * every instance shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Script used to generate a planet's atmosphere.
/// </summary>

[ExecuteInEditMode]
public class Atmosphere : MonoBehaviour
{
	/// <summary>
	/// Outer atmosphere radius as a multiple of the surface radius: a surface radius of 200 gives
	/// an outer radius of 205 and a shell height of 5.
	/// </summary>
	public const float atmosphereSize = 1.025f;
	/// <summary>
	/// Cloud sphere radius as a multiple of the surface radius; with radius 200 the clouds sit at
	/// 201, one fifth of the way up the 5-unit shell.
	/// </summary>
	public const float cloudSphereSize = 1.005f;

	/// <summary>
	/// Callback signature for supplying an unscaled surface radius; see onGetRadius.
	/// </summary>
	public delegate float GetRadius ();

	[HeaderAttribute("References")]
	[Tooltip("Position of the sun")]
	public Transform sunTransform;

	[Tooltip("Directional light for the sun (this should only affect the planet, as its color will be adjusted based on the sun's angle)")]
	public Light mainLight;

	[Tooltip("Primary light source that should be affecting the atmosphere")]
	public Light distantLight;

	[Tooltip("Reflection probe that will be rendered with this atmosphere to be used with the Drararix Fog, as well as global illumination for Drararix series of shaders.")]
	public ReflectionProbe globalIlluminationTarget;

	[Tooltip("Transform that will be scaled by the planet's size, if any")]
	public Transform scaleByPlanetSize;

	[Tooltip("Transform that will be scaled by the atmosphere's size, if any")]
	public Transform scaleByAtmosphereSize;

	[Tooltip("Transform that will be scaled by the cloud height, if any")]
	public Transform scaleByCloudSize;

	[HeaderAttribute("Rendering")]
	[Tooltip("If the sun is directional, its position will be ignored and only the way it's facing will actually be used")]
	public bool sunIsDirectional = true;

	[Tooltip("Sun color gradient where 0 is the color at the horizon and 1 is high noon")]
	public Gradient sunColor;

	[Range(0f, 2f)]
	[Tooltip("Maximum sunlight intensity")]
	public float sunIntensity = 1.3f;

	[Tooltip("Sun's brightness determines how bright the atmosphere is going to be.")]
	public float sunBrightness = 10f;

	[Range(0f, 25f)]
	[Tooltip("Minimum angle the sun's main light will assume above the horizon, shortening the shadows and improving the performance. Set to '0' to turn this off.")]
	public float minSunAngle = 0f;

	[Tooltip("Sun's angular curve. Can be used to prevent the sun's light source from reaching the horizon.")]
	public AnimationCurve sunAngleCurve;

	[Tooltip("Used as the ground color when drawing the probe")]
	public Color groundColor;

	[Tooltip("Frequency at which the global illumination probe will be rendered, in seconds")]
	public float probeRenderInterval = 1f;

	[Range(0f, 1f)]
	[Tooltip("Atmospheric opacity.")]
	public float opacity = 1f;

	[Tooltip("Controls the color of the fog that replaces the atmospheric color when the fog's alpha is 1")]
	public Color fogColor = new Color(0.15f, 0.15f, 0.15f, 0f);

	[Tooltip("Controls the color of the subtle haze in the atmosphere used when the fog's alpha is 0")]
	public Color hazeColor;

	[MinMaxRange(0f, 0.1f)]
	[Tooltip("Exponential fog density in clear weather (X) and fully fogged weather (Y)")]
	public Vector2 fogDensity = new Vector2(0.001f, 0.01f);

	[HeaderAttribute("Scattering")]
	[MinMaxRange(0f, 0.1f)]
	[Tooltip("Rayleigh values for daytime (X) and sunset (Y)")]
	public Vector2 rayleigh = new Vector2(0.0001f, 0.005f);

	[MinMaxRange(0f, 0.1f)]
	[Tooltip("Mie values for daytime (X) and sunset (Y)")]
	public Vector2 mie = new Vector2(0.0001f, 0.0005f);

	[Tooltip("Color tint applied to mie scattering.")]
	public Color mieColor = new Color(1f, 0.4f, 0f);

	[Range(1f, 100f)]
	[Tooltip("Exposure that scales mie scattering color tint.")]
	public float mieExposure = 10f;

	/// <summary>
	/// Per-channel scatter pairs: the X components feed mScatter0 and the Y components feed
	/// mScatter1 in UpdateProperties, each as the inverse fourth power of the channel value times
	/// the matching brightness component.
	/// </summary>
	public Vector2 redScatter = new Vector2(0.67f, 0.68f);
	public Vector2 greenScatter = new Vector2(0.58f, 0.585f);
	public Vector2 blueScatter = new Vector2(0.49f, 0.49f);
	public Vector2 brightness = new Vector2(1f, 1f);

	[HeaderAttribute("Affected Renderers")]
	[Tooltip("Renderers affected by this atmosphere")]
	public List<Renderer> renderers = new List<Renderer>();

	/// <summary>
	/// When set, this overrides both the quad sphere radius and the default of 1 as the unscaled
	/// surface radius; the result is still multiplied by localScale.x.
	/// </summary>
	public GetRadius onGetRadius;

	/// <summary>
	/// Current sun light direction.
	/// </summary>

	public Vector3 sunDirection { get { return new Vector3(mSunDir.x, mSunDir.y, mSunDir.z); } }

	/// <summary>
	/// Color of the sun at the current altitude. You can use this to tint the fog, for example.
	/// </summary>

	public Color currentSunColor { get { return mSunLightColor; } }

	/// <summary>
	/// Quad sphere this atmosphere is currently attached to, if any.
	/// </summary>

	public QuadSphere quadSphere { get { return mQuadSphere; } }

	/// <summary>
	/// Radius of the surface of the planet.
	/// </summary>

	public float innerRadius
	{
		get
		{
			// The transform is cached lazily here so the property also works before OnEnable has
			// run.
			if (mTrans == null) mTrans = transform;
			// Priority is onGetRadius, then the quad sphere radius, then 1, and each is multiplied
			// by localScale.x. Example: quad sphere radius 100 and scale 2 give 200, so
			// outerRadius is 205.
			return (onGetRadius != null) ? onGetRadius() * mTrans.localScale.x :
				(mQuadSphere != null) ? (float)mQuadSphere.radius * mTrans.localScale.x :
				mTrans.localScale.x;
		}
	}

	/// <summary>
	/// Radius of the surface of the atmosphere.
	/// </summary>

	public float outerRadius { get { return innerRadius * atmosphereSize; } }

	/// <summary>
	/// Radius of the surface of the cloud's sphere.
	/// </summary>

	public float cloudRadius { get { return innerRadius * cloudSphereSize; } }

	/// <summary>
	/// Helper function that calculates an altitude value between 0 and 1, determining how far into the atmosphere the specified point is.
	/// </summary>

	public float GetRelativeAltitude (Vector3 pos)
	{
		// Relies on mTrans, which is assigned in OnEnable or by the innerRadius getter.
		float dist = Vector3.Distance(pos, mTrans.position);
		return GetRelativeAltitude(dist);
	}

	/// <summary>
	/// Helper function that calculates an altitude value between 0 and 1
	/// </summary>

	public float GetRelativeAltitude (float distanceToCenter)
	{
		// Maps the surface to 0 and the outer shell to 1, clamping below the surface to 0 but not
		// clamping above the shell. Example: radius 200 makes half 5, so distance 202.5 gives 0.5,
		// 190 gives 0 and 210 gives 2. A zero radius makes half zero and returns 0 instead of
		// dividing.
		float radius = innerRadius;
		float max = radius * atmosphereSize;
		float half = max - radius;
		return half > 0f ? Mathf.Max(0f, (distanceToCenter - radius) / half) : 0f;
	}

	// Cached references
	[NonSerialized] Transform mTrans;
	/// <summary>
	/// Set in Start from a component on the same object; when present, its radius and localPosition
	/// replace the transform's scale and position in the radius and center calculations.
	/// </summary>
	[NonSerialized] QuadSphere mQuadSphere;

	// Cached properties
	[NonSerialized] Vector4 mSunColor;
	/// <summary>
	/// RGB is the sun color at the viewpoint and W the light intensity after horizon attenuation
	/// and fog, as written in LateUpdate.
	/// </summary>
	[NonSerialized] Vector4 mSunLightColor;
	[NonSerialized] Vector4 mSunDir;
	/// <summary>
	/// X is the inner radius, Y the outer radius, Z the outer radius squared and W one over the
	/// shell height; rebuilt every LateUpdate.
	/// </summary>
	[NonSerialized] Vector4 mAtmosphericSize;
	[NonSerialized] Color mFogColor;
	[NonSerialized] Vector4 mFogParams;
	[NonSerialized] Vector4 mScatter0;
	[NonSerialized] Vector4 mScatter1;
	[NonSerialized] Vector4 mConstants0;
	[NonSerialized] Vector4 mConstants1;
	[NonSerialized] Vector4 mOpacity0;
	[NonSerialized] Vector4 mOpacity1;
	[NonSerialized] Vector4 mMie;
	[NonSerialized] Vector4 mVars;
	[NonSerialized] Vector4 mBlending;
	/// <summary>
	/// X is the sky blend (0 at the surface, 1 at the outer shell), Y the ground blend (1 minus X),
	/// and Z and W their squares.
	/// </summary>
	[NonSerialized] Vector4 mCamHeight;
	[NonSerialized] Vector4 mCamPos;
	[NonSerialized] Vector3 mCamDir;
	[NonSerialized] Vector3 mPos;
	[NonSerialized] Texture2D mSunTex;
	/// <summary>
	/// Values captured at the last probe render; LateUpdate compares against them to decide whether
	/// the probe needs an early refresh.
	/// </summary>
	[NonSerialized] float mLastSunDot;
	[NonSerialized] Color mLastFog;
	[NonSerialized] Color mLastColor;
	/// <summary>
	/// Countdown in seconds to the next probe render; setting it to 0 forces a render attempt on
	/// the same frame.
	/// </summary>
	[NonSerialized] float mNextProbeRender;
	/// <summary>
	/// Must be set to true after editing the sunColor gradient, because the lookup texture is only
	/// rebuilt when this flag is set or the texture is recreated.
	/// </summary>
	[NonSerialized] public bool sunColorChanged = true;
	/// <summary>
	/// Render ID returned by the probe; -1 means no render has been requested yet, so the first
	/// request skips the completion check.
	/// </summary>
	[NonSerialized] int mLastRender = -1;

	void OnEnable ()
	{
		mTrans = transform;

		// Registers OnRender with each non-null renderer; the loop condition also tolerates a null
		// list.
		for (int i = 0; renderers != null && i < renderers.Count; ++i)
		{
			var rend = renderers[i];
			if (rend) rend.AddOnRender(OnRender, true);
		}

		// On the first enable in play mode mQuadSphere is still null because Start assigns it
		// later. Removing the handler before adding it keeps it from being subscribed twice.
		if (mQuadSphere != null)
		{
			mQuadSphere.onCustomRender -= OnRender;
			mQuadSphere.onCustomRender += OnRender;
		}

		// Outside play mode Start is called directly, so the quad sphere lookup and probe setup
		// happen immediately.
		if (!Application.isPlaying) Start();
		// Every camera that culls triggers UpdateProperties, so the global shader values reflect
		// the camera about to render.
		Camera.onPreCull += OnPreCullEvent;
	}

	void Start ()
	{
		mQuadSphere = GetComponent<QuadSphere>();
		
		if (mQuadSphere != null)
		{
			mQuadSphere.onCustomRender -= OnRender;
			mQuadSphere.onCustomRender += OnRender;
		}

		if (globalIlluminationTarget != null)
		{
			// With scripted refresh the probe only renders when RenderProbe asks for it.
			globalIlluminationTarget.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
		}
	}

	void OnDisable ()
	{
		if (mSunTex != null)
		{
			// The next LateUpdate recreates the texture and sets sunColorChanged, so it is
			// refilled.
			DestroyImmediate(mSunTex);
			mSunTex = null;
		}

		for (int i = 0; renderers != null && i < renderers.Count; ++i)
		{
			var rend = renderers[i];
			if (rend) rend.RemoveOnRender(OnRender);
		}

		if (mQuadSphere != null) mQuadSphere.onCustomRender -= OnRender;

		Camera.onPreCull -= OnPreCullEvent;
	}

	void OnPreCullEvent (Camera cam) { UpdateProperties(cam); }

	[NonSerialized]
	static int mFog = -1;

	/// <summary>
	/// Property IDs start at -1 and CacheIDs fills them on first use; ID_sunDirection serves as the
	/// sentinel for the whole set.
	/// </summary>
	[NonSerialized] static int ID_groundColor = -1;
	[NonSerialized] static int ID_sunDirection = -1;
	[NonSerialized] static int ID_atmosphericSize = -1;
	[NonSerialized] static int ID_atmosphericScatter0 = -1;
	[NonSerialized] static int ID_atmosphericScatter1 = -1;
	[NonSerialized] static int ID_atmosphericConstants0 = -1;
	[NonSerialized] static int ID_atmosphericConstants1 = -1;
	[NonSerialized] static int ID_atmosphereOpacity0 = -1;
	[NonSerialized] static int ID_atmosphereOpacity1 = -1;
	[NonSerialized] static int ID_mieColor = -1;
	[NonSerialized] static int ID_sunColor = -1;
	[NonSerialized] static int ID_sunLightColor = -1;
	[NonSerialized] static int ID_atmosphericFogParams = -1;
	[NonSerialized] static int ID_atmosphericFog = -1;
	[NonSerialized] static int ID_atmosphericCenter = -1;
	[NonSerialized] static int ID_localCameraPos = -1;
	[NonSerialized] static int ID_localCameraDir = -1;
	[NonSerialized] static int ID_atmosphericVars = -1;
	[NonSerialized] static int ID_atmosphericCameraHeight = -1;
	[NonSerialized] static int ID_atmosphericBlending = -1;
	[NonSerialized] static int ID_sunTex = -1;
	/// <summary>
	/// Looked up separately, on the first probe render.
	/// </summary>
	[NonSerialized] static int mReflID = -1;
	[NonSerialized] static int mReflIntID = -1;

	static void CacheIDs ()
	{
		ID_groundColor = Shader.PropertyToID("groundColor");
		ID_sunDirection = Shader.PropertyToID("sunDirection");
		ID_atmosphericSize = Shader.PropertyToID("atmosphericSize");
		ID_atmosphericScatter0 = Shader.PropertyToID("atmosphericScatter0");
		ID_atmosphericScatter1 = Shader.PropertyToID("atmosphericScatter1");
		ID_atmosphericConstants0 = Shader.PropertyToID("atmosphericConstants0");
		ID_atmosphericConstants1 = Shader.PropertyToID("atmosphericConstants1");
		ID_atmosphereOpacity0 = Shader.PropertyToID("atmosphereOpacity0");
		ID_atmosphereOpacity1 = Shader.PropertyToID("atmosphereOpacity1");
		ID_mieColor = Shader.PropertyToID("mieColor");
		ID_sunColor = Shader.PropertyToID("sunColor");
		ID_sunLightColor = Shader.PropertyToID("sunLightColor");
		ID_atmosphericFogParams = Shader.PropertyToID("atmosphericFogParams");
		ID_atmosphericFog = Shader.PropertyToID("atmosphericFog");
		ID_atmosphericCenter = Shader.PropertyToID("atmosphericCenter");
		ID_localCameraPos = Shader.PropertyToID("localCameraPos");
		ID_localCameraDir = Shader.PropertyToID("localCameraDir");
		ID_atmosphericVars = Shader.PropertyToID("atmosphericVars");
		ID_atmosphericCameraHeight = Shader.PropertyToID("atmosphericCameraHeight");
		ID_atmosphericBlending = Shader.PropertyToID("atmosphericBlending");
		ID_sunTex = Shader.PropertyToID("sunColorTex");
	}

	/// <summary>
	/// Calculate the current position-dependent color of the sun.
	/// </summary>

	public Color CalculateSunColor ()
	{
		// Mirrors the sun-light calculation in LateUpdate but returns the color without touching
		// any light. It requires sunTransform and reads mCamPos from the most recent
		// UpdateCameraParams call.
		var frame = FloatingOrigin.localPosition;
		var planetPos = (mQuadSphere != null) ? (Vector3)mQuadSphere.localPosition : mTrans.position;
		var sunDir = sunIsDirectional ? -sunTransform.forward : (sunTransform.position - planetPos).normalized;

		// Viewpoint expressed relative to the planet center.
		var pos = frame - planetPos;
		var dir = new Vector3(mCamPos.x, mCamPos.y, mCamPos.z);
		// Cosine between the local up at the viewpoint and the sun direction: 1 with the sun
		// overhead, 0 at the horizon, negative below it.
		var dot2 = Mathf.Clamp(Vector3.Dot(dir / mCamPos.w, sunDir), -1f, 1f);

		float dist0;
		float dist1;

		// dist0 and dist1 are used as distances along the sun ray from pos against the sphere of
		// surface radius mAtmosphericSize.x.
		SpaceMath.IntersectSphere(pos, sunDir, Vector3.zero, mAtmosphericSize.x, out dist0, out dist1);

		var halfDist = (dist0 + dist1) * 0.5f;
		var dotS = 1f;

		// The attenuation only applies when the midpoint lies ahead of pos and the two distances
		// differ; otherwise the sun stays at full strength.
		if (halfDist > 0f && dist1 > dist0)
		{
			var pt = pos + sunDir * halfDist;
			// The depth of the chord midpoint inside the surface sphere, in shell heights, becomes
			// a falloff raised to the 12th power. Example: half a shell height deep gives 1 - 0.5
			// = 0.5, and 0.5^12 is about 0.00024; a full shell height or more gives 0.
			dotS = mAtmosphericSize.x - pt.magnitude;
			dotS *= mAtmosphericSize.w;
			dotS = Mathf.Clamp01(1f - dotS);
			dotS = Mathf.Pow(dotS, 12f);
		}

		// Positions below the horizon clamp to gradient position 0. The result is pulled toward
		// the noon color as the viewpoint climbs through the shell, reaching it fully at the outer
		// radius.
		var color = Color.Lerp(sunColor.Evaluate(dot2 > 0f ? dot2 : 0f), sunColor.Evaluate(1f), mCamHeight.x);
		// Alpha carries the intensity, attenuated by dotS and removed entirely when fogColor.a is
		// 1.
		color.a = sunIntensity * dotS * (1f - fogColor.a);
		return color;
	}

	/// <summary>
	/// Calculate shader-relevant values.
	/// </summary>

	void LateUpdate ()
	{
		// Uses the same radius priority as innerRadius, but mTrans must already be set by
		// OnEnable.
		float inner = (onGetRadius != null) ? onGetRadius() * mTrans.localScale.x :
			(mQuadSphere != null) ? (float)mQuadSphere.radius * mTrans.localScale.x :
			mTrans.localScale.x;

		float outer = inner * atmosphereSize;
		float height = outer - inner;
		float oneDivHeight = 1f / height;

		// Example: inner 200 gives (200, 205, 42025, 0.2).
		mAtmosphericSize = new Vector4(inner, outer, outer * outer, oneDivHeight);

		if (mSunTex == null)
		{
			// The 32 columns sample the gradient from horizon to noon and the 16 rows blend each
			// column toward the noon color; no mip chain, not linear.
			mSunTex = new Texture2D(32, 16, TextureFormat.RGB24, false, false);
			sunColorChanged = true;
		}

		// mSunColor is the noon color scaled by intensity, with the intensity itself in W; white
		// at 1.3 gives (1.3, 1.3, 1.3, 1.3).
		var sunLightColor = sunColor.Evaluate(1f);
		mSunColor.x = sunLightColor.r * sunIntensity;
		mSunColor.y = sunLightColor.g * sunIntensity;
		mSunColor.z = sunLightColor.b * sunIntensity;
		mSunColor.w = sunIntensity;

		if (sunColorChanged)
		{
			for (int y = 0; y < 16; ++y)
			{
				for (int x = 0; x < 32; ++x)
				{
					// Example: pixel (31, y) is the noon color on every row, and pixel (0, 15) is
					// also the noon color because the row blend reaches 1 on the top row.
					Color cl = sunColor.Evaluate(x / 31f);
					cl = Color.Lerp(cl, sunLightColor, y / 15f);
					mSunTex.SetPixel(x, y, cl);
				}
			}
			
			// Clamp keeps bilinear sampling at the edges from wrapping to the opposite end of the
			// gradient.
			mSunTex.wrapMode = TextureWrapMode.Clamp;
			mSunTex.filterMode = FilterMode.Bilinear;
			mSunTex.Apply();
			sunColorChanged = false;
		}

		if (sunTransform != null)
		{
			// Calculate the camera's local position
			var frame = FloatingOrigin.localPosition;
			// Unlike UpdateProperties, this pass measures the viewpoint from
			// FloatingOrigin.localPosition. Its camera caches hold until the next culling camera
			// overwrites them.
			var planetPos = (mQuadSphere != null) ? (Vector3)mQuadSphere.localPosition : mTrans.position;
			var sunDir = sunIsDirectional ? -sunTransform.forward : (sunTransform.position - planetPos).normalized;
			var localCamPos = frame - planetPos;
			// Stored with W 0; also read by the sunDirection property and by every shader upload.
			mSunDir = sunDir;

			UpdateCameraParams(localCamPos);

			if (mainLight != null)
			{
				var pos = new Vector3(mCamPos.x, mCamPos.y, mCamPos.z);
				var camDir = pos / mCamPos.w;
				var dot = Mathf.Clamp(Vector3.Dot(camDir, sunDir), -1f, 1f);
				
				// Sun movement forces a probe refresh once the cosine moves past a threshold that
				// is four times finer while the sun is just below the horizon (cosine between
				// -0.25 and 0). Example: a change of 0.005 triggers at cosine -0.1 but not at 0.3.
				float threshold = (dot < 0f && dot > -0.25f) ? 0.0025f : 0.01f;
				if (Mathf.Abs(mLastSunDot - dot) > threshold)
					mNextProbeRender = 0f;

				float dist0;
				float dist1;
				
				SpaceMath.IntersectSphere(localCamPos, sunDir, Vector3.zero, mAtmosphericSize.x, out dist0, out dist1);

				float halfDist = (dist0 + dist1) * 0.5f;
				float dotS = 1f;

				if (halfDist > 0f && dist1 > dist0)
				{
					var pt = localCamPos + sunDir * halfDist;
					dotS = mAtmosphericSize.x - pt.magnitude;
					dotS *= mAtmosphericSize.w;
					dotS = Mathf.Clamp01(1f - dotS);
					dotS = Mathf.Pow(dotS, 12f);
				}
				
				// Same attenuation and color as CalculateSunColor, here measured from the floating
				// origin and applied to the light.
				var sun = Color.Lerp(sunColor.Evaluate(dot > 0f ? dot : 0f), sunColor.Evaluate(1f), mCamHeight.x);
				var intensity = sunIntensity * dotS * (1f - fogColor.a);
				mSunLightColor.Set(sun.r, sun.g, sun.b, intensity);

				if (mainLight.color != sun) mainLight.color = sun;
				if (mainLight.intensity != intensity) mainLight.intensity = intensity;

				// Lights shine along their forward axis, so the light faces opposite the direction
				// toward the sun.
				var newDir = -sunDir;

				// distantLight is optional; it is only oriented when assigned.
				var t = (distantLight != null) ? distantLight.transform : null;

				// The distant light is left alone when it is the sun transform or a direct child
				// of it.
				if (t != null &&
					t != sunTransform &&
					t.parent != sunTransform &&
					t.forward != newDir)
				{
					t.forward = newDir;
				}

				// Caps how far the main light may drop toward the horizon. Example: minSunAngle 10
				// gives max 80, so a sun 85 degrees from the local zenith is replaced by a
				// direction 80 degrees from it, rotated toward the sun.
				if (minSunAngle > 0f)
				{
					// dot was clamped to [-1, 1] above, so Acos never returns NaN here.
					var angle = Mathf.Acos(dot) * Mathf.Rad2Deg;
					var max = 90f - minSunAngle;

					if (angle > max)
					{
						var axis = Vector3.Cross(camDir, sunDir);
						var q = Quaternion.AngleAxis(max, axis);
						// The capped direction is slerped back toward the true sun by the squared
						// sky blend, so the cap fades out as the viewpoint nears the outer shell
						// and has no effect at or above it.
						newDir = -Vector3.Slerp(q * camDir, sunDir, mCamHeight.z);
					}

					if (newDir.sqrMagnitude != 0f)
					{
						t = mainLight.transform;

						if (t != sunTransform &&
							t.forward != newDir)
						{
							t.forward = newDir;
						}
					}
				}
				else if (newDir.sqrMagnitude != 0f)
				{
					// Without a cap the main light follows the sun directly, except when it is the
					// sun transform or its direct child.
					t = mainLight.transform;

					if (t != sunTransform &&
						t.parent != sunTransform &&
						t.forward != newDir)
					{
						t.forward = newDir;
					}
				}

				// Compares the light's output with the value captured at the last probe render;
				// any channel moving by more than 0.01 forces a refresh.
				var nextColor = mainLight.color * intensity;

				if (IsDifferent(mLastColor, nextColor))
				{
					mNextProbeRender = 0f;
				}
			}
		}

		// The countdown runs every frame even without a sun transform, so the probe is still
		// refreshed every probeRenderInterval seconds.
		float dt = Time.deltaTime;
		mNextProbeRender -= dt;

		if (IsDifferent(mLastFog, fogColor))
		{
			mNextProbeRender = 0f;
		}

		// If the probe is still busy, RenderProbe returns false and the countdown stays at or
		// below 0, so the attempt repeats next frame.
		if (mNextProbeRender <= 0f && RenderProbe())
		{
			mNextProbeRender = probeRenderInterval;
		}
	}

	bool RenderProbe ()
	{
		if (globalIlluminationTarget != null)
		{
			// A new render starts only once the previous one has finished.
			if (mLastRender == -1 || globalIlluminationTarget.IsFinishedRendering(mLastRender))
			{
				var pos = new Vector3(mCamPos.x, mCamPos.y, mCamPos.z);

				// Baselines for the change checks in LateUpdate are captured before the render
				// request.
				mLastFog = fogColor;
				mLastSunDot = Vector3.Dot(pos / mCamPos.w, new Vector3(mSunDir.x, mSunDir.y, mSunDir.z));
				
				if (mainLight != null)
				{
					mLastColor = mainLight.color * mainLight.intensity;
				}

				mLastRender = globalIlluminationTarget.RenderProbe();

				if (mReflID == -1) 
				{
					mReflID = Shader.PropertyToID("atmosphericReflection");
					mReflIntID = Shader.PropertyToID("atmosphericIntensity");
				}

				// The probe texture and intensity are published globally right after the render
				// request is issued.
				Shader.SetGlobalTexture(mReflID, globalIlluminationTarget.texture);
				Shader.SetGlobalFloat(mReflIntID, globalIlluminationTarget.intensity);
				
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Colors in RGBA space should be both different AND perceptually unique in order for the shaders to update.
	/// The threshold is at 0.01f for this reason, as humans can only percieve values >= 3 as different. They are
	/// expected to be between 0 and 255.
	/// </summary>

	static bool IsDifferent (Color a, Color b)
	{
		// A single channel, alpha included, differing by more than 0.01 is enough to count as
		// different. Example: 0.500 against 0.505 is the same, but 0.500 against 0.520 is not.
		var diff = Mathf.Abs(a.r - b.r);
		if (diff > 0.01f) return true;

		diff = Mathf.Abs(a.g - b.g);
		if (diff > 0.01f) return true;

		diff = Mathf.Abs(a.b - b.b);
		if (diff > 0.01f) return true;

		diff = Mathf.Abs(a.a - b.a);
		if (diff > 0.01f) return true;
		return false;
	}

	/// <summary>
	/// Calculate values specific to the camera's position.
	/// </summary>

	void UpdateCameraParams (Vector3 localCamPos)
	{
		// Constrain the camera to always be outside the atmosphere
		float length = localCamPos.magnitude;
		// Flooring the length avoids dividing by zero below.
		if (length < 0.0001f) length = 0.0001f;
		// minDist is the surface radius mAtmosphericSize.x times 1.0001; a closer viewpoint is
		// pushed out along its own direction to that distance. W keeps the floored original
		// length, not the pushed one.
		float minDist = mAtmosphericSize.x * 1.0001f;

		if (length < minDist)
		{
			localCamPos *= (minDist / length);
		}

		mCamPos = localCamPos;
		mCamPos.w = length;

		// Shell-relative height, zero at or below the surface and unbounded above. Example: inner
		// 200, height 5 and distance 210 give 2.
		var relativeCameraHeight = Mathf.Max(0f, (mCamPos.w - mAtmosphericSize.x) * mAtmosphericSize.w);

		// X of mVars is the reciprocal of the distance returned here. Y is four times the squared
		// camera distance minus the squared outer radius, Z is four over the shell height and W is
		// the relative height.
		double dist = SpaceMath.CalculateMaximumAtmosphericDistance((TNet.Vector3D)localCamPos, mAtmosphericSize.x, mAtmosphericSize.y);

		mVars.Set(
			(float)(1.0 / dist),
			4f * (mCamPos.w * mCamPos.w - mAtmosphericSize.z),
			4f * mAtmosphericSize.w,
			relativeCameraHeight);

		// Same ratio clamped to [0, 1]. Example: distance 202.5 with inner 200 and height 5 gives
		// sky 0.5, ground 0.5 and squares 0.25 and 0.25.
		float cameraSkyblend = Mathf.Clamp01((mCamPos.w - mAtmosphericSize.x) * mAtmosphericSize.w);
		float cameraGroundblend = 1f - cameraSkyblend;

		mCamHeight.Set(
			cameraSkyblend,
			cameraGroundblend,
			cameraSkyblend * cameraSkyblend,
			cameraGroundblend * cameraGroundblend);
	}

	/// <summary>
	/// Update all of the properties necessary for the material.
	/// </summary>

	public void UpdateProperties (Camera cam)
	{
		// Orthographic cameras are replaced by the main camera; if there is none, the update is
		// skipped.
		if (cam.orthographic)
		{
			Camera camera = Camera.main;
			if (camera != cam) cam = camera;
		}

		if (!cam) return;

		// Center used for this camera and sent as atmosphericCenter; unlike LateUpdate, the offset
		// is measured from the camera's world position.
		mPos = (mQuadSphere != null) ? (Vector3)mQuadSphere.localPosition : mTrans.position;

		// Calculate the camera's local position
		var localCamPos = cam.transform.position - mPos;

		UpdateCameraParams(localCamPos);

		// Change the scattering constants based on the camera's height.

		var rel = mVars.w;

		// Each band of relative height pairs detail values X and Z with weights Y and W that slide
		// linearly across the band. The Z value fully weighted at the end of a band equals the X
		// value fully weighted at the start of the next, so the blend is continuous. Example: rel
		// 0.5 lies in the 0.25 to 0.75 band, factor 0.5, giving (32, 0.5, 16, 0.5).
		if (rel < 8.0E-2f)
		{
			mBlending.x = 64f;
			mBlending.y = 1f;
			mBlending.z = 32f;
			mBlending.w = 0f;
		}
		else if (rel < 0.25)
		{
			float factor = (rel - 0.08f) / 0.17f;
			mBlending.x = 64f;
			mBlending.y = 1f - factor;
			mBlending.z = 32f;
			mBlending.w = factor;
		}
		else if (rel < 0.75f)
		{
			float factor = (rel - 0.25f) / 0.5f;
			mBlending.x = 32f;
			mBlending.y = 1f - factor;
			mBlending.z = 16f;
			mBlending.w = factor;
		}
		else if (rel < 2.25f)
		{
			float factor = (rel - 0.75f) / 1.5f;
			mBlending.x = 16f;
			mBlending.y = 1f - factor;
			mBlending.z = 8f;
			mBlending.w = factor;
		}
		else if (rel < 6f)
		{
			float factor = (rel - 2.25f) / 3.75f;
			mBlending.x = 8f;
			mBlending.y = 1f - factor;
			mBlending.z = 4f;
			mBlending.w = factor;
		}
		else if (rel < 18f)
		{
			float factor = (rel - 6f) / 12f;
			mBlending.x = 4f;
			mBlending.y = 1f - factor;
			mBlending.z = 2f;
			mBlending.w = factor;
		}
		else if (rel < 54f)
		{
			float factor = (rel - 18f) / 36f;
			mBlending.x = 2f;
			mBlending.y = 1f - factor;
			mBlending.z = 1f;
			mBlending.w = factor;
		}
		else
		{
			// For performance reasons clear away the fine detail
			mBlending.x = 2f;
			mBlending.y = 0f;
			mBlending.z = 1f;
			// Beyond 54 only W varies, falling from 1 at rel 54 to 0.5 at rel 1054 and staying
			// there.
			mBlending.w = 0.5f + 0.5f * Mathf.Clamp01(1f - (rel - 6f*9f)*0.001f);
		}

		// Unit direction from the planet center to the camera, using the unpushed offset divided
		// by its floored length.
		mCamDir = localCamPos / mCamPos.w;

		// Scale the optional transforms
		if (scaleByPlanetSize != null)
		{
			// The scale transforms ignore the planet object's own scale: with radius 100 they
			// become 100, 102.5 and 100.5, and without a quad sphere 1, 1.025 and 1.005.
			float qs = (mQuadSphere != null) ? (float)mQuadSphere.radius : 1f;
			var scale = new Vector3(qs, qs, qs);
			if (scaleByPlanetSize.localScale != scale) scaleByPlanetSize.localScale = scale;
		}

		if (scaleByAtmosphereSize != null)
		{
			float qs = atmosphereSize;
			if (mQuadSphere != null) qs = (float)(qs * mQuadSphere.radius);
			var scale = new Vector3(qs, qs, qs);
			if (scaleByAtmosphereSize.localScale != scale) scaleByAtmosphereSize.localScale = scale;
		}

		if (scaleByCloudSize != null)
		{
			float qs = cloudSphereSize;
			if (mQuadSphere != null) qs = (float)(qs * mQuadSphere.radius);
			var scale = new Vector3(qs, qs, qs);
			if (scaleByCloudSize.localScale != scale) scaleByCloudSize.localScale = scale;
		}

		// Four times pi, scaling the last two components of each constants vector.
		float pi = Mathf.PI * 4f;

		// Inverse fourth powers per channel; with the defaults, red 0.67 gives about 4.96 and blue
		// 0.49 about 17.3, so blue carries roughly 3.5 times the weight of red.
		mScatter0.Set(
			1f / Mathf.Pow(redScatter.x * brightness.x, 4f),
			1f / Mathf.Pow(greenScatter.x * brightness.x, 4f),
			1f / Mathf.Pow(blueScatter.x * brightness.x, 4f), 
			opacity);

		mScatter1.Set(
			1f / Mathf.Pow(redScatter.y * brightness.y, 4f),
			1f / Mathf.Pow(greenScatter.y * brightness.y, 4f),
			1f / Mathf.Pow(blueScatter.y * brightness.y, 4f), 
			opacity);

		// The defaults give about (0.001, 0.001, 0.00126, 0.00126) for the first set.
		mConstants0.Set(
			sunBrightness * rayleigh.x,
			sunBrightness * mie.x,
			pi * rayleigh.x,
			pi * mie.x);

		mConstants1.Set(
			sunBrightness * rayleigh.y,
			sunBrightness * mie.y,
			pi * rayleigh.y,
			pi * mie.y);

		// Example: opacity 1 gives mOpacity0 (0.25, 1, 1, 1) and mOpacity1 (1, 1, 1.75, 1);
		// opacity 0 gives a Y of 32 in both.
		float opacitySqrt = Mathf.Sqrt(opacity);

		float halfStretch = Mathf.Clamp01(opacity * 0.5f);
		mOpacity0.Set(halfStretch * halfStretch, 32f - Mathf.Sqrt(opacitySqrt) * 31f, halfStretch * 1.5f + 0.25f, opacity);
		mOpacity1.Set(opacity * opacity, 32f - Mathf.Sqrt(opacitySqrt) * 31f, opacity * 1.5f + 0.25f, opacity);

		mMie.Set(mieColor.r, mieColor.g, mieColor.b, mieExposure);

		// Fog alpha blends the haze toward the fog color and is kept as the final alpha, which
		// also decides the FOG keyword below.
		mFogColor = Color.Lerp(hazeColor, fogColor, fogColor.a);
		mFogColor.a = fogColor.a;

		// Apply the exponential fog parameters
		float exp = 1f / Mathf.Sqrt(Mathf.Log(2f));
		// Densities are multiplied by 1 / sqrt(ln 2), about 1.201, so the default clear density
		// 0.001 becomes about 0.0012.
		mFogParams.x = fogDensity.x * exp;
		mFogParams.y = fogDensity.y * exp;
		mFogParams.z = 0f;
		mFogParams.w = 0f;

		// IDs are resolved lazily on first use by any instance.
		if (ID_sunDirection == -1) CacheIDs();

		// The keyword is global and is toggled only when the state tracked in the shared mFog
		// changes.
		if (mFogColor.a == 0f)
		{
			if (mFog != 0)
			{
				mFog = 0;
				Shader.DisableKeyword("FOG");
			}
		}
		else if (mFog != 1)
		{
			mFog = 1;
			Shader.EnableKeyword("FOG");
		}

		// Set the shader properties
		Shader.SetGlobalVector(ID_localCameraPos, mCamPos);
		// Globals reach every shader; OnRender and UpdateMaterial push the same values as
		// per-object overrides.
		Shader.SetGlobalVector(ID_localCameraDir, mCamDir);
		Shader.SetGlobalVector(ID_groundColor,  groundColor);
		Shader.SetGlobalVector(ID_atmosphericCenter, mPos);
		Shader.SetGlobalVector(ID_atmosphericVars, mVars);
		Shader.SetGlobalVector(ID_atmosphericCameraHeight, mCamHeight);
		Shader.SetGlobalVector(ID_atmosphericBlending, mBlending);
		Shader.SetGlobalVector(ID_atmosphericFogParams, mFogParams);
		Shader.SetGlobalVector(ID_atmosphericFog, mFogColor);

		Shader.SetGlobalVector(ID_sunDirection, mSunDir);
		Shader.SetGlobalVector(ID_atmosphericSize, mAtmosphericSize);
		Shader.SetGlobalVector(ID_atmosphericScatter0, mScatter0);
		Shader.SetGlobalVector(ID_atmosphericScatter1, mScatter1);
		Shader.SetGlobalVector(ID_atmosphericConstants0, mConstants0);
		Shader.SetGlobalVector(ID_atmosphericConstants1, mConstants1);
		Shader.SetGlobalVector(ID_atmosphereOpacity0, mOpacity0);
		Shader.SetGlobalVector(ID_atmosphereOpacity1, mOpacity1);
		Shader.SetGlobalVector(ID_mieColor, mMie);
		Shader.SetGlobalVector(ID_sunColor, mSunColor);
		Shader.SetGlobalVector(ID_sunLightColor, mSunLightColor);

		if (mSunTex != null)
		{
			Shader.SetGlobalTexture(ID_sunTex, mSunTex);
		}
	}

	/// <summary>
	/// Update the specified property block for drawing this atmosphere.
	/// </summary>

	void OnRender (MaterialPropertyBlock block)
	{
		// Registered in OnEnable and Start as the handler that fills a property block; it only
		// copies the cached values and computes nothing.
		if (ID_sunDirection == -1) CacheIDs();
		
		block.SetVector(ID_localCameraPos, mCamPos);
		block.SetVector(ID_localCameraDir, mCamDir);
		block.SetVector(ID_groundColor, groundColor);
		block.SetVector(ID_atmosphericCenter, mPos);
		block.SetVector(ID_atmosphericVars, mVars);
		block.SetVector(ID_atmosphericCameraHeight, mCamHeight);
		block.SetVector(ID_atmosphericBlending, mBlending);
		block.SetVector(ID_atmosphericFogParams, mFogParams);
		block.SetVector(ID_atmosphericFog, mFogColor);
		
		block.SetVector(ID_sunDirection, mSunDir);
		block.SetVector(ID_atmosphericSize, mAtmosphericSize);
		block.SetVector(ID_atmosphericScatter0, mScatter0);
		block.SetVector(ID_atmosphericScatter1, mScatter1);
		block.SetVector(ID_atmosphericConstants0, mConstants0);
		block.SetVector(ID_atmosphericConstants1, mConstants1);
		block.SetVector(ID_atmosphereOpacity0, mOpacity0);
		block.SetVector(ID_atmosphereOpacity1, mOpacity1);
		block.SetVector(ID_mieColor, mMie);
		block.SetVector(ID_sunColor, mSunColor);
		block.SetVector(ID_sunLightColor, mSunLightColor);

		if (mSunTex != null)
		{
			block.SetTexture(ID_sunTex, mSunTex);
		}
	}

	public void UpdateMaterial (Material mat)
	{
		// Copies the same cached values into a material, ignoring a null one; the values are only
		// as current as the last LateUpdate and culling pass.
		if (ID_sunDirection == -1) CacheIDs();

		if (mat != null)
		{
			mat.SetVector(ID_localCameraPos, mCamPos);
			mat.SetVector(ID_localCameraDir, mCamDir);
			mat.SetVector(ID_groundColor,  groundColor);
			mat.SetVector(ID_atmosphericCenter, mPos);
			mat.SetVector(ID_atmosphericVars, mVars);
			mat.SetVector(ID_atmosphericCameraHeight, mCamHeight);
			mat.SetVector(ID_atmosphericBlending, mBlending);
			mat.SetVector(ID_atmosphericFogParams, mFogParams);
			mat.SetVector(ID_atmosphericFog, mFogColor);
			
			mat.SetVector(ID_sunDirection, mSunDir);
			mat.SetVector(ID_atmosphericSize, mAtmosphericSize);
			mat.SetVector(ID_atmosphericScatter0, mScatter0);
			mat.SetVector(ID_atmosphericScatter1, mScatter1);
			mat.SetVector(ID_atmosphericConstants0, mConstants0);
			mat.SetVector(ID_atmosphericConstants1, mConstants1);
			mat.SetVector(ID_atmosphereOpacity0, mOpacity0);
			mat.SetVector(ID_atmosphereOpacity1, mOpacity1);
			mat.SetVector(ID_mieColor, mMie);
			mat.SetVector(ID_sunColor, mSunColor);
			mat.SetVector(ID_sunLightColor, mSunLightColor);

			if (mSunTex != null)
			{
				mat.SetTexture(ID_sunTex, mSunTex);
			}
		}
	}
}

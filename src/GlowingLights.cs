using UnityEngine;
using TNet;

/// <summary>
/// Script that attenuates the intensity of the lights based on their distance to the camera.
/// </summary>

public class GlowingLights : MonoBehaviour
{
	float mLightDistance = -1f;
	float mShadowDistance = -1f;
	float mMaxShadowCasters = -1f;

	/// <summary>
	/// Distance at which lights will be completely turned off (for performance sake).
	/// </summary>

	[GameOption(null, 0, true, null)]
	[Clamp(100f, 250f)]
	public float lightDistance
	{
		get
		{
			// -1 marks "not loaded yet", so PlayerPrefs is read only once.
			if (mLightDistance == -1f) mLightDistance = PlayerPrefs.GetFloat("lightDistance", 150f);
			return mLightDistance;
		}
		set
		{
			float intVal = Mathf.Round(lightDistance);
			float newVal = Mathf.Round(value);
			mLightDistance = newVal;
			// Saving happens only when the rounded value changes.
			if (intVal != newVal) PlayerPrefs.SetFloat("lightDistance", newVal);
		}
	}

	/// <summary>
	/// Distance at which shadows will be completely turned off.
	/// </summary>

	[GameOption(null, 0, true, null)]
	[Clamp(60f, 200f)]
	public float shadowDistance
	{
		get
		{
			if (mShadowDistance == -1f) mShadowDistance = PlayerPrefs.GetFloat("shadowDistance", 100f);
			return mShadowDistance;
		}
		set
		{
			float intVal = Mathf.Round(shadowDistance);
			float newVal = Mathf.Round(value);
			mShadowDistance = newVal;
			if (intVal != newVal) PlayerPrefs.SetFloat("shadowDistance", newVal);
		}
	}

	/// <summary>
	/// Maximum number of shadow casters allowed (for performance sake).
	/// </summary>

	[GameOption(null, 0, true, null)]
	[Clamp(0f, 10f), Steps(11)]
	public float maxShadowCasters
	{
		get
		{
			if (mMaxShadowCasters == -1f) mMaxShadowCasters = PlayerPrefs.GetFloat("maxShadowCasters", 5f);
			return mMaxShadowCasters;
		}
		set
		{
			float intVal = Mathf.Round(maxShadowCasters);
			float newVal = Mathf.Round(value);
			mMaxShadowCasters = newVal;
			if (intVal != newVal) PlayerPrefs.SetFloat("maxShadowCasters", newVal);
		}
	}

	/// <summary>
	/// Night time is indicated by the day cycle.
	/// </summary>

	static public bool isNightTime { get { return PlanetaryCycle.isNightTime; } }

	/// <summary>
	/// List sorting function.
	/// </summary>

	static int SortingFunc (GlowingLight a, GlowingLight b)
	{
		// Equal priorities, including the float.MaxValue of every off light, compare as equal.
		if (a.activePriority == b.activePriority) return 0;
		return (a.activePriority < b.activePriority) ? -1 : 1;
	}

	/// <summary>
	/// Update is used to update the intensity of all glowing lights.
	/// </summary>

	void Update ()
	{
		// The night light is reset each frame; nearby bright lights then lower it.
		NightLight.alpha = 1f;

		if (GlowingLight.list.size > 0)
		{
			bool dark = isNightTime;

			// Update the priority of all lights first
			for (int i = 0; i < GlowingLight.list.size; ++i)
			{
				GlowingLight.list.buffer[i].UpdatePriority(dark);
			}

			// Sort all lights by their priority
			GlowingLight.list.Sort(SortingFunc);

			// Variables are cached for performance
			float maxShadows = maxShadowCasters;
			float lightDist = lightDistance;
			float shadowDist = shadowDistance;

			// The top value of 10 means no limit.
			int maxCasters = (maxShadows == 10f) ? int.MaxValue : Mathf.RoundToInt(maxShadows);
			int shadowCasters = 0;

			// At some point, the framerate starts to suffer if there are too many lights on the screen at once
			// If there are particulates on the screen, the framerate drops substantially -- we need to limit the distance
			lightDist = Mathf.Lerp(lightDist, Mathf.Min(lightDist, 75f), Weather.particulates);

			// Update all lights
			for (int i = 0; i < GlowingLight.list.size; ++i)
			{
				GlowingLight gl = GlowingLight.list.buffer[i];

				if (NightLight.alpha != 0f && gl.hidesNightLight)
				{
					if (gl.distanceToOrigin < 45f)
					{
						// Bright lights hide the night light fully within 15 units and have no
						// effect beyond 45; at 30 units the alpha is 0.5.
						NightLight.alpha = Mathf.Min(NightLight.alpha, Mathf.Clamp01((gl.distanceToOrigin - 15f) / 30f));
					}
				}
				if (shadowCasters < maxCasters && gl.shouldHaveShadows && gl.distanceToOrigin < shadowDist)
				{
					gl.shadowsAreEnabled = true;
					++shadowCasters;
				}
				else gl.shadowsAreEnabled = false;

				gl.UpdateLight(dark, lightDist, shadowDist);
			}
		}
	}
}

/*
 * Drives three optional particle systems and a light from an emission level between 0 and 1. Awake
 * silences every system, stores the light's intensity and switches the light off. The first Update
 * scales particle size and speed once by the object's world x scale. Later frames switch emission
 * on or off only when the level crosses zero, tint the particles while it is above zero, and ease
 * the light toward its stored intensity times the level.
 */
using UnityEngine;

/// <summary>
/// Drives the thruster's particle systems and light based on the emission amount.
/// </summary>

public class ThrusterEmitter : MonoBehaviour
{
	[Range(0f, 1f)] public float emission;
	public Color primaryColor = new Color(1f, 0.35f, 0f);
	public Color secondaryColor = new Color(1f, 0.35f, 0f);
	public ParticleSystem primarySystem;
	public ParticleSystem secondarySystem;
	public ParticleSystem glowSystem;
	public Light lightSource;

	/// <summary>
	/// Light intensity captured in Awake and reached at full emission; it stays 1 if there is no
	/// light.
	/// </summary>
	[System.NonSerialized] float mStartingIntensity = 1f;
	/// <summary>
	/// Whether particle emission is switched on, so SetEmission is called only when the level
	/// crosses zero.
	/// </summary>
	[System.NonSerialized] bool mActive = false;
	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// Scale the particle system by the specified amount.
	/// </summary>

	static void ScaleSystem (ParticleSystem sys, float size)
	{
		// Only the constant parts are scaled; with scale 2, a start size of 0.5 and speed of 3
		// become 1 and 6.
		var main = sys.main;
		var start = main.startSize;
		start.constant *= size;
		main.startSize = start;

		var speed = main.startSpeed;
		speed.constant *= size;
		main.startSpeed = speed;
	}

	void Awake ()
	{
		if (primarySystem != null) GameTools.SetEmission(primarySystem, false);
		if (secondarySystem != null) GameTools.SetEmission(secondarySystem, false);
		if (glowSystem != null) GameTools.SetEmission(glowSystem, false);
		if (lightSource != null)
		{
			mStartingIntensity = lightSource.intensity;
			lightSource.intensity = 0f;
			lightSource.enabled = false;
		}
	}

	void Update ()
	{
		if (!mStarted)
		{
			mStarted = true;
			Vector3 scale = transform.lossyScale;

			// Only the x scale counts, and values within 0.001 of 1 leave the systems untouched.
			if (Mathf.Abs(scale.x - 1.0f) > 0.001f)
			{
				if (primarySystem != null) ScaleSystem(primarySystem, scale.x);
				if (secondarySystem != null) ScaleSystem(secondarySystem, scale.x);
				if (glowSystem != null) ScaleSystem(glowSystem, scale.x);
			}
		}

		if (emission == 0f)
		{
			if (mActive)
			{
				if (primarySystem != null) GameTools.SetEmission(primarySystem, false);
				if (secondarySystem != null) GameTools.SetEmission(secondarySystem, false);
				if (glowSystem != null) GameTools.SetEmission(glowSystem, false);
				mActive = false;
			}
		}
		else
		{
			Color primary = Color.Lerp(primaryColor, Color.white, 0.2f);
			Color secondary = secondaryColor;
			Color glow = Color.Lerp(primaryColor, secondaryColor, 0.35f);

			// Emission scales the alpha, so a level of 0.5 halves each color's opacity.
			primary.a *= emission;
			secondary.a *= emission;
			glow.a *= emission;

			if (primarySystem != null) GameTools.SetStartColor(primarySystem, NGUITools.GammaToLinearSpace(primary));
			if (secondarySystem != null) GameTools.SetStartColor(secondarySystem, NGUITools.GammaToLinearSpace(secondary));
			if (glowSystem != null) GameTools.SetStartColor(glowSystem, NGUITools.GammaToLinearSpace(glow));
			
			if (lightSource != null)
			{
				Color lightColor = Color.Lerp(Color.Lerp(primaryColor, secondaryColor, 0.5f), Color.white, 0.35f);
				lightSource.color = NGUITools.GammaToLinearSpace(lightColor);
			}

			if (!mActive)
			{
				if (primarySystem != null) GameTools.SetEmission(primarySystem, true);
				if (secondarySystem != null) GameTools.SetEmission(secondarySystem, true);
				if (glowSystem != null) GameTools.SetEmission(glowSystem, true);
				mActive = true;
			}
			mActive = true;
		}

		if (lightSource != null)
		{
			// Moves at 12 intensity units per second; with a stored intensity of 2 at full
			// emission, the light goes from 0 to 2 in about a sixth of a second.
			lightSource.intensity = Mathf.MoveTowards(lightSource.intensity, emission * mStartingIntensity, Time.deltaTime * 12f);
			lightSource.enabled = (lightSource.intensity > 0.01f);
		}
	}
}

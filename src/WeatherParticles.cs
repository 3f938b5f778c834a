using UnityEngine;

/// <summary>
/// Particles of one kind of weather (rain, snow, sand, fog, or a biome's ambient effect) on the same object as
/// their particle system. Weather and WeatherEffect set the alpha each frame and call DoUpdate: the emission
/// follows the alpha, so the weather thickens and thins out instead of popping in and out.
/// </summary>

[RequireComponent(typeof(ParticleSystem))]
public class WeatherParticles : MonoBehaviour
{
	/// <summary>
	/// Strength of the effect: 0 emits nothing, 1 emits at the system's own rate.
	/// </summary>

	[System.NonSerialized] public float alpha = 0f;

	/// <summary>
	/// Whether the particles may show at all (the enhanced ambience option). When they may not, the ones already
	/// emitted are cleared too.
	/// </summary>

	[System.NonSerialized] public bool shouldBeVisible = true;

	[System.NonSerialized] ParticleSystem mSystem;
	[System.NonSerialized] float mRate;

	/// <summary>
	/// Apply the alpha to the particle system, playing or stopping it (and its children, if asked) as needed.
	/// </summary>

	public void DoUpdate (bool withChildren)
	{
		if (mSystem == null)
		{
			mSystem = GetComponent<ParticleSystem>();
			// The authored rate is what full strength emits.
			mRate = mSystem.emission.rateOverTime.constant;
		}

		var emission = mSystem.emission;
		emission.rateOverTime = mRate * Mathf.Clamp01(alpha);

		if (!shouldBeVisible)
		{
			if (mSystem.isPlaying || mSystem.particleCount != 0)
				mSystem.Stop(withChildren, ParticleSystemStopBehavior.StopEmittingAndClear);
		}
		else if (alpha > 0.001f)
		{
			if (!mSystem.isPlaying) mSystem.Play(withChildren);
		}
		// Particles already in the air finish their fall
		else if (mSystem.isPlaying) mSystem.Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
	}
}

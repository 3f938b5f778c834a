/*
 * Scales a particle system's start colour alpha every frame by a value computed from its position
 * and fadeRange, or taken from a linked light. It plays the system while that alpha is visible and
 * stops emission once it falls to near zero.
 */
using UnityEngine;

/// <summary>
/// Fade out particles when they get close to the player.
/// </summary>

[RequireComponent(typeof(ParticleSystem))]
public class FadingParticleSystem : MonoBehaviour
{
	[Tooltip("If specified, the light's alpha will be used instead of calculating the alpha based on the fade range")]
	public GlowingLight glowingLight;
	[MinMaxRange(50f, 250f)]
	public Vector2 fadeRange = new Vector2(100f, 150f);
	[System.NonSerialized] public float targetAlpha = 1f;

	Transform mTrans;
	ParticleSystem mSys;
	Color mColor;

	void Awake ()
	{
		mTrans = transform;
		mSys = GetComponent<ParticleSystem>();
		// Base start colour is captured once, so each frame scales from it instead of compounding
		// the previous frame's alpha.
		mColor = mSys.main.startColor.color;
	}

	void Update ()
	{
		// targetAlpha only multiplies the computed intensity; a linked light's alpha is used
		// unchanged.
		float alpha = (glowingLight != null) ? glowingLight.alpha : GlowingLight.CalculateIntensity(mTrans.position, fadeRange.x, fadeRange.y) * targetAlpha;

		if (alpha > 0.001f)
		{
			var col = mColor;
			col.a *= alpha;
			GameTools.SetStartColor(mSys, col);
			if (!mSys.isPlaying) mSys.Play();
		}
		else if (mSys.isPlaying)
		{
			// StopEmitting lets particles already alive finish rather than clearing them.
			mSys.Stop(true, ParticleSystemStopBehavior.StopEmitting);
		}
	}
}

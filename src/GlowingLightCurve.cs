using UnityEngine;
using TNet;

/// <summary>
/// Version of the glowing light that uses a curve to adjust the flame's light.
/// </summary>

[RequireComponent(typeof(Light))]
public class GlowingLightCurve : GlowingLight
{
	public AnimationCurve lightCurve;
	public float curveEffect = 1f;
	public float animationSpeed = 1f;
	public bool loop = true;

	float mStartTime;
	float mSpeedAdjustment = 1f;

	/// <summary>
	/// Start the lights animation.
	/// </summary>

	public override void OnStart ()
	{
		// A non-positive speed would never move along the curve, so it is set to a small positive
		// value.
		if (animationSpeed <= 0f) animationSpeed = 0.001f;
		mStartTime = Time.time;
		// A random ±10% speed keeps nearby flames out of step.
		mSpeedAdjustment = Random.Range(0.9f, 1.1f);
		base.OnStart();
	}

	/// <summary>
	/// Intensity curve affects this light's intensity.
	/// </summary>

	protected override float baseIntensity
	{
		get
		{
			float time = Time.time;
			float delta = time - mStartTime;
			float val = delta * animationSpeed * mSpeedAdjustment;

			if (val > 1f)
			{
				val = 1f;
				// When looping, the timer restarts after the curve reaches its end; otherwise it
				// stays at the last curve value.
				if (loop) mStartTime = time;
			}
			// curveEffect 0 ignores the curve; 1 uses it fully.
			return Mathf.Lerp(1f, lightCurve.Evaluate(val), curveEffect) * (base.baseIntensity);
		}
	}
}

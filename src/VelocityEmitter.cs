/*
 * Fades a particle system's emission in and out with the forward speed of its parent vehicle.
 * Awake saves the start color, zeroes its alpha and stops emission. Each FixedUpdate then turns
 * the speed into a 0–1 fraction, maps it through velocityRange onto the start color's alpha, and
 * plays or stops the system when that alpha crosses 0.01.
 */
using UnityEngine;

/// <summary>
/// Particle emitter that changes its out put based on how fast the vehicle it's attached to is going.
/// </summary>

[RequireComponent(typeof(ParticleSystem))]
public class VelocityEmitter : MonoBehaviour
{
	public bool includeChildren = false;

	[MinMaxRange(0f, 1f)]
	[Tooltip("Min-max range for vehicular movement velocity for particle emission")]
	public Vector2 velocityRange = new Vector2(0.3f, 1f);

	[Tooltip("Whether to emit when moving forward")]
	public bool onForward = true;

	[Tooltip("Whether to emit when moving in reverse")]
	public bool onReverse = true;

	[Range(0f, 20f)]
	[Tooltip("If set, this value will be used as the maximum velocity instead of the vehicle's maximum velocity")]
	public float maxVelocity = 10f;

	ParticleSystem mSys;
	Color mBaseColor;
	ParticleSystem.MainModule mMain;
	Vehicle mVehicle;
	bool mActive = false;
	bool mStarted = false;

	void Awake ()
	{
		mSys = GetComponent<ParticleSystem>();
		mMain = mSys.main;
		mBaseColor = mMain.startColor.color;
		Color col = mBaseColor;
		col.a = 0f;
		mMain.startColor = col;
		mSys.Stop(includeChildren, ParticleSystemStopBehavior.StopEmitting);
		mActive = false;
	}

	void FixedUpdate ()
	{
		if (!mStarted)
		{
			mStarted = true;
			mVehicle = GetComponentInParent<Vehicle>();
		}

		// With maxVelocity 10 and forwardVelocity 6.5 this gives 0.65; a zero maxVelocity falls
		// back to the vehicle's relative forward velocity.
		float vel = mVehicle != null ?
			(maxVelocity != 0f ? Mathf.Clamp(mVehicle.forwardVelocity / maxVelocity, -1f, 1f) : mVehicle.relativeForwardVelocity) : 0f;

		if (vel < 0f && !onReverse) vel = 0f;
		if (vel > 0f && !onForward) vel = 0f;
		if (vel < 0f) vel = -vel;

		float range = velocityRange.y - velocityRange.x;

		if (range > 0f)
		{
			// Example: 0.65 in the range 0.3–1 gives (0.65-0.3)/0.7 = 0.5, halving the base alpha;
			// an empty range skips every update.
			float rate = Mathf.Clamp01((vel - velocityRange.x) / range);
			Color col = mBaseColor;
			col.a *= rate;
			mMain.startColor = col;

			if (col.a > 0.01f)
			{
				if (!mActive)
				{
					mActive = true;
					mSys.Play(includeChildren);
				}
			}
			else if (mActive)
			{
				mActive = false;
				mSys.Stop(includeChildren, ParticleSystemStopBehavior.StopEmitting);
			}
		}
	}
}

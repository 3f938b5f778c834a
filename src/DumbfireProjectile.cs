using UnityEngine;

/// <summary>
/// Dumbfire projectile is a very simple projectile that has turbulence, doesn't require
/// a weapon to update it's position, but can be extended to do more if needed.
/// </summary>

[RequireComponent(typeof(Rigidbody))]			// Ballistic projectiles are rigidbody driven
[RequireComponent(typeof(AffectedByFloatingOrigin))]
public class DumbfireProjectile : BallisticProjectile
{
	[Tooltip("Missiles should face along the velocity vector. Cannonballs don't have to.")]
	public bool faceAlongVelocity = true;

	/// <summary>
	/// Speed this particle should be going at.
	/// </summary>

	[System.NonSerialized] public float idealVelocity = 200f;

	/// <summary>
	/// Simulate some missile turbulence.
	/// </summary>

	void AddTurbulence (float mass, float delta, float force = 150f)
	{
		// Turbulence is scaled by mass and timestep, so lateral acceleration stays the same
		// whatever the projectile weighs.
		force *= mass * delta;
		mRb.AddRelativeForce(Mathf.Sin(Time.time * 0.25f) * randVector.x * force, Mathf.Cos(Time.time * 0.25f) * randVector.y * force, 0f);
	}

	/// <summary>
	/// Update the rotation of the missile to face along its velocity vector.
	/// </summary>

	protected override void FixedUpdate ()
	{
		base.FixedUpdate();
		if (!mIsActive) return;

		float mass = mRb.mass;
		float delta = Time.deltaTime;

		AddTurbulence(mass, delta, 150f);

		if (faceAlongVelocity)
		{
			Vector3 dir = mRb.velocity;
			float mag = dir.magnitude;

			// Near-zero velocity has no usable direction, so the current forward is kept to avoid
			// a zero-vector LookRotation.
			if (mag < 0.001f)
			{
				dir = mTrans.forward;
				mag = 1f;
			}

			// The turn rate is capped at 30 degrees per second.
			mRb.MoveRotation(Quaternion.RotateTowards(mRb.rotation, Quaternion.LookRotation(dir / mag), delta * 30f));
		}
	}
}

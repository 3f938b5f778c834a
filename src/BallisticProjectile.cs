using UnityEngine;

/// <summary>
/// Script responsible for controlling bullet trajectories and destruction.
/// </summary>

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(AffectedByFloatingOrigin))]
public class BallisticProjectile : Projectile
{
	[Tooltip("Maximum lifetime in seconds before self-destruct")]
	public float maxLifetime = 6f;

	/// <summary>
	/// Rigidbody is used to keep the bullet going in the right direction and to estimate its velocity.
	/// </summary>

	protected Rigidbody mRb;
	protected Collider mCol;
	protected TNet.List<Collider> mOverlap;

	protected float mSpawnTime;
	protected float mDestroyTime;

	/// <summary>
	/// Expose the Rigidbody component.
	/// </summary>

	public Rigidbody rb { get { return mRb; } }

	/// <summary>
	/// Cache the collider and rigidbody components.
	/// </summary>

	protected override void Awake ()
	{
		base.Awake();
		mCol = GetComponentInChildren<Collider>();
		mRb = GetComponent<Rigidbody>();
	}

	/// <summary>
	/// Because bullets are re-used, the Launch function gets called when the bullet gets put to use.
	/// </summary>

	public override void Launch (Vector3 vel, float velocity)
	{
		base.Launch(vel, velocity);
		
		mSpawnTime = Time.time;
		// For example, launched at Time.time 10 with maxLifetime 6, the bullet expires at 16.
		mDestroyTime = mSpawnTime + maxLifetime;

		if (mCol != null)
		{
			mCol.enabled = true;

			var cols = GameTools.GetColliders(turret.entity, false);

			if (cols != null && cols.Count != 0)
			{
				// The list is reused across launches and cleared first, so colliders from an
				// earlier owner are not restored later.
				if (mOverlap == null) mOverlap = new TNet.List<Collider>();
				else mOverlap.Clear();

				foreach (var c in cols)
				{
					mOverlap.Add(c);
					// Stops the bullet from hitting the vehicle that fired it.
					Physics.IgnoreCollision(mCol, c, true);
				}
			}
		}

		// Reset the velocity
		mRb.mass = 0.0001f;
		mRb.isKinematic = false;
		mRb.velocity = mVelocity;
		mRb.angularVelocity = Vector3.zero;

		if (hyperVelocity)
		{
			hyperVelocity = false;
		}
	}

	/// <summary>
	/// Explode and register a hit on whatever it is that the bullet hit.
	/// </summary>

	protected override void Explode (GameObject targetGO, Rigidbody targetRB, Vector3 pos, Vector3 normal, VehicleShieldTurret shield = null, bool informOthers = true)
	{
		if (mIsActive)
		{
			if (mCol != null)
			{
				if (mOverlap != null)
				{
					// Collisions are restored only for colliders that still exist and are enabled.
					foreach (var c in mOverlap)
					{
						if (c != null && c.enabled)
						{
							Physics.IgnoreCollision(mCol, c, false);
						}
					}
					mOverlap.Clear();
				}
				mCol.enabled = false;
			}
			// Kinematic keeps physics from moving the bullet after it has exploded.
			mRb.isKinematic = true;

			base.Explode(targetGO, targetRB, pos, normal, shield, informOthers);
		}
	}

	/// <summary>
	/// Explode on hit detection.
	/// </summary>

	void OnCollisionEnter (Collision col)
	{
		Vector3 lastTransformPosition = mTrans.position;
		
		if (!ExplodeFromRaycast(lastTransformPosition))
		{
			// If the raycast found nothing, the position is put back so the explosion uses where
			// the bullet was when contact fired.
			mTrans.position = lastTransformPosition;
			Vector3 point = col.contacts[0].point;
			this.Explode(col.collider.gameObject, col.rigidbody, point, col.contacts[0].normal);
		}
	}

	/// <summary>
	/// Explode on trigger detection.
	/// </summary>

	void OnTriggerEnter (Collider col)
	{
		Vector3 lastTransformPosition = mTrans.position;

		// Ignore point defense triggers when avoiding them or when they belong to an enemy projectile
		if (col.CompareTag("PD"))
		{
			if (avoidPDC) return;
			Projectile proj = col.GetComponentInParent<Projectile>();
			if (proj != null && GameFaction.GetReaction(proj.faction, this.faction) == GameFaction.Reaction.Enemy) return;
		}

		if (!ExplodeFromRaycast(lastTransformPosition))
		{
			mTrans.position = lastTransformPosition;
			Vector3 vel = mRb.velocity;
			// Falls back to up when the bullet is still, since a zero velocity has no direction.
			this.Explode(col.gameObject, col.attachedRigidbody, lastTransformPosition, (vel.sqrMagnitude > 0f) ? vel.normalized : Vector3.up);
		}
	}

	/// <summary>
	/// Update the light source.
	/// </summary>

	protected override void Update ()
	{
		if (lightSource != null) UpdateLight();
	}

	/// <summary>
	/// Update the bullet's position and do the ray trace to look for close by surfaces.
	/// </summary>

	protected virtual void FixedUpdate ()
	{
		if (mIsActive)
		{
			var trans = mTrans.position;

			// The raycast is checked first, then minimum height, then lifetime; the last two
			// explode without informing others.
			if (!ExplodeFromRaycast(trans))
			{
				if (turret && trans.y < turret.attachmentPoint.minActiveHeight)
				{
					Explode(null, null, trans, Vector3.up, null, false);
				}
				else if (mDestroyTime < Time.time)
				{
					Explode(null, null, trans, mTrans.forward, null, false);
				}
			}
		}
	}
}

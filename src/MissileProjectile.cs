using UnityEngine;
using TNet;
using System;

/// <summary>
/// Missile projectiles can self-track, miss, and expire after a certain period of time.
/// </summary>

[RequireComponent(typeof(Rigidbody), typeof(AffectedByFloatingOrigin))]
public class MissileProjectile : BallisticProjectile
{
	public static TNet.List<MissileProjectile> list = new TNet.List<MissileProjectile>();

	/// <summary>
	/// Whether the missile is tracking its target or flying straight (false).
	/// This property is set by the turret.
	/// </summary>

	[System.NonSerialized]
	public bool isGuided = false;

	[Tooltip("Distance at which the missile engages its self-tracking target correction (only used if the missile is not being actively guided)")]
	public float selfTrackingRange = 20f;

	protected Vector3D mGuidedTarget;
	protected bool mHasTargetPos = false;

	/// <summary>
	/// The ideal velocity of the projectile based on what it's packed with.
	/// </summary>

	[System.NonSerialized] public float idealVelocity = 200f;
	
	/// <summary>
	/// Find an existing proejctile with the specified unique ID.
	/// </summary>

	static public MissileProjectile Find (ulong id)
	{
		// ID 0 never matches; only active missiles are returned.
		if (id != 0)
		{
			for (int i = 0; i < list.size; ++i)
			{
				MissileProjectile b = list.buffer[i];
				if (b.projectileID == id && b.mIsActive)
					return b;
			}
		}
		return null;
	}

	protected override void OnEnable () { base.OnEnable(); list.Add(this); }
	protected override void OnDisable () { base.OnDisable(); list.Remove(this); }

	/// <summary>
	/// World-space position at which the projectile should be guiding to, set by the targeting turrets.
	/// </summary>

	public Vector3 targetPos
	{
		get
		{
			// The target is stored in absolute coordinates so it stays fixed when the floating
			// origin shifts; the getter converts back to the current local space.
			return mGuidedTarget - FloatingOrigin.positionOffset;
		}
		set
		{
			mGuidedTarget = FloatingOrigin.positionOffset + value;
			mHasTargetPos = true;
		}
	}

	/// <summary>
	/// Custom firing logic is here.
	/// </summary>

	public override void Launch (Vector3 vel, float velocity)
	{
		// Gravity is turned off before the base launch so guided flight is not pulled down.
		mRb.useGravity = false;
		base.Launch(vel, velocity);
	}

	/// <summary>
	/// It's best to do the missile logic in FixedUpdate.
	/// </summary>

	protected override void FixedUpdate()
	{
		base.FixedUpdate();
		if (!mIsActive) return;

		var posWS = mTrans.position;
		var forward = mTrans.forward;

		// Without a turret both values are 1000, so the miss check compares 1000 against 1250 and
		// never triggers.
		float dist = (turret != null) ? Vector3.Distance(turret.trans.position, posWS) : 1000f;
		float rng = (turret != null) ? turret.finalRange : 1000f;

		// 25% over max turret range is the "miss" part
		if (dist > rng * 1.25f)
		{
			Explode(null, null, posWS, forward, null, true);
			return;
		}

		float delta = Time.deltaTime;
		Vector3 guidedPos = mGuidedTarget - FloatingOrigin.positionOffset;
		Vector3 vel = mRb.velocity;
		float curVel = vel.magnitude;
		bool useGuidance = false;

		// If the velocity is too small, base it on whatever rotation the missile is at
		if (curVel < 0.001f)
		{
			vel = forward;
			curVel = 1f;
		}

		if (turret != null)
		{
			bool avoidingPDC = false;
			// Only bit 0 of the jammed status is used.
			int jammed = (SensorJammer.GetJammedStatus(turret.entity, posWS) & 1);

			if (!avoidPDC && ExplosionPD.list.size > 0)
			{
				// Since PDC ignores missiles outside of the mine condition, let's limit the ability for them to be seen/avoided.
				// Jamming will improve the distance, to make them slightly better at avoiding missiles.
				float prevSqrDist = (jammed == 0) ? 900f : 1600f;

				for (int i = 0; i < ExplosionPD.list.size; ++i)
				{
					ExplosionPD pd = ExplosionPD.list.buffer[i];
					if (!pd.isValid || !pd.attractMissiles) continue;

					// We don't want to run away from our defenses
					if (GameFaction.GetReaction(faction, pd.faction) == GameFaction.Reaction.Friendly) continue;
					
					float sqrDist = Vector3.SqrMagnitude(pd.pos - posWS);

					if (sqrDist < prevSqrDist)
					{
						avoidingPDC = true;
						guidedPos = pd.pos;
						prevSqrDist = sqrDist;
						useGuidance = true;
					}
				}
			}

			if (!avoidingPDC)
			{
				// Active guidance (two-way communication link)
				if (isGuided && dist < rng && turret.isActivePoweredAndFunctional && jammed == 0)
				{
					Rigidbody targetRb = turret.targetLock;

					var guidedPosVS = turret.aimTarget;
					var toGuidedPos = guidedPosVS - posWS;
					float guideMag = toGuidedPos.magnitude;

					if (guideMag != 0f)
					{
						if (targetRb != null)
							guidedPosVS += targetRb.velocity * (guideMag / curVel);

						// Overwrites the stored target so later frames keep steering toward the
						// last guided point even if guidance drops.
						mGuidedTarget = FloatingOrigin.positionOffset + guidedPosVS;
						guidedPos = guidedPosVS;
						useGuidance = true;
					}
				}
				// Passive self-tracking (one-way communication primarily)
				else if (selfTrackingRange > 0f)
				{
					var entity = turret.entity;

					if (entity != null)
					{
						var threats = entity.threatList;

						if (threats != null)
						{
							ControllableEntity threatVeh = null;
							Vector3 threatSpot = Vector3.zero;
							// Starts at the squared tracking range so only closer threats are
							// chosen; the nearest one in front of the missile wins.
							float prevRangeSqr = selfTrackingRange * selfTrackingRange;

							for (int i = 0; i < threats.size; ++i)
							{
								var threat = threats.buffer[i];
								var threatEnt = threat.vehicle;

								if (threatEnt == null || !threatEnt.isActive) continue;

								// Always track larger targets
								if (threatEnt is Vehicle || threatEnt.aimTargets.size == 0)
								{
									Vector3 threatPos = threatEnt.rb.worldCenterOfMass;
									// Threats behind the missile are skipped.
									if (Vector3.Dot((threatPos - posWS).normalized, forward) < 0f) continue;
									float sqrDist = Vector3.SqrMagnitude(threatPos - posWS);

									if (sqrDist < prevRangeSqr)
									{
										threatSpot = threatPos;
										prevRangeSqr = sqrDist;
										threatVeh = threatEnt;
									}
								}
								else
								{
									// Smaller targets that have aim targets are tracked only by
									// their primary points.
									for (int b = 0; b < threatEnt.aimTargets.size; ++b)
									{
										var threatTarg = threatEnt.aimTargets.buffer[b];
										if (!threatTarg.primary) continue;

										Vector3 threatPos = threatTarg.position;
										if (Vector3.Dot((threatPos - posWS).normalized, forward) < 0f) continue;
										float sqrDist = Vector3.SqrMagnitude(threatPos - posWS);

										if (sqrDist < prevRangeSqr)
										{
											threatSpot = threatPos;
											prevRangeSqr = sqrDist;
											threatVeh = threatEnt;
										}
									}
								}
							}

							if (threatVeh != null)
							{
								// Redirect the missile at the threat
								float val = rb.velocity.magnitude;

								if (val > 0f)
								{
									Rigidbody targetRb = threatVeh.rb;

									if (targetRb != null && !targetRb.isKinematic)
									{
										// Fastest possible interception
										float lifetime = Vector3.Distance(threatSpot, rb.position);
										// Kinematic targets get no lead.
										threatSpot += targetRb.velocity * (lifetime / val);
									}
								}
								guidedPos = threatSpot;
								useGuidance = true;
							}
						}
					}
				}
			}
		}

		// Decide how to rotate
		Vector3 towardsFinish = guidedPos - posWS;

		// Without fresh guidance, the missile turns toward a stored target only while that target
		// is ahead.
		if (useGuidance || (mHasTargetPos && Vector3.Dot(towardsFinish, forward) > 0f))
		{
			float finishMag = towardsFinish.magnitude;

			if (finishMag != 0f)
			{
				// Turns at up to 60 degrees per second toward the target, or 30 per second toward
				// the velocity when unguided.
				mRb.MoveRotation(Quaternion.RotateTowards(
					mRb.rotation, Quaternion.LookRotation(towardsFinish), delta * 60f));
			}
		}
		else
		{
			// Not actively guided -- try to follow whatever direction the missile is currently traveling on
			mRb.MoveRotation(Quaternion.RotateTowards(
				mRb.rotation, Quaternion.LookRotation(vel), delta * 30f));
		}

		Vector3 local = mTrans.InverseTransformVector(vel);
		float forwardVel = Vector3.Project(vel, forward).magnitude;
		// Motion going backwards counts as zero forward speed, giving full thrust.
		if (Vector3.Dot(forward, vel) < 0f) forwardVel = 0f;
		// Example: idealVelocity 200 and forward speed 150 gives a boost of 0.25.
		float motorBoost = (forwardVel < idealVelocity) ? ((idealVelocity - forwardVel) / idealVelocity) : 0f; // 0-1, closer to 0 = weaker boost

		float mass = mRb.mass * delta;
		// Lateral damping ramps up linearly over the first second after spawn.
		float power = mass * 500f * Mathf.Clamp01(Time.time - mSpawnTime);

		// Cancels sideways and vertical local velocity and thrusts forward by the boost.
		mRb.AddRelativeForce(-local.x * power, -local.y * power, motorBoost * mass * 2000f);
	}
}

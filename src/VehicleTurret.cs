using System;
using UnityEngine;
using UnityEngine.Serialization;
using TNet;

/// <summary>
/// Common class for all weapons that have a turret-like nature. Such weapons should inherit from this class.
/// </summary>

public class VehicleTurret : VehiclePart
{
	[DoNotObfuscate]
	public enum TargetType { BasedOnWeapon, Enemy, Ally, FollowTarget, AheadOfTarget }

	[Header("Turret")]
	[Tooltip("Range of this weapon")]
	public float maxRange = 100f;

	[Tooltip("When controlled by AI, this determines what the AI will aim at")]
	public TargetType targetType = TargetType.BasedOnWeapon;
	[Tooltip("Simplified target means aim at the target directly, without using aiming points. Useful for a shield. Bad for weapons.")]
	public bool simplifiedTarget = false;
	[FormerlySerializedAs("builtInAWGS")]
	[Tooltip("Whether the weapon acts as if there is an computer module installed that will perform velocity compensation calculations")]
	public bool builtInComputer = false;
	[Tooltip("Guided turrets can fire their projectiles into the air without having to fully aim at the target")]
	public bool isGuided = false;
	[Range(0f, 10f)]
	[Tooltip("Allowed angle deviation between the barrel's direction and the direction to target which still allows to hit the target dead-on.")]
	public float snapAngle = 0f;
	[Tooltip("If true, then this weapon is able to target incoming missiles and shoot them down")]
	public bool canTargetMissiles = false;

	[Tooltip("How quickly the turret is able to turn per second in degrees")]
	public float turnRate = 120f;
	[Tooltip("Limit on how far the turret can turn in degrees (min pitch, max pitch, yaw range)")]
	public Vector3 turnRange = new Vector3(-10f, 45f, 180f);
	[Tooltip("Weapons need to do raycast checks to ensure that the target will be hit. Non-weapons such as shields don't have to.")]
	public bool raycastChecks = true;

	[Tooltip("Part of the turret that turns left/right")]
	public Transform turretYaw;
	[Tooltip("Part of the turret that aims up and down")]
	public Transform turretPitch;
	[Tooltip("Point from which the turret will perform its visibility checks")]
	public Transform sensorPoint;

	[Tooltip("If 'true' the turret will perform its own basic auto-aiming on nearby targets")]
	public bool autoAim = true;

	[NonSerialized]
	[Tooltip("If set to 'false', then the aim target will not be cleared automatically. This is ideal if the aim target is set manually.")]
	public bool autoClearTarget = true;

	[Tooltip("Auto-adjustable sound used when the turret is turning")]
	public AutoAdjustable turnSound;

	protected ControllableEntity mCV;
	protected Vector3D mAimTarget;
	protected Projectile mAimProjectile;
	protected Vector3D mSentAim = Vector3D.zero;
	protected float mLastSend = 0f;
	protected FactionObject mAimObject;
	protected Rigidbody mTargetLock;
	protected int mTargetLockType;
	protected float mCurrentAngle = 0f;
	protected LayerMask mSensorMask = (LayerMask)0;
	protected Vector3 mForwardAim;
	protected bool mOffsetCenterOfMass = false;
	protected bool mFlip = false;
	protected float mNextWarning = 0f;
	protected float mMinAngle = 0f;

	protected bool mCombatAI = true;
	protected bool mTargetParts = false;

	[NonSerialized] protected bool mControlledByAI = false;

	[NonSerialized] protected float mFinalSpeed = 1f;
	[NonSerialized] static RaycastHit mDummy;

	protected float mTargetLockTime;
	protected float mDirectionalRot;
	protected float mNextLockedUpdate;

	const float updateInterval = 0.25f;

	public virtual float finalRange
	{
		get
		{
			var ent = entity;
			if (ent == null) ent = ControllableEntity.mine;
			if (ent == null) return maxRange * Weather.visibility;

			float max = maxRange * ent.moddedWeaponRangeMult;
			// Range after the entity multiplier is capped at 110 before weather visibility scales
			// it.
			if (max > 110f) max = 110f;
			return max * Weather.visibility;
		}
	}

	public virtual Vector2 idealRange
	{
		get
		{
			// Example: a final range of 100 gives an ideal band of 85..95; anything below 25 gives
			// the floor band 10..20.
			float r = finalRange - 5f;
			if (r < 20f) r = 20f;
			return new Vector2(r - 10f, r);
		}
	}

	/// <summary>
	/// How effective this weapon is for the player, relative to everyone else.
	/// </summary>

	public float playerEffectivenessBoost
	{
		get
		{
			var ap = attachmentPoint;
			return (ap != null) ? ap.CalculatePlayerBoost() : 1f;
		}
	}

	[DoNotObfuscate] protected bool isControlledByMe { get { return (entity != null) && entity.isControlledByMe; } }
	[DoNotObfuscate] protected bool canSetAngle { get { return isGuided && (entity != null) && entity.isControlledByMe; } }

	[DoNotObfuscate] protected bool showCombatAI	{ get { return (entity != null) && entity.isControlledByMe && entity.combatComputer; } }

	[GameOption, Validator("showCombatAI"), GameTooltip("combatAIInfo")]
	public bool combatAI
	{
		get { return mCombatAI; }
		set { if (mCombatAI != value) { mCombatAI = value; Set("ai", value); } }
	}

	[GameOption, Validator("showTP"), GameTooltip("shouldTPInfo")]
	protected virtual bool shouldTargetParts
	{
		get { return mTargetParts; }
		set { if (mTargetParts != value) { mTargetParts = value; Set("tp", value); } }
	}

	[DoNotObfuscate] protected bool showTP	{ get { return showCombatAI && isAccurate; } }
	protected virtual bool isAccurate { get { return false; } }

	[GameOption, Validator("canSetAngle"), OnUpdate("ShowAngle"), Clamp(0f, 1f), Steps(21)]
	public float minAngle
	{
		get { return mMinAngle; }
		set { if (mMinAngle != value) { mMinAngle = value; Set("angle", value); } }
	}

	/// <summary>
	/// Show the current yaw arc of the weapon.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void ShowAngle (GameOption opt)
	{
		Transform child = opt.uiComponent.transform.Find("Text");
		if (child == null) return;

		UILabel lbl = child.GetComponent<UILabel>();
		if (lbl == null) return;

		lbl.text = NGUIMath.Lerp(turnRange.x, turnRange.y, mMinAngle).ToString("N0") + "[sup]o[/sup]";
	}

	public virtual bool hasRequiredResources { get { return true; } }

	public override bool GetActiveState (ControllableEntity v, VehicleAttachmentPoint ap)
	{
		bool ai = v.isAIControlled;
		if (ai && !hasRequiredResources) return false;

		// Check a point half a meter above the weapon -- this is the active area
		Transform t = trans;
		return GetActiveStateCommon(v, ap, t.position + t.up * 0.5f, ai);
	}

	/// <summary>
	/// Common activity check, shared by weapon and non-weapon vehicle parts.
	/// </summary>

	protected bool GetActiveStateCommon (ControllableEntity v, VehicleAttachmentPoint ap, Vector3 checkPoint, bool ai)
	{
		// A part is only active above the mount's minimum height and while the vehicle isn't
		// upside down.
		if (checkPoint.y > ap.minActiveHeight && Vector3.Dot(v.trans.up, Game.upDirection) > 0f)
		{
			if (activeState == ActiveState.AlwaysActive) return true;

			if (!ai) return ap.player != null;

			if (!v.turretsAreActive) return false;

			if (targetType == TargetType.FollowTarget || targetType == TargetType.AheadOfTarget)
			{
				Vehicle slave = v as Vehicle;
				return (slave != null) && (slave.followTarget != null);
			}
			else if (v.combatRole != ControllableEntity.CombatRole.Passive && targetType == TargetType.Enemy)
			{
				return v.isInCombat;
			}
			else if (targetType == TargetType.Ally)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The turret's own entity counts as no target; ClearTarget aims relative to it.
	/// </summary>
	public FactionObject aimObject { get { return (mAimObject == entity) ? null : mAimObject; } }
	public Rigidbody targetLock { get { return mTargetLock; } }
	public bool willHitTarget
	{
		get
		{
			if (mTargetLock == null) return false;

			Rigidbody rb = (mAimObject != null) ? mAimObject.GetComponent<Rigidbody>() : null;
			return (mTargetLock == rb);
		}
	}

	/// <summary>
	/// Root transform used for coordinate-system transformations.
	/// </summary>

	public Transform rootTransform
	{
		get
		{
			var ent = entity;
			return (ent != null) ? ent.trans : base.transform;
		}
	}

	public Vector3 aimTarget
	{
		get
		{
			Transform t = null;
			if (mAimObject != null) t = mAimObject.trans;
			else if (mAimProjectile != null) t = mAimProjectile.trans;
			// A position relative to the target object or projectile follows it as it moves;
			// otherwise the stored absolute position is shifted back by the floating origin offset
			// to get world space.
			return (t != null) ? t.TransformPoint((Vector3)mAimTarget) : (Vector3)(mAimTarget - FloatingOrigin.positionOffset);
		}
	}

	public virtual Vector3 firingTarget { get { return aimTarget; } }

	protected Vector3 firingOffset
	{
		get
		{
			if (snapAngle > 0f) return Vector3.zero;
			Transform ft = firingTransform;
			Transform pt = (turretPitch != null) ? turretPitch : turretYaw;
			return (ft != pt) ? ft.position - pt.position : Vector3.zero;
		}
	}

	public virtual Transform firingTransform { get { return (turretPitch != null) ? turretPitch : turretYaw; } }
	public Vector3 firingPoint { get { return firingTransform.position; } }
	public Vector3 firingDirection { get { return firingTransform.forward; } }

	[GameOption(50), Validator("canShowAltPos")]
	public bool alternatePos
	{
		get { return mAP != null && mAP.alternatePos; }
		set { if (mAP != null) mAP.alternatePos = value; }
	}

	[DoNotObfuscate] protected bool canShowAltPos	{ get { return entity != null && entity.isControlledByMe && mAP != null && mAP.moveTween != null; } }

	[GameOption(50), DoNotObfuscate, Validator("canFlip")]
	public bool flipRotation
	{
		get { return mFlip; }
		set { if (mFlip != value) { mFlip = value; Set("flip", value); } }
	}

	[DoNotObfuscate] protected bool canFlip	{ get { return isControlledByMe && mAP != null && mAP.yawArc >= 180f; } }

	/// <summary>
	/// Restore the saved turret settings.
	/// </summary>

	public override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			mFlip = this.Get<bool>("flip", false);
			mMinAngle = this.Get<float>("angle", 0f);
			mCombatAI = this.Get<bool>("ai", true);
			// The current value of shouldTargetParts is the default when nothing is saved.
			mTargetParts = this.Get<bool>("tp", shouldTargetParts);
		}
	}

	public override Vector3 worldCenterOfMass
	{
		get
		{
			if (turretPitch != null) return turretPitch.TransformPoint(centerOfMass);
			if (turretYaw != null) return turretYaw.TransformPoint(centerOfMass);
			return base.worldCenterOfMass;
		}
	}

	/// <summary>
	/// Cache the refs.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();

		ControllableEntity ent = entity;
		if (ent == null) return;
		mCV = ent;

		// The forward aim is stored 1000 units out in vehicle space, so ClearTarget points the
		// barrel far down its resting direction.
		mForwardAim = ent.trans.InverseTransformDirection(mTrans.forward * 1000f);

		// A restored or received aim is kept; only a turret with no aim yet is set to its resting
		// direction.
		if (mAimTarget.sqrMagnitude == 0)
		{
			mSentAim = (Vector3D)(mFlip ? -mForwardAim : mForwardAim);
			mAimObject = null;
			mLastSend = Time.time;
			mAimTarget = mSentAim;
		}

		if (mSensorMask == 0) mSensorMask = LayerMask.GetMask("Terrain");

		// Missile defence needs a 0.1 s scan; other turrets use 0.25 s. The random first delay
		// spreads turrets across frames.
		if (canTargetMissiles) InvokeRepeating("InfrequentUpdate", UnityEngine.Random.Range(0.001f, 0.1f), 0.1f);
		else InvokeRepeating("InfrequentUpdate", UnityEngine.Random.Range(0.001f, updateInterval), updateInterval);

		// Only a horizontal offset of the centre of mass changes the vehicle's balance when the
		// turret turns.
		mOffsetCenterOfMass = Mathf.Abs(centerOfMass.x) > 0.01f || Mathf.Abs(centerOfMass.z) > 0.01f;
	}

	/// <summary>
	/// Ensure that the turret doesn't shoot at some random point when the loading screen gets hidden.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void InfrequentUpdate ()
	{
		if (!isMine || !tno.canSend || UILoadingScreen.isVisible) return;

		if (isActivePoweredAndFunctional)
		{
			if (autoAim) AutoAim();
		}
		else if (!isActive)
		{
			if (isFunctional) ClearTarget();
			else FreezeAim();
		}
	}

	/// <summary>
	/// Set the aim at the specified position on the ground.
	/// </summary>

	public void SetTarget (Vector3 pos)
	{
		SetTargetCommon(null, null, FloatingOrigin.positionOffset + pos);
	}

	/// <summary>
	/// Set the aim at the specified position on the ground (absolute).
	/// </summary>

	public void SetTarget (Vector3D pos)
	{
		SetTargetCommon(null, null, pos);
	}

	/// <summary>
	/// Set the specified object as a target to aim at.
	/// </summary>

	public void SetTarget (FactionObject target, Vector3 pos)
	{
		if (target == null)
		{
			SetTargetCommon(null, null, FloatingOrigin.positionOffset + pos);
		}
		else
		{
			SetTargetCommon(target, null, (Vector3D)target.trans.InverseTransformPoint(pos));
		}
	}

	public void SetTarget (Projectile target, Vector3 pos)
	{
		if (target == null)
		{
			SetTargetCommon(null, null, FloatingOrigin.positionOffset + pos);
		}
		else
		{
			SetTargetCommon(null, target, (Vector3D)target.trans.InverseTransformPoint(pos));
		}
	}

	/// <summary>
	/// Clear current target and aim forward.
	/// </summary>

	public void ClearTarget ()
	{
		SetTargetCommon(entity, null, (Vector3D)(mFlip ? -mForwardAim : mForwardAim));
	}

	public void FreezeAim ()
	{
		SetTarget(entity, firingPoint + firingDirection * 100f);
	}

	/// <summary>
	/// Set a new target at the specified position.
	/// </summary>

	protected void SetTargetCommon (FactionObject target, Projectile proj, Vector3D newAimPos)
	{
		// While the channel is still being joined nothing can be sent, so the aim is not changed
		// locally either; a turret with turnRate 0 never retargets.
		if (!tno.canSend || TNManager.IsJoiningChannel(tno.channelID)) return;
		if (turnRate == 0f) return;

		float time = Time.time;
		bool sendAim = false;

		// A change of target object or projectile is always sent, with no rate limit.
		if (mAimObject != target || mAimProjectile != proj)
		{
			sendAim = true;
		}
		else if (mLastSend + 0.1f < time)
		{
			// The longer it has been since the last update, the smaller the change needed to send a new one
			double threshold = (mLastSend + 0.5f < time) ? 0.1 : 0.5;
			double offset = Vector3D.SqrDistance(newAimPos, mSentAim);
			sendAim = (offset != 0) && (offset > threshold * threshold);
		}

		if (sendAim)
		{
			// Don't update more frequently than 10 times a second
			mSentAim = newAimPos;
			mAimObject = target;
			mLastSend = time;
			mAimTarget = newAimPos;
			mAimProjectile = proj;

			// This converts only the local copy of the parameter; mAimTarget keeps the position
			// relative to the target, and that relative value is what gets sent.
			if (target != null) newAimPos = (Vector3D)target.trans.TransformPoint((Vector3)newAimPos);

			if (mAimObject != null)
			{
				// Object and projectile IDs are mutually exclusive; 0 means none, and the position
				// is then absolute.
				Send("OnS2", Target.OthersSaved, mAimObject.uid, 0ul, mAimTarget);
			}
			else if (mAimProjectile != null)
			{
				Send("OnS2", Target.OthersSaved, 0ul, mAimProjectile.projectileID, mAimTarget);
			}
			else Send("OnS2", Target.OthersSaved, 0ul, 0ul, mAimTarget);
		}
		else
		{
			mAimObject = target;
			mAimProjectile = proj;
			mAimTarget = newAimPos;
		}
	}

	/// <summary>
	/// Game object has been targeted.
	/// </summary>

	[IgnoredByTNet, RFC("uniqueID")]
	protected void OnS2 (ulong objID, ulong projID, Vector3D pos)
	{
		mAimTarget = pos;
		mSentAim = pos;
		mAimObject = FactionObject.Find(objID);
		mAimProjectile = Projectile.Find(projID);
		// Behind the loading screen the barrel snaps straight onto the received aim so it doesn't
		// visibly swing once the screen hides.
		if (UILoadingScreen.isVisible) RotateBarrelTowardTarget(10000f);
	}

	/// <summary>
	/// Automatically find a target and aim at it.
	/// </summary>

	public void AutoAim ()
	{
		mControlledByAI = false;
		Vector3 finalPos = aimTarget;
		ControllableEntity me = entity;

		if (me == null || !me.turretsAreActive)
		{
			if (isFunctional) ClearTarget();
			else FreezeAim();
			return;
		}

		if (!hasPower)
		{
			FreezeAim();
			return;
		}

		// Missile-defence turrets always use automatic targeting, even on a player's vehicle.
		bool ai = me.isAIControlled || canTargetMissiles;
		bool useCombatAI = !ai && (player != null);
		// On a player vehicle, combat AI only takes over with the option on, a main enemy present
		// and the skill active.
		bool useCombat = mCombatAI && useCombatAI && me.mainEnemy != null && me.IsSkillActive<SkillCombatAI>();

		if (ai || useCombat)
		{
			mControlledByAI = true;

			// Aim at the followed vehicle
			if (targetType == TargetType.FollowTarget)
			{
				Vehicle slave = me as Vehicle;

				if (slave != null)
				{
					ControllableEntity followed = slave.followTarget;
					if (followed != null) SetTargetCommon(followed, null, (Vector3D)followed.baseCenterOfMass);
				}
				return;
			}

			// Aim ahead of the followed vehicle, in the direction it's moving
			if (targetType == TargetType.AheadOfTarget)
			{
				Vehicle slave = me as Vehicle;

				if (slave != null)
				{
					ControllableEntity followed = slave.followTarget;

					if (followed != null)
					{
						Transform ft = followed.trans;
						Vector3 center = followed.baseCenterOfMass;
						Vector3 vel = followed.rb.velocity;
						// Only the forward component of the followed vehicle's velocity counts;
						// doubled, it puts the aim about two seconds of travel ahead.
						Vector3 ahead = Vector3.Project(vel, ft.forward);
						ahead = ft.InverseTransformVector(ahead);
						SetTargetCommon(followed, null, (Vector3D)(center + ahead * 2f));
					}
				}
				return;
			}

			if (targetType == TargetType.BasedOnWeapon) return;

			Vector3 sensorPos = (sensorPoint != null) ? sensorPoint.position : firingPoint;
			Vector3 aimDir = firingDirection;
			GameFaction myFaction = me.faction;
			FactionObject bestTarget = null;
			MissileProjectile closestMissile = null;
			Vector3 meCenter = me.trans.position;
			float myRange = finalRange;
			// Beyond finalRange plus 10, candidates are only remembered as the closest fallback.
			// The value is squared for comparison with squared distances.
			float maxRangeSq = myRange + 10f;
			maxRangeSq *= maxRangeSq;
			Vector3 bestPos = finalPos;

			if (canTargetMissiles)
			{
				myRange = Mathf.Max(myRange, 80f); // Enough range to target incoming missiles
				float closestDepth = float.MaxValue;

				// Find the closest missile and shoot it down
				for (int i = 0; i < MissileProjectile.list.size; ++i)
				{
					var missile = MissileProjectile.list.buffer[i];
					if (!missile.isActive) continue;

					// Only missiles fired by hostile entities are considered.
					if (me.GetReaction(missile.entity) != GameFaction.Reaction.Hostile) continue;

					if (DefensiveAim(me, missile.rb, sensorPos, aimDir, ref closestDepth, ref bestPos, myRange))
					{
						closestMissile = missile;
					}
				}

				// Shoot the missile down
				if (closestMissile != null) SetTarget(closestMissile, bestPos);

				// Turret AI can't stand doing nothing
				else if (me.mainEnemy == null) ClearTarget();
				return;
			}

			double bestValue = double.MinValue;
			double currentValue = double.MinValue;
			ControllableEntity current = mAimObject as ControllableEntity;
			Vector3 currentPos = Vector3.zero;

			// If the player has locked onto a hostile target, shoot at it
			if (targetType == TargetType.Enemy)
			{
				float lockDot = float.MinValue;
				ControllableEntity locked = ControllableEntity.playerTargetLock;

				// The player's locked target takes precedence for friendly enemy-type turrets, and
				// then the threat list is skipped.
				if (locked != null && locked.isActive &&
					me.reactionToPlayer == GameFaction.Reaction.Friendly &&
					me.GetReaction(locked) == GameFaction.Reaction.Hostile &&
					OffensiveAim(me, locked, sensorPos, aimDir, ref lockDot, out finalPos, myRange))
				{
					SetTarget(locked, finalPos);
					return;
				}
			}

			// Check whether the current target is still a valid one
			if (current != null)
			{
				if (targetType == TargetType.Enemy)
				{
					if (me.GetReaction(current) != GameFaction.Reaction.Hostile || !IsValidTarget(current)) current = null;
					else if (current is OutpostTurret && !current.worthAttacking) current = null;
				}
				else if (targetType == TargetType.Ally)
				{
					if (me.GetReaction(current) != GameFaction.Reaction.Friendly || !IsValidTarget(current)) current = null;
				}
				else current = null;
			}

			if (current != null)
			{
				float currentDot = float.MinValue;

				if (Radar.VisibilityCheck(me, current) && OffensiveAim(me, current, sensorPos, aimDir, ref currentDot, out currentPos, myRange))
				{
					// The facing term maps dot -1..1 onto 0.75..1.0, so a target straight ahead
					// scores up to a third higher than one directly behind.
					currentValue = (Mathf.InverseLerp(-1f, 1f, currentDot) * updateInterval + 0.75f) * GetTargetBias(current);
					if (targetType == TargetType.Enemy) currentValue *= me.GetThreat(current);
				}
			}

			if (targetType == TargetType.Enemy)
			{
				var list = me.threatList;

				if (list != null && list.size != 0)
				{
					for (int i = 0; i < list.size; ++i)
					{
						var ve = list.buffer[i];
						ControllableEntity t = ve.vehicle;
						if (t == current) continue;
						if (t == null || !t.isActive || t.GetReaction(me) != GameFaction.Reaction.Hostile) continue;
						if (t == ControllableEntity.playerTargetLock) continue;

						float t_dot = float.MinValue;
						if (!OffensiveAim(me, t, sensorPos, aimDir, ref t_dot, out finalPos, myRange)) continue;

						double mult = (Mathf.InverseLerp(-1f, 1f, t_dot) * updateInterval + 0.75f) * GetTargetBias(t) * me.GetThreat(t);

						if (mult > bestValue)
						{
							bestTarget = t;
							bestValue = mult;
							bestPos = finalPos;
						}
					}
				}
			}

			// The full entity scan runs only when the threat list gave nothing usable.
			if (bestValue == double.MinValue)
			{
				ControllableEntity closestEnemy = null;
				float closestDist = float.MaxValue;

				// Go back to the usual targeting logic
				for (int i = 0; i < ControllableEntity.list.size; ++i)
				{
					var other = ControllableEntity.list.buffer[i];

					if (other == null || other == me || !other.isActive) continue;
					if (other == current) continue;

					if (targetType == TargetType.Enemy)
					{
						if (me.GetReaction(other) != GameFaction.Reaction.Hostile) continue;

						// Don't use turrets as targets
						if (other is OutpostTurret && !other.worthAttacking) continue;
					}
					else if (targetType == TargetType.Ally)
					{
						if (me.GetReaction(other) != GameFaction.Reaction.Friendly) continue;
					}
					else continue;

					if (!IsValidTarget(other)) continue;

					float bias = GetTargetBias(other);
					if (bias <= 0f) continue;

					float distSqr = other.GetSqrDistanceTo(meCenter.x, meCenter.z);

					if (distSqr > maxRangeSq)
					{
						// Remember the closest out-of-range target
						if (closestDist > distSqr)
						{
							closestDist = distSqr;
							closestEnemy = other;
						}
					}
					else
					{
						float dist_dot = float.MinValue;

						// For the potentially visible entries, raycast to make sure they are in fact visible
						if (Radar.VisibilityCheck(me, other) && OffensiveAim(me, other, sensorPos, aimDir, ref dist_dot, out finalPos, myRange))
						{
							double mult = (Mathf.InverseLerp(-1f, 1f, dist_dot) * updateInterval + 0.75f) * bias;
							if (targetType == TargetType.Enemy) mult *= me.GetThreat(other);

							if (mult > bestValue)
							{
								bestTarget = other;
								bestValue = mult;
								bestPos = finalPos;
							}
						}
					}
				}

				// Use the closest entity found only if nothing else was found and there is no current target
				if (bestTarget == null && closestEnemy != null && current == null)
				{
					float closest_dot = float.MinValue;

					if (OffensiveAim(me, closestEnemy, sensorPos, aimDir, ref closest_dot, out finalPos, myRange))
					{
						bestTarget = closestEnemy;
						// A tiny positive score, so any current target beats this out-of-range
						// fallback.
						bestValue = 0.00001;
						bestPos = finalPos;
					}
				}
			}

			// Prefer the current target unless something else is notably better
			if (currentValue != double.MinValue && currentValue * 1.1 >= bestValue)
			{
				bestTarget = current;
				bestPos = currentPos;
			}

			// No target found -- reset it to straight ahead
			if (bestTarget == null)
			{
				// With player-side combat AI and nothing to aim at, the last aim is kept and
				// control returns to the player.
				if (useCombatAI)
				{
					// Not controlled by AI, and nothing to aim at -- keep the barrel still
					mControlledByAI = false;
					return;
				}

				if (autoClearTarget) ClearTarget();
			}
			else SetTarget(bestTarget, bestPos);
		}
	}

	/// <summary>
	/// Optional overrideable function determining whether the specified entity is a valid target.
	/// </summary>

	protected virtual bool IsValidTarget (ControllableEntity other) { return true; }

	protected virtual float GetTargetBias (ControllableEntity target) { return 1f; }

	/// <summary>
	/// Automatic targeting method.
	/// </summary>

	public bool OffensiveAim (ControllableEntity from, ControllableEntity to,
		Vector3 sensorPos, Vector3 aimDir, ref float dot, out Vector3 finalPos, float maxRange, bool combatAI = true)
	{
		finalPos = Vector3.zero;

		if (!hasPower) return false;

		StartAimChecks();

		bool found = false;

		if (!simplifiedTarget)
		{
			bool obstructed = false;
			var aimTargets = to.aimTargets;
			bool checkParts = combatAI && isAccurate && shouldTargetParts;

			for (int i = 0; i < aimTargets.size; ++i)
			{
				var t = aimTargets.buffer[i];
				if (combatAI && !t.primary) continue;

				Vector3 endPos = t.position;
				Vector3 dif = endPos - sensorPos;
				float mag = dif.magnitude;
				// Aim points closer than 1 unit or past maxRange are skipped.
				if (mag < 1f || mag > maxRange) continue;

				if (!AimAtTarget(endPos))
				{
					obstructed = true;
					continue;
				}

				Vector3 attackPos = firingPoint;
				dif /= mag;
				float val = Vector3.Dot(aimDir, dif);

				// When part targeting is on, primary points are penalised by 0.35, so a powered
				// part in a similar direction wins.
				if (checkParts) val -= 0.35f;
				if (val <= dot) continue;

				// A shot counts as clear if the terrain ray hits nothing, or what it hits belongs
				// to the target.
				if (!GameTools.Raycast(attackPos, endPos, mSensorMask, out mDummy, Weapon.ignoreSelfCollision ? entity.rb : null, QueryTriggerInteraction.Ignore) ||
					mDummy.rigidbody == to.rb)
				{
					dot = val;
					finalPos = endPos;
					found = true;
				}
			}

			// Secondary points are tried only if no primary point was out of the turret's reach.
			if (combatAI && !obstructed)
			{
				if (checkParts)
				{
					for (int i = 0; i < aimTargets.size; ++i)
					{
						var t = aimTargets.buffer[i];
						if (t.primary) continue;

						Vector3 endPos = t.position;
						Vector3 dif = endPos - sensorPos;
						float mag = dif.magnitude;
						if (mag < 1f || mag > maxRange) continue;

						if (!AimAtTarget(endPos))
						{
							obstructed = true;
							continue;
						}

						Vector3 attackPos = firingPoint;
						dif /= mag;
						float val = Vector3.Dot(aimDir, dif);

						if (t.ap == null)
						{
							// Non-primary aim target without an attachment point is not good enough
							val -= 0.35f;
						}
						else
						{
							VehiclePart fp = t.ap.functionalPart;

							if (fp == null || !fp.isActivePoweredAndFunctional)
							{
								// If the parts that enable this target are not powered or are non-functional,
								// consider it a worse target than targeting the primary target
								val -= 0.35f;
							}
						}

						if (val <= dot) continue;

						if (!GameTools.Raycast(attackPos, endPos, mSensorMask, out mDummy, Weapon.ignoreSelfCollision ? entity.rb : null, QueryTriggerInteraction.Ignore) ||
							mDummy.rigidbody == to.rb)
						{
							dot = val;
							finalPos = endPos;
							found = true;
						}
					}
				}
				else if (!found)
				{
					for (int i = 0; i < aimTargets.size; ++i)
					{
						var t = aimTargets.buffer[i];
						if (t.primary) continue;
						
						Vector3 endPos = t.position;
						Vector3 dif = endPos - sensorPos;
						float mag = dif.magnitude;
						if (mag < 1f || mag > maxRange) continue;

						if (!AimAtTarget(endPos)) continue;

						Vector3 attackPos = firingPoint;
						dif /= mag;
						float val = Vector3.Dot(aimDir, dif);
						if (val <= dot) continue;

						if (!GameTools.Raycast(attackPos, endPos, mSensorMask, out mDummy, Weapon.ignoreSelfCollision ? entity.rb : null, QueryTriggerInteraction.Ignore) ||
							mDummy.rigidbody == to.rb)
						{
							dot = val;
							finalPos = endPos;
							found = true;
						}
					}
				}
			}
		}
		else
		{
			// Simplified mode checks only the rigidbody's centre of mass, and can skip the ray
			// check entirely.
			Vector3 endPos = to.rb.worldCenterOfMass;

			if (AimAtTarget(endPos))
			{
				Vector3 dif = endPos - sensorPos;
				float mag = dif.magnitude;
				if (mag < 1f || mag > maxRange)
				{
					StopAimChecks();
					return false;
				}
				dif /= mag;

				float val = Vector3.Dot(aimDir, dif);
				if (val <= dot)
				{
					StopAimChecks();
					return false;
				}

				if (!raycastChecks || (!GameTools.Raycast(firingPoint, endPos, mSensorMask, out mDummy, Weapon.ignoreSelfCollision ? entity.rb : null, QueryTriggerInteraction.Ignore) || mDummy.rigidbody == to.rb))
				{
					dot = val;
					finalPos = endPos;
					StopAimChecks();
					return true;
				}
			}
		}

		StopAimChecks();
		return found;
	}

	/// <summary>
	/// Automatic targeting method.
	/// </summary>

	public bool DefensiveAim (ControllableEntity from, Rigidbody targetRB,
		Vector3 sensorPos, Vector3 aimDir, ref float closest, ref Vector3 finalPos, float maxRange)
	{
		// A turret that cannot turn accepts every missile without updating closest or finalPos.
		if (turnRate == 0f) return true;

		bool success = false;
		Vector3 endPos = targetRB.worldCenterOfMass;

		Vector3 dif = endPos - sensorPos;
		float mag = dif.magnitude;
		if (mag < 1f || mag > maxRange) return false;
		
		dif /= mag;
		Vector3 vel = targetRB.velocity;
		float vmag = vel.magnitude;

		if (vmag > 0.001f)
		{
			Vector3 normVel = vel / vmag;
			// Missiles moving away from the sensor are ignored.
			if (Vector3.Dot(normVel, dif) > 0f) return false;
		}

		if (!hasPower) return false;

		StartAimChecks();
		bool canAim = AimAtTarget(targetRB.position);
		StopAimChecks();

		if (!canAim) return false;

		// At an off angle the missile is this far into the future
		float dot = Vector3.Dot(aimDir, dif) * 0.5f + 0.5f;
		dot = 1f - 0.5f * dot;

		RaycastHit hit;

		if (!GameTools.Raycast(sensorPos, endPos, mSensorMask, out hit, entity.rb, QueryTriggerInteraction.Ignore))
		{
			float val = dot * (endPos - sensorPos).magnitude;

			if (val < closest)
			{
				closest = val;
				finalPos = endPos;
				success = true;
			}
		}
		else if (hit.rigidbody == targetRB)
		{
			float val = dot * (hit.point - sensorPos).magnitude;

			if (val < closest)
			{
				closest = val;
				finalPos = endPos;
				success = true;
			}
		}
		return success;
	}

	/// <summary>
	/// Whether the AI is able to control this weapon.
	/// </summary>

	public override VehicleAttachmentPoint.Control controlSource
	{
		get
		{
			VehicleAttachmentPoint.Control source = base.controlSource;

			// When AI aiming is not actually engaged, control falls back to the player who owns
			// the part.
			if (!mControlledByAI && source == VehicleAttachmentPoint.Control.MyAI)
			{
				source = (player == TNManager.player) ? VehicleAttachmentPoint.Control.MyInput : VehicleAttachmentPoint.Control.OtherPlayer;
			}
			return source;
		}
	}

	/// <summary>
	/// Manual aiming and barrel rotation, performed every update.
	/// </summary>

	public override void OnUpdate (ControllableEntity vehicle, float delta, bool isActiveAndPowered)
	{
		bool isActive = isFunctional && vehicle.isActive;

		if (isActiveAndPowered && !canTargetMissiles)
		{
			var source = controlSource;

			if (source == VehicleAttachmentPoint.Control.MyInput && !UICamera.uiHasFocus && !UICamera.inputHasFocus && !UILoadingScreen.isVisible)
			{
				float time = Time.time;

				if (isActive)
				{
					float range = finalRange;

					// If the camera is too close and the mouse aiming is at a steep angle, this can cause problems for hitting distant targets
					float max = Mathf.Max(150f, range);

					Vector3 firePos = firingPoint;
					Vector3 camPos = UICamera.lastWorldPosition;

					if (UICamera.lastHit.collider == null || Vector3.SqrMagnitude(camPos - firePos) > max * max)
					{
						camPos = UICamera.lastWorldRay.GetPoint(max);
					}

					// If it's still steep, project it out
					if (camPos.y < 0f)
					{
						Ray ray = UICamera.lastWorldRay;
						Plane plane = new Plane(Vector3.up, 0f);
						float dist;
						if (plane.Raycast(ray, out dist)) camPos = ray.GetPoint(dist);
					}

					ControllableEntity currentRadarTarget = ControllableEntity.playerTargetLock;

					if (currentRadarTarget != null && currentRadarTarget.isDestroyed) currentRadarTarget = null;

					bool needsUpdate = true;
					if (currentRadarTarget != null)
					{
						// We already have the entity to aim at, update every 500 ms
						if (mNextLockedUpdate > time) needsUpdate = false;
						else mNextLockedUpdate = time + 0.5f;
					}

					if (needsUpdate)
					{
						bool hasAimData = false;

						if (currentRadarTarget != null)
						{
							float dot = float.MinValue;
							Vector3 finalPos;

							Vector3 lockPos = (sensorPoint != null) ? sensorPoint.position : firePos;

							// With combatAI false, all aim points are tried and no part penalties
							// apply, within a fixed 150-unit range.
							if (OffensiveAim(vehicle, currentRadarTarget, lockPos, (camPos - lockPos).normalized, ref dot, out finalPos, 150f, false))
							{
								SetTarget(currentRadarTarget, finalPos);
								hasAimData = true;
							}
						}

						// Couldn't get proper aim on the radar targeted object -- no sweat, just shoot where we're looking
						if (!hasAimData)
						{
							Rigidbody rb = UICamera.lastHit.rigidbody;

							if (rb != null)
							{
								// Ignore terrain collisions (in case the collider's layer is wrong -- happens, regardless of how you set it up)
								if (mTerrainLayer == -1) mTerrainLayer = LayerMask.NameToLayer("Terrain");
								// Terrain rigidbodies are treated like a miss, so the aim goes to
								// the world point.
								if (rb != null && rb.gameObject.layer == mTerrainLayer) rb = null;

								FactionObject fo = (rb != null) ? rb.GetComponent<FactionObject>() : null;
								ControllableEntity hitEnt = fo as ControllableEntity;

								if (hitEnt != null)
								{
									float dot = float.MinValue;
									Vector3 finalPos;
									Vector3 lockPos = (sensorPoint != null) ? sensorPoint.position : firePos;

									if (OffensiveAim(vehicle, hitEnt, lockPos, (camPos - lockPos).normalized, ref dot, out finalPos, 150f, false))
									{
										// Managed to get a good aim position
										SetTarget(hitEnt, finalPos);
										hasAimData = true;
									}
									else
									{
										// We can still target this entity
										SetTarget(fo, camPos);
									}
								}
								else
								{
									SetTarget(fo, camPos);
								}
							}
							else
							{
								// Didn't hit anything at all
								SetTarget(camPos);
							}
						}
					}
				}
				else if (time > mNextWarning)
				{
					// The no-power warning shows at most once every 2 s.
					mNextWarning = time + 2f;
					UIStatusBar.ShowLocalized("NoPower", 3f);
				}
			}
		}

		// An inactive turret stops turning and its sound is muted.
		if (isActive) RotateBarrelTowardTarget(UILoadingScreen.isVisible ? 1000f : delta);
		else if (turnSound != null) turnSound.manualTarget = 0f;
	}

	/// <summary>
	/// Initialize rotation checks.
	/// </summary>

	static Quaternion mPitch, mYaw;
	/// <summary>
	/// Static, so the aim-check state is shared by every turret; StartAimChecks and StopAimChecks
	/// must bracket each probe, and a nested StartAimChecks leaves the saved rotations of the first
	/// turret in place.
	/// </summary>
	static bool mAiming = false;

	private void StartAimChecks ()
	{
		if (!mAiming)
		{
			if (turretPitch == null && turretYaw != null)
			{
				// With no pitch transform, a child of the yaw transform is created once and kept,
				// and the pitch limits are widened to -89..89 so aim checks and barrel rotation
				// can still tilt it.
				turretPitch = turretYaw.gameObject.AddChild().transform;
				turretPitch.name = "Dummy Pitch";
				turnRange.x = -89f;
				turnRange.y = 89f;
			}

			mPitch = (turretPitch != null) ? turretPitch.localRotation : Quaternion.identity;
			mYaw = (turretYaw != null) ? turretYaw.localRotation : Quaternion.identity;
			mAiming = true;
		}
	}

	/// <summary>
	/// Determine whether the turret can aim at the target.
	/// </summary>

	private bool AimAtTarget (Vector3 pos)
	{
		// Outside a StartAimChecks/StopAimChecks pair this never rotates anything and always
		// reports failure.
		if (!mAiming) return false;

		Vector3 lim = turnRange;
		lim.z = Mathf.Min(lim.z, mAP.yawArc);

		if (turretPitch == null)
		{
			if (turretYaw == null) return false;
			// Probing turns the real transforms instantly (delta 10000); StopAimChecks restores
			// the saved rotations afterwards, so every exit path of a caller has to reach it.
			RotateBarrelTowardTarget(turretYaw, pos, lim, 10000f, true);
		}
		else
		{
			if (turretYaw != null)
			{
				RotateBarrelTowardTarget(turretYaw, pos, new Vector3(0f, 0f, lim.z), 10000f);
			}

			RotateBarrelTowardTarget(turretPitch, pos, new Vector3(lim.x, lim.y, 0f), 10000f, true);
		}

		// Turret has rotated toward the target -- ensure that it's pointing the right way
		return (Vector3.Dot(firingDirection, (pos - firingPoint).normalized) > 0.99f);
	}

	/// <summary>
	/// Restore turret's rotation to where it was before we started the aim checks.
	/// </summary>

	private void StopAimChecks ()
	{
		if (mAiming)
		{
			mAiming = false;

			if (turretYaw != null) turretYaw.localRotation = mYaw;
			if (turretPitch != null) turretPitch.localRotation = mPitch;
		}
	}

	/// <summary>
	/// Rotate barrel to face the target by the specified amount.
	/// </summary>

	protected void RotateBarrelTowardTarget (float delta = 10000f)
	{
		bool rotated = false;

		Vector3 pos = firingTarget;
		Vector3 lim = turnRange;
		lim.z = Mathf.Min(lim.z, attachmentPoint.yawArc);
		// For guided turrets the player's minAngle (0..1) raises the lowest pitch: 0.5 with limits
		// (-10, 45) gives a floor of 17.5 degrees.
		if (mMinAngle != 0f && isGuided) lim.x = NGUIMath.Lerp(lim.x, lim.y, mMinAngle);

		if (turretPitch == null)
		{
			// Horizontal only movement -- use the yaw turret
			if (turretYaw != null)
			{
				rotated = RotateBarrelTowardTarget(turretYaw, pos, lim, delta, true);
			}
		}
		else
		{
			// Horizontal movement
			if (turretYaw != null)
			{
				rotated = RotateBarrelTowardTarget(turretYaw, pos, new Vector3(0f, 0f, lim.z), delta);
			}

			// Vertical movement
			rotated = RotateBarrelTowardTarget(turretPitch, pos, new Vector3(lim.x, lim.y, 0f), delta, true) || rotated;
		}

		// If the rotation has changed, make it official
		if (rotated)
		{
			// A delta of 1000 or more is an instant snap, such as during the loading screen, so
			// the turning sound stays silent.
			if (turnSound != null) turnSound.manualTarget = (delta < 1000f) ? 1f : 0f;
			// Turning an off-centre mass shifts the vehicle's centre of mass, so the entity must
			// recompute it.
			if (mOffsetCenterOfMass) entity.MarkCenterOfMassAsChanged();
		}
		else if (turnSound != null) turnSound.manualTarget = 0f;
	}

	/// <summary>
	/// Update the rotation of the barrel using the specified rotation.
	/// </summary>

	private bool RotateBarrelTowardTarget (Transform trans, Vector3 pos, Vector3 limits, float delta = 10000f, bool setCurrentAngle = false)
	{
		Vector3 dif = (pos - trans.position);
		// Targets closer than 1 unit to the pivot give an unstable direction, so the barrel is
		// left as it is.
		if (dif.sqrMagnitude < 1f) return false;

		dif.Normalize();
		Vector3 localDir = (trans.parent != null) ? Quaternion.Inverse(trans.parent.rotation) * dif : dif;

		// Current turret rotation
		Vector3 curEuler = trans.localRotation.eulerAngles;
		curEuler.x = NGUIMath.WrapAngle(curEuler.x);
		curEuler.y = NGUIMath.WrapAngle(curEuler.y);

		// Rotation necessary to aim at the target
		Quaternion lookRot = Quaternion.LookRotation(localDir);
		Vector3 tarEuler = lookRot.eulerAngles;
		// Unity pitch is positive downward, so the limits are negated and swapped: with turnRange
		// (-10, 45) the pitch euler is clamped to -45..10, up to 45 degrees up and 10 down.
		tarEuler.x = Mathf.Clamp(NGUIMath.WrapAngle(tarEuler.x), -limits.y, -limits.x);
		// Yaw is clamped symmetrically: a yaw range of 90 allows -90..90 around the mount's
		// forward direction.
		tarEuler.y = Mathf.Clamp(NGUIMath.WrapAngle(tarEuler.y), -limits.z, limits.z);

		// Determine the largest distance between these two angles
		float distX = Mathf.Abs(curEuler.x - tarEuler.x);
		float distY = Mathf.Abs(curEuler.y - tarEuler.y);
		// The larger of the two axis gaps decides whether any turning is still needed.
		float dist = (distX < distY) ? distY : distX;

		// Exit early if the turret is aiming in the right direction
		if (dist < 0.001f)
		{
			return false;
		}

		// Distance to travel, and how fast to travel
		float amount = delta * turnRate * mFinalSpeed;

		// New euler angle
		curEuler.x = Mathf.MoveTowardsAngle(curEuler.x, tarEuler.x, amount);

		// "Angles" for the yaw arc are in increments of 0-180 to indicate it being over a 180 degree arc
		// Normal MoveTowardsAngle would not work for it because it would consider 180 a 0 degree arced weapon
		if (limits.z < 180f)
		{
			curEuler.y = Mathf.MoveTowards(curEuler.y, tarEuler.y, amount);
		}
		else
		{
			curEuler.y = Mathf.MoveTowardsAngle(curEuler.y, tarEuler.y, amount);
		}

		// Convert this angle back to a rotation
		Quaternion newRot = Quaternion.Euler(curEuler);

		// Determine how far off the new barrel rotation is from the desired one
		if (setCurrentAngle) mCurrentAngle = Quaternion.Angle(newRot, lookRot);
		
		trans.localRotation = newRot;
		return true;
	}

	[NonSerialized] static int mTerrainLayer = -1;
}

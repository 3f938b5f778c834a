using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// All air-based vehicles should derive from AirVehicle.
/// </summary>

public class AirVehicle : Vehicle
{
	[Header("Air Vehicle")]
	public GameObject emitterPrefab;
	public bool useBuoyancyPoints = false;
	[Range(0f, 180f), Tooltip("Ideal angle of 0 means the vehicle will always try to face the target head-on. 90 means broadside is preferred, 180 means rear.")] public float idealAngle = 0f;
	[Tooltip("Ideal height the vehicle will try to hover at")]
	public float hoverHeight = 8f;
	[Tooltip("Whether the vehicle must land first before performing most tasks such as mining or building")]
	public bool mustLandFirst = true;
	[Tooltip("Maximum speed at which the aircraft will travel at. Can be adjusted by turbines.")]
	public float maxVelocity = 12f;
	[Tooltip("If true, the vehicle will keep strafing around its target while in combat, even when it's not necessary")]
	public bool alwaysStrafe = false;
	[Tooltip("If true, the vehicle will start flying rather than on the ground")]
	public bool startFlying = false;
	[Tooltip("Air vehicles that generate lift will automatically fly higher and lose altitude slower while traveling at high speed")]
	public bool generatesLift = false;

	[Tooltip("Used to detect collisions up ahead")]
	public float collisionRadius = 1f;

	[Header("Control")]
	[Tooltip("Used to control the force amount applied to pitch")]
	public float pitchTorque = 1f;
	[Tooltip("Used to control the force amount applied to roll")]
	public float rollTorque = 1f;
	[Tooltip("Used to change how quickly the vehicle spins around (left to right)")]
	public float yawTorque = 1f;
	[Range(0.1f, 0.9f), Tooltip("Maximum pitch amount where 1 = 90 degres.")]
	public float maxPitch = 0.5f;
	[Range(0.1f, 0.9f), Tooltip("Maximum roll amount where 1 = 90 degres.")]
	public float maxRoll = 0.5f;

	[Header("Thrusters")]
	[Tooltip("Thrust applied when trying to move forward (for example: spceship's main thruster)")]
	public float forwardThrust = 0f;
	[Tooltip("Thrust applied when trying to slow down")]
	public float backThrust = 0f;
	[Tooltip("Thrust applied when trying to move left")]
	public float leftThrust = 0f;
	[Tooltip("Thrust applied when trying to move right")]
	public float rightThrust = 0f;
	[Range(0f, 1f), Tooltip("Percentage of yaw torque applied when turning that would keep the nose up (fakes lift provided by wings)")]
	public float liftTorque = 0f;
	[Tooltip("RCS visualizer system that should be handling thruster-based visualization")]
	public RCSVisualizer rcsVisualizer;
	[Tooltip("Turbine pitch modifier that affects all installed turbines")]
	public float turbinePitch = 1f;

	[System.NonSerialized] protected float mSpeedMult = 1f;
	[System.NonSerialized] protected float mTurbineSpeed = -1f;
	[System.NonSerialized] bool mAntiCollision = true;
	[System.NonSerialized] public float liftForceMultiplier = 1f;
	[System.NonSerialized] int mTurbineCount = -1;
	[System.NonSerialized] protected ulong mAttack;
	[System.NonSerialized] protected bool mHeightBoost = false;
	[System.NonSerialized] protected float mBoostActive = 0f;
	[System.NonSerialized] protected Vector3 mExtra;
	[System.NonSerialized] protected Vector3 mLastExtra;
	[System.NonSerialized] protected LayerMask mHoverMask;
	[System.NonSerialized] protected LayerMask mCollisionMask;
	[System.NonSerialized] protected RaycastHit mHit;
	[System.NonSerialized] protected RaycastHit mRayForward;
	[System.NonSerialized] protected Vector3[] mThrusterPositions;
	[System.NonSerialized] protected LandingGear mGear;
	[System.NonSerialized] protected float mLiftForce = 0f;
	[System.NonSerialized] protected float mRepeatTime = 0f;
	[System.NonSerialized] protected ControllableEntity mOriginVehicle;
	[System.NonSerialized] protected bool mOriginIsRelative = false;
	[System.NonSerialized] protected Vector3D mOriginPos;
	[System.NonSerialized] protected Vector3 mOriginDir;
	[System.NonSerialized] protected bool mHasOrigin = false;
	[System.NonSerialized] protected bool mOriginIsGrounded = false;
	[System.NonSerialized] protected float mOriginLift;
	[System.NonSerialized] protected float mNextOverloadedMessage = 0f;
	[System.NonSerialized] protected bool mFlipStrafe = false;
	[System.NonSerialized] protected float mNextFlipStrafe = 0f;
	[System.NonSerialized] protected float mHeightVariance = 0f;
	[System.NonSerialized] protected float mNextVariance = 0f;
	[System.NonSerialized] protected Vector3 mTargetPos;
	[System.NonSerialized] public SkillAirBoost boost;

	/// <summary>
	/// Implemented here, just so it's obvious in the vehicle configuration what is the primary attribute that influences the vehicle.
	/// </summary>

	public override float maximumVelocity
	{
		get
		{
			float max = maxVelocity * moddedVelocityMult * mSpeedMult;

			// Outnumbered; wait for power to recharge
			if (mCombatOverride == CombatOverride.RunAway || mCombatOverride == CombatOverride.WaitForPower)
				max *= mHasWeapons ? 0.25f : 1f;

			// Clamped after the run-away scaling, so a fleeing armed craft at 0.25x still keeps at
			// least 5; e.g. 12 * 0.25 = 3 becomes 5. Values above 20 are capped whatever the
			// turbines add.
			if (max < 5f) max = 5f;
			else if (max > 20f) max = 20f;
			return max;
		}
	}

	/// <summary>
	/// Current turbine speed, falling back to the lift force until the turbines have reported their speed.
	/// </summary>

	public float turbineSpeed { get { return mTurbineSpeed == -1f ? mLiftForce : mTurbineSpeed; } }

	[DoNotObfuscate] public bool isFlying
	{
		get
		{
			// A craft stored in a hangar never counts as flying, even while its turbines spin down
			// from above 0.55.
			return turbineSpeed > 0.55f && mHangar == null;
		}
	}

	[DoNotObfuscate] public bool isBoosting { get { return mHeightBoost; } }

	[DoNotObfuscate] public override bool canCurrentlyBuild
	{
		get
		{
			if (GameOptions.creativeMode && mHangar == null) return true;
			if (!base.canCurrentlyBuild) return false;
			return !mustLandFirst || !isFlying;
		}
	}

	[DoNotObfuscate] public override bool canCurrentlyTrade { get { return turbineSpeed < 0.15f && base.canCurrentlyTrade; } }
	[DoNotObfuscate] public override bool canCurrentlyRepair { get { return turbineSpeed < 0.15f && base.canCurrentlyRepair; } }

	[DoNotObfuscate] public override bool isCloseToPlayer
	{
		get
		{
			if (isDrone) return true;
			return base.isCloseToPlayer;
		}
	}

	/// <summary>
	/// Flying vehicles have a smaller follow distance by default.
	/// </summary>

	[GameOption(18, true), DoNotObfuscate, Clamp(3f, 30f), Steps(10), Validator("canStopFollowing"), OnUpdate("ShowDistance")]
	public override float followDistance { get { return base.followDistance; } set { base.followDistance = value; } }

	/// <summary>
	/// Amount of lift being produced by the lifting surfaces.
	/// </summary>

	[GameOption(21, true), DoNotObfuscate, Clamp(0f, 1f), Validator("isControlledByMe"), Steps(11)]
	public float liftForce
	{
		get
		{
			return isDestroyed ? 0f : mLiftForce;
		}
		set
		{
			value = Mathf.Clamp01(value);

			if (mLiftForce != value)
			{
				// When the object cannot send, the local value is not changed either, so the local
				// and remote lift never drift apart.
				if (!tno.canSend) return;

				// Small changes are dropped to save bandwidth, but the exact ends 0 and 1 always
				// go through so full lift and full stop are never lost; e.g. 0.50 to 0.53 is
				// ignored, 0.97 to 1.0 is sent.
				if (value == 1f || value == 0f || Mathf.Abs(mLiftForce - value) >= 0.05f)
				{
					mLiftForce = value;
					tno.Send("OnSLF", Target.OthersSaved, value);
				}
			}
		}
	}

	/// <summary>
	/// Whether the aircraft currently has anti-collision enabled.
	/// </summary>

	[GameOption(21, true), DoNotObfuscate, Validator("canToggleCollision"), GameTooltip("antiCollisionInfo", true)]
	public bool antiCollision
	{
		get { return mAntiCollision; }
		set
		{
			if (mAntiCollision != value && tno.canSend)
			{
				mAntiCollision = value;
				Set("ac", value);
			}
		}
	}

	[DoNotObfuscate] protected bool canToggleCollision { get { return isControlledByMe && !isDrone; } }

	[RFC] protected void OnSLF (float value)
	{
		mLiftForce = value;
		// The first remote lift value also seeds the turbine speed, so a craft that joins
		// mid-flight does not start from the -1 sentinel and drop.
		if (mTurbineSpeed == -1f) mTurbineSpeed = mLiftForce;
	}

	/// <summary>
	/// Start docking with the current entity. Can be called by the game.
	/// </summary>

	[GameOption(26, true), DoNotObfuscate, Validator("canStartDocking")]
	public void StartDocking ()
	{
		UIOptionsWindow.Hide();
		StartDockingWith(ControllableEntity.mine);
	}

	[DoNotObfuscate] protected bool canStartDocking { get { return CanDockWith(ControllableEntity.mine); } }

	/// <summary>
	/// Whether the vehicle can dock on the specified vehicle.
	/// </summary>

	public bool CanDockWith(ControllableEntity target)
	{
		// Only landable aircraft can perform this action
		if (!pilotComputer || !canLandHere) return false;
		if (target == null) return false;
		if (faction != target.faction) return false;

		// Cannot load onto the vehicle it's currently loaded on
		if (mOriginIsRelative && mOriginVehicle == target) return false;

		// Only current target or AI-available vehicles can have stuff loaded onto them
		if (target.mainPlayer == null && target.mainAccount != 0) return false;

		// If this vehicle has a hangar or something, it should be able to store the target
		HangarBay hb = GetPart<HangarBay>(false);

		// If this craft's own bay can take the target, the answer depends only on that bay being
		// empty, and hangars on the target are not checked.
		if (hb != null && hb.CanStore(target))
			return hb.storedVehicle == null;

		// Check for the very same thing, but on the target vehicle
		hb = FindSuitableHangarOn(target);
		return hb != null;
	}

	/// <summary>
	/// Immediately start landing on the specified target.
	/// </summary>

	public void StartDockingWith (ControllableEntity target)
	{
		if (target != null)
		{
			StopFollowing();

			// This vehicle is providing a hangar -- load the target onto it
			HangarBay hb = GetPart<HangarBay>(false);

			if (hb != null && hb.CanStore(target))
			{
				if (hb.storedVehicle == null)
				{
					SetOrigin(target, target.trans.position, target.trans.forward, true);
				}
				return;
			}

			// This vehicle may have a hangar
			hb = FindSuitableHangarOn(target);

			if (hb != null)
			{
				// Set the origin to the hangar
				SetOrigin(target, hb.dockingPosition, hb.dockingDirection, true);
			}
		}
	}

	/// <summary>
	/// Find the first suitable hangar that can receive this vehicle on the specified ship.
	/// </summary>

	protected HangarBay FindSuitableHangarOn (ControllableEntity v)
	{
		if (v == null) return null;
		var aps = v.attachmentPoints;

		if (aps != null)
		{
			for (int i = 0, imax = aps.Length; i < imax; ++i)
			{
				VehicleAttachmentPoint ap = aps[i];
				HangarBay hb = ap.functionalPart as HangarBay;
				if (hb == null || hb.storedVehicle != null) continue;
				if (!hb.CanStore(this)) continue;

				// The hangar must have its up facing the same direction as the vehicle
				if (Vector3.Dot(Game.upDirection, hb.trans.up) < 0.707f) continue;

				Vector3 offset = v.trans.InverseTransformPoint(hb.dockingPosition);
				bool hasOtherDocking = false;

				// Some vehicles may be trying to dock on this spot
				for (int b = 0; b < ControllableEntity.list.size; ++b)
				{
					AirVehicle o = ControllableEntity.list.buffer[b] as AirVehicle;
					if (o == null || !o.mOriginIsRelative || o.mOriginVehicle == null) continue;
					if (o.mOriginVehicle != v) continue;
					// mOriginPos of a relative origin is stored in the carrier's local space, so
					// it is compared against the local docking offset; 0.01 squared means within
					// 0.1 units.
					if (Vector3D.SqrMagnitude(o.mOriginPos - offset) > 0.01) continue;

					// This is our own docking point
					if (o == this) return hb;

					// Another aircraft is trying to dock here
					hasOtherDocking = true;
					break;
				}

				// No aircraft were looking for this hangar, or we didn't find them -- it's available
				if (!hasOtherDocking) return hb;
			}
		}
		return null;
	}

	/// <summary>
	/// Attackers returning to their origin become supportive once they stray too far from it.
	/// </summary>

	[GameOption(15, true), Validator("showComabatRole"), GameTooltip("combatRoleInfo", true)]
	public override CombatRole combatRole
	{
		get
		{
			CombatRole role = base.combatRole;
			ControllableEntity tar = followTarget;

			// If attacking while returning to origin and outside of range, switch to passive
			if (mHasOrigin && role == CombatRole.Attacker && mainPlayer == null && tar == null)
			{
				ControllableEntity enemy = mainEnemy;

				if (enemy != null)
				{
					// The distance is measured from the enemy and not from this craft, so it keeps
					// fighting near home but breaks off once the enemy is drawn more than 400
					// units from the origin.
					if (enemy.GetFlatSqrDistanceTo(mOriginPos) > 400f * 400f)
					{
						return CombatRole.Support;
					}
				}
				else if (GetFlatSqrDistanceTo(mOriginPos) > 300f * 300f)
				{
					return CombatRole.Support;
				}
			}

			// If this vehicle is being followed by a player who is not supporting, switch to passive
			if (tar != null && tar.mainPlayer != null && tar.IsSkillActive<SkillPassive>())
				return CombatRole.Passive;

			return role;
		}
		set
		{
			base.combatRole = value;
		}
	}

	/// <summary>
	/// Cancel docking with the current entity. Can be called by the game.
	/// </summary>

	[GameOption(26, true), DoNotObfuscate, Validator("canCancelDocking")]
	public void CancelDocking()
	{
		UIOptionsWindow.Hide();
		ClearOrigin();
	}

	[DoNotObfuscate] protected bool canCancelDocking { get { return IsDockingWith(ControllableEntity.mine); } }

	/// <summary>
	/// Whether this aircraft is currently docking with the specified vehicle.
	/// </summary>

	public bool IsDockingWith (ControllableEntity v)
	{
		return mOriginIsRelative && mOriginVehicle != null && mOriginVehicle == v;
	}

	/// <summary>
	/// Immediately start landing.
	/// </summary>

	[GameOption(28, true), DoNotObfuscate, Validator("canLandHere")]
	public void LandHere()
	{
		UIOptionsWindow.Hide();
		ControllableEntity ce = ControllableEntity.mine;

		if (ce != null)
		{
			StopFollowing();
			// Uses the player's true position, which is double precision, so the overload that
			// adds the floating-origin offset is skipped.
			SetOrigin(ce.truePosition, ce.trans.forward, true);
		}
	}

	[DoNotObfuscate] protected bool canLandHere
	{
		get
		{
			if (!pilotComputer || !isPlayerFaction) return false;
			if (mainPlayer != null) return false;
			if (containerHangar != null) return false;
			ControllableEntity ce = ControllableEntity.mine;
			if (ce == null) return false;
			if (ce as AirVehicle != null && (ce as AirVehicle).isFlying) return false;
			if (isInCombat) return false;
			if (GetReaction(ce.faction) != GameFaction.Reaction.Allied) return false;
			return true;
		}
	}

	/// <summary>
	/// Key controls.
	/// </summary>

	[GameOption(60, true), DoNotObfuscate, Validator("isControlledByMe")]
	protected KeyBinding goUpKey { get { return InputManager.goUpKey; } set { InputManager.goUpKey = value; } }

	[GameOption(61, true), DoNotObfuscate, Validator("isControlledByMe")]
	protected KeyBinding goDownKey { get { return InputManager.goDownKey; } set { InputManager.goDownKey = value; } }

	[GameOption(62, true), DoNotObfuscate, Validator("isControlledByMe")]
	protected KeyBinding panLeftKey { get { return InputManager.panLeftKey; } set { InputManager.panLeftKey = value; } }

	[GameOption(63, true), DoNotObfuscate, Validator("isControlledByMe")]
	protected KeyBinding panRightKey { get { return InputManager.panRightKey; } set { InputManager.panRightKey = value; } }

	[GameOption(64, true), DoNotObfuscate, Validator("isControlledByMe")]
	protected KeyBinding strafeLeftKey { get { return InputManager.strafeLeftKey; } set { InputManager.strafeLeftKey = value; } }

	[GameOption(65, true), DoNotObfuscate, Validator("isControlledByMe")]
	protected KeyBinding strafeRightKey { get { return InputManager.strafeRightKey; } set { InputManager.strafeRightKey = value; } }

	/// <summary>
	/// Fly at full lift speed.
	/// </summary>

	public override void OnStart()
	{
		base.OnStart();
		if (startFlying) mLiftForce = 1f;
		mHoverMask = LayerMask.GetMask("Terrain", "Structural", "Platform");
		mCollisionMask = LayerMask.GetMask("Terrain", "Structural", "Platform", "Default");
		mGear = GetComponent<LandingGear>();

		mThrusterPositions = new Vector3[4];
		mThrusterPositions[0] = new Vector3(1f,	0f,	 1f);
		mThrusterPositions[1] = new Vector3(-1f, 0f, 1f);
		mThrusterPositions[2] = new Vector3(1f,	 0f, -1f);
		mThrusterPositions[3] = new Vector3(-1f, 0f, -1f);

		onCombatChange += OnCombat;
	}

	/// <summary>
	/// Cache the rigidbody.
	/// </summary>

	protected override void Cache()
	{
		base.Cache();
	}

	/// <summary>
	/// Add an attack origin to this airship if it doesn't have one.
	/// </summary>

	protected void OnCombat (bool inCombat)
	{
		if (inCombat && isMine && isAIControlled && !mHasOrigin)
			SetOrigin(truePosition, Vector3.ProjectOnPlane(trans.forward, Game.upDirection), !isFlying);
	}

	/// <summary>
	/// Clear the extra axes.
	/// </summary>

	protected override void UpdateNoInput()
	{
		base.UpdateNoInput();
		mExtra.x = 0f;
		mExtra.y = 0f;
		mExtra.z = mHeightBoost ? 1f : 0f;
	}

	public Vector3 extra { get { return mExtra; } }

	/// <summary>
	/// Fly!
	/// </summary>

	protected override void UpdatePlayerInput()
	{
		base.UpdatePlayerInput();
		mExtra.x = 0f;
		mExtra.y = 0f;
		mExtra.z = mHeightBoost ? 1f : 0f;

		// Each movement key controls a different axis
		if (panLeftKey.isHeld) --mExtra.x;
		if (panRightKey.isHeld) ++mExtra.x;
		if (strafeLeftKey.isHeld) --mExtra.y;
		if (strafeRightKey.isHeld) ++mExtra.y;

		// Used to gain altitude
		if (isControlledByMe)
		{
			float time = Time.time;

			if (goUpKey.isPressed)
			{
				liftForce += 0.1f;
				mRepeatTime = time + 0.2f;
			}
			else if (goUpKey.isHeld)
			{
				if (mRepeatTime < time)
				{
					liftForce += 0.1f;
					mRepeatTime = time + 0.2f;
				}
			}
			else if (goDownKey.isPressed)
			{
				liftForce -= 0.1f;
				mRepeatTime = time + 0.2f;
			}
			else if (goDownKey.isHeld && mRepeatTime < time)
			{
				liftForce -= 0.1f;
				mRepeatTime = time + 0.2f;
			}
		}

		// Flipping is done after the lift keys, so mirrored controls change only the pan and
		// strafe axes and never the lift steps.
		if (mFlipControls) mExtra = -mExtra;

		// Abort any origin assistance if input was issued
		if (mHasOrigin) ClearOrigin();
	}

	protected override void SendInput (float time, float delta, bool force = false)
	{
		base.SendInput(time, delta, force);

		if (IsNotEqual(mLastExtra, mExtra, 0.1f))
		{
			mLastExtra = mExtra;
			tno.Send("OnSetExtra", Target.OthersSaved, mExtra);
		}
	}

	/// <summary>
	/// Keep the threshold at 10% when checking whether the axes are different or not.
	/// At 10% nobody will actually see the difference in the input, but significant bandwidth will be saved.
	/// </summary>

	protected static bool IsNotEqual (Vector3 a, Vector3 b, float threshold)
	{
		if (a.x != b.x)
		{
			// Reaching exactly 0, 1 or -1 always counts as a change, so a released or fully
			// pressed key is sent even when it is within the 10% threshold.
			if (Tools.IsNotEqual(a.x, b.x, threshold) || b.x == 0f || b.x == 1f || b.x == -1f) return true;
		}

		if (a.y != b.y)
		{
			if (Tools.IsNotEqual(a.y, b.y, threshold) || b.y == 0f || b.y == 1f || b.y == -1f) return true;
		}

		if (a.z != b.z)
		{
			if (Tools.IsNotEqual(a.z, b.z, threshold) || b.z == 0f || b.z == 1f || b.z == -1f) return true;
		}
		return false;
	}

	/// <summary>
	/// Altered axes var. We don't want to lose original axes if the vehicle is set to remote control.
	/// </summary>

	[RFC, IgnoredByTNet] protected void OnSetExtra (Vector3 axes)
	{
		mExtra = axes;
		// The received value is also stored as the last sent value, so an owner taking over does
		// not send the same value straight back.
		mLastExtra = axes;
	}

	/// <summary>
	/// Set the attack origin.
	/// </summary>

	public void SetOrigin (Vector3 pos, Vector3 dir, bool grounded)
	{
		SetOrigin(FloatingOrigin.positionOffset + pos, dir, grounded);
	}

	/// <summary>
	/// Set the attack origin.
	/// </summary>

	public void SetOrigin (Vector3D pos, Vector3 dir, bool grounded)
	{
		dir = Vector3.ProjectOnPlane(dir, Game.upDirection);
		// The origin message is saved on the server so late joiners get it, and it is applied
		// locally right away, so the local state does not wait for a round trip.
		tno.Send("OnSetOrigin", Target.AllSaved, (ulong)0, pos, dir, grounded, false);
		OnSetOrigin(0, pos, dir, grounded, false);
	}

	/// <summary>
	/// Set the origin as a vehicle reference.
	/// </summary>

	public void SetOrigin(ControllableEntity vehicle, Vector3 pos, Vector3 dir, bool grounded)
	{
		if (vehicle != null)
		{
			Transform trans = vehicle.trans;
			// Relative origins are stored in the carrier's local space so the target point moves
			// with the carrier; UpdateAI turns it back with TransformPoint.
			pos = trans.InverseTransformPoint(pos);
			dir = trans.InverseTransformDirection(dir);
			Vector3D v = pos;
			tno.Send("OnSetOrigin", Target.AllSaved, vehicle.uid, v, dir, grounded, true);
			OnSetOrigin(vehicle.uid, v, dir, grounded, true);
		}
		else SetOrigin(pos, dir, grounded);
	}

	/// <summary>
	/// Set the origin as a vehicle reference.
	/// </summary>

	public void SetOrigin(ControllableEntity vehicle, Vector3D pos, Vector3 dir, bool grounded)
	{
		if (vehicle != null) SetOrigin(vehicle, (Vector3)(pos - FloatingOrigin.positionOffset), dir, grounded);
		else SetOrigin(pos, dir, grounded);
	}

	/// <summary>
	/// Clear the attack origin.
	/// </summary>

	public void ClearOrigin()
	{
		// The saved OnSetOrigin is removed first, so players who join later do not bring back an
		// origin that has already been cleared.
		tno.RemoveSavedRFC("OnSetOrigin");
		tno.Send("OnClearOrigin", Target.Others);
		OnClearOrigin();
	}

	/// <summary>
	/// Clear the saved origin.
	/// </summary>

	[RFC] protected void OnClearOrigin ()
	{
		mHasOrigin = false;
		mOriginVehicle = null;
		mOriginIsRelative = false;
	}

	/// <summary>
	/// Set the attack origin. Can be relative to another vehicle.
	/// </summary>

	[RFC] protected void OnSetOrigin (ulong id, Vector3D pos, Vector3 dir, bool grounded, bool relative)
	{
		mOriginVehicle = ControllableEntity.Find(id);
		mOriginPos = pos;
		mOriginDir = dir;
		mOriginIsGrounded = grounded;
		mOriginIsRelative = relative;
		mHasOrigin = true;
	}

	/// <summary>
	/// Set the height offset variance.
	/// </summary>

	[RFC, IgnoredByTNet] protected void SetVR (float val) { mHeightVariance = val; }

	/// <summary>
	/// Try to fly!
	/// </summary>

	protected override void UpdateAI()
	{
		float time = Time.time;
		// Only the x and y axes are reset here; mExtra.z belongs to the height boost logic in
		// FixedUpdate.
		mInput.x = 0f;
		mInput.y = 0f;
		mExtra.x = 0f;
		mExtra.y = 0f;

		Vector3 up = Game.upDirection;

		ControllableEntity enemy = (combatRole == CombatRole.Attacker) ? mainEnemy : null;
		Vector3 direction, offset = mTrans.position;
		ControllableEntity alwaysTheTarget = null;
		ControllableEntity follow = followTarget;

		// If the vehicle has deviated too far away, clear the follow target
		if (follow != null && GetFlatDistanceTo(follow.truePosition) > 240f)
		{
			followTarget = null;
			follow = null;
		}

		if (enemy != null) alwaysTheTarget = enemy;
		else alwaysTheTarget = follow;

		if (mHasOrigin && enemy == null)
		{
			if (mainPlayer != null || follow)
			{
				ClearOrigin();
			}
		}

		base.UpdateAI();

		bool valid = false;
		bool returningToOrigin = false;
		mTargetPos = offset;
		bool smoothMove = hasMoveTarget;

		if (enemy != null)
		{
			// The enemy's velocity is added as a rough one-second lead, so the craft heads to
			// where the target will be and not where it is now.
			mTargetPos = enemy.trans.position + enemy.rb.velocity;
			valid = true;
		}
		else if (alwaysTheTarget != null)
		{
			// Main player should have priority over movement positions such as guarding something or holding near a tower
			if (smoothMove) mTargetPos = movePosition;
			else mTargetPos = alwaysTheTarget.trans.position + alwaysTheTarget.rb.velocity;
			valid = true;
		}
		else
		{
			// If we have a target position defined by whatever we created, always use it instead
			GlobalEntity ge = globalEntity;

			if (ge != null && ge.hasTargetPosition)
			{
				// Important: Convert to local coordinates
				mTargetPos = (Vector3)(ge.targetPosition - FloatingOrigin.positionOffset);
				valid = true;
			}
			else if (smoothMove)
			{
				// If the vehicle has been requested to move somewhere, move there
				mTargetPos = movePosition;
				valid = true;
				Debug.DrawLine(trans.position, mTargetPos, Color.red, 1f);
			}
			// If the vehicle has been set to travel back to a specific point or relative vehicle, do so
			else if (mHasOrigin)
			{
				if (mOriginIsRelative)
				{
					if (mOriginVehicle != null && mOriginVehicle.isActive)
					{
						Transform t = mOriginVehicle.trans;
						mTargetPos = t.TransformPoint((Vector3)mOriginPos);
						returningToOrigin = true;
						valid = true;
					}
					else
					{
						// Invalid origin -- clear it
						ClearOrigin();
					}
				}
				else
				{
					mTargetPos = (Vector3)(mOriginPos - FloatingOrigin.positionOffset);
					returningToOrigin = true;
					valid = true;
				}
			}
		}

		// Always fly up when returning to origin
		if (valid)
		{
			// Distance from the target
			Vector3 delta = mTargetPos - offset;
			float distanceToTarget = delta.magnitude;

			// Flat delta
			Vector3 flatDelta = delta;
			flatDelta.y = 0;
			float flatDistanceToTarget = flatDelta.magnitude;

			// Normalized deltas
			if (distanceToTarget > 0f) delta /= distanceToTarget;
			if (flatDistanceToTarget > 0f) flatDelta /= flatDistanceToTarget;

			// Always try to lift off the ground when flying back
			if (returningToOrigin)
			{
				if (mOriginIsGrounded)
				{
					// If a person is following us, there is no rush to take off
					// v = Starts at zero and ends at 1
					float next = (flatDistanceToTarget < 1f) ? 0f : 0.6f + 0.4f * Mathf.Clamp01((flatDistanceToTarget - 1f) * 0.25f);

					// Lift rises at once but falls slowly at 0.25 per second, so the craft settles
					// onto the pad and does not drop.
					if (next > mOriginLift) mOriginLift = next;
					else mOriginLift = Mathf.MoveTowards(mOriginLift, next, Time.deltaTime * 0.25f);
					liftForce = mOriginLift;

					// The origin is cleared only once lift has fully reached zero, which means the
					// landing is complete.
					if (liftForce == 0f) ClearOrigin();
				}
				else
				{
					liftForce = liftForceMultiplier;
					if (flatDistanceToTarget < 1f) ClearOrigin();
				}
			}
			else liftForce = liftForceMultiplier;

			// If we need to move horizontally, do so
			if (flatDistanceToTarget > 0.01f)
			{
				if (enemy == null)
				{
					if (returningToOrigin)
					{
						// Taking off the current velocity aims short of the point, which acts as
						// braking so the craft does not overshoot.
						mTargetPos = mTargetPos - mRb.velocity;
					}
					else if (mFollow != null || mTarget != null)
					{
						float stop_dist = followDistance;
						if (Get("target") != null) stop_dist = 5f;
						// The stop and slow band is about plus or minus 20% of the follow
						// distance, but never wider than 3 units; e.g. 20 gives a band of 17 to
						// 23, and the floors then keep at least 3 and 7.
						float stop = Mathf.Max(stop_dist - 3f, stop_dist * 0.8f);
						float slow = Mathf.Min(stop_dist + 3f, stop_dist * 1.2f);

						if (stop < 3f) stop = 3f;
						if (slow < 7f) slow = 7f;
						// The craft aims at a point that stays between stop and slow units short
						// of the leader along the flat line, so it holds station and does not ram
						// it.
						mTargetPos = mTargetPos - mRb.velocity - flatDelta * Mathf.Clamp(flatDistanceToTarget, stop, slow);
					}
				}
				else if (!mHasResourcesToFire || mCombatOverride == CombatOverride.RunAway || mCombatOverride == CombatOverride.WaitForPower)
				{
					// Run away when outnumbered
					float stop = 0f;
					float slow = 15f;

					// A flee point is set 200 units on the far side of the enemy, and all the
					// deltas are worked out again from there.
					mTargetPos -= flatDelta * 200f;
					delta = mTargetPos - offset;
					distanceToTarget = delta.magnitude;

					flatDelta = delta;
					flatDelta.y = 0;
					flatDistanceToTarget = flatDelta.magnitude;

					if (distanceToTarget > 0f) delta /= distanceToTarget;
					if (flatDistanceToTarget > 0f) flatDelta /= flatDistanceToTarget;

					mTargetPos = mTargetPos - mRb.velocity - flatDelta * Mathf.Clamp(flatDistanceToTarget, stop, slow);

					if (mHasWeapons)
					{
						// Armed craft keep facing the enemy while backing off so they can still
						// shoot; unarmed craft clear the enemy and simply turn and fly away.
						delta = -delta;
						flatDelta = -flatDelta;
					}
					else enemy = null;
				}
				else
				{
					// Vehicle stats factor into position picking
					float aggression = isJammed ? 0.6f : 1f;

					// If the ship has increased threat level, reduce aggression
					float threatMult = enemy.moddedThreatMult;
					if (threatMult > 1f)
					{
						// A higher threat lowers aggression to 1 / threat but never below 0.5;
						// e.g. threat 1.5 gives 0.67.
						float minAggro = 1f / threatMult;
						if (minAggro < 0.5f) minAggro = 0.5f;
						if (aggression > minAggro) aggression = minAggro;
					}

					// If we're strafing all the time, cut down on aggression a bit -- we want to make full use of it
					if (mHasTargetLock)
					{
						if (alwaysStrafe || !(enemy as AirVehicle))
						{
							if (aggression > 0.7f) aggression = 0.7f;
						}
					}
					// Otherwise, players always get bonus aggression, while others cut down on it a bit
					else if (aggression > 0.7f) aggression = 0.7f;

					// Final distance
					float start_stop_dist = mWeaponRange.x * aggression;
					float start_slow_dist = mWeaponRange.y * aggression;
					// The minimum standoff is 10 units against aircraft and 20 against others, but
					// always at least 5 inside the maximum weapon range.
					float min = Mathf.Min(mWeaponRange.y - 5f, (enemy as AirVehicle) ? 10f : 20f);
					float max = min + 5f;

					if (start_stop_dist < min) start_stop_dist = min;
					if (start_slow_dist < max) start_slow_dist = max;

					// Move towards whatever is optimal between the two vehicles right now
					mTargetPos = mTargetPos - mRb.velocity - flatDelta * Mathf.Clamp(flatDistanceToTarget, start_stop_dist, start_slow_dist);
				}

				Vector3 fwd = TurnToTarget(delta, up, enemy, returningToOrigin, GameTools.GetFlatDistance(mTargetPos, offset));

				// If we're close to the target and have an enemy, add a bit of strafing into the mix to add combat dynamics
				if (mHasWeapons && !returningToOrigin && mCombatOverride == CombatOverride.None &&
					mHasResourcesToFire && enemy != null)
				{
					if (!mHasTargetLock || alwaysStrafe)
					{
						Vector3 perp = Vector3.Cross(flatDelta, up);

						if (mNextFlipStrafe < time)
						{
							mNextFlipStrafe = time + Random.Range(3f, 25f);
							mFlipStrafe = !mFlipStrafe;
						}

						if (mFlipStrafe) perp = -perp;

						// Strafe direction is flipped again when it points mostly backwards (dot
						// below -0.5), so the craft strafes forward and does not reverse.
						if (Vector3.Dot(perp, fwd) < -0.5f) perp = -perp;
						// The strafe offset is a quarter of the flat distance, kept between 5 and
						// 10 units.
						mTargetPos += perp * Mathf.Clamp(flatDistanceToTarget * 0.25f, 5f, 10f);
					}
				}

				flatDelta = mTargetPos - offset;
				flatDelta.y = 0;
				flatDistanceToTarget = flatDelta.magnitude;
				if (flatDistanceToTarget > 0f) flatDelta /= flatDistanceToTarget;

				if (flatDistanceToTarget > 0.01f)
				{
					float remainingDistance = flatDistanceToTarget;
					// Returning craft aim at the exact spot, while others stop 2 units short to
					// avoid jitter around the target.
					float start = returningToOrigin ? 0f : 2f;

					if (remainingDistance > start)
					{
						// Convert the direction vector to local space as'an axis
						Vector3 localDir = mTrans.InverseTransformDirection(flatDelta);
						remainingDistance -= start;

						float power;

						if (returningToOrigin)
						{
							if (turbineSpeed < 0.15f) power = 0f;
							else power = 0.2f + 0.8f * Mathf.Clamp01(remainingDistance / 30f);
						}
						else if (mFollow != null && !smoothMove)
						{
							power = Mathf.Clamp01(remainingDistance / Mathf.Max(followDistance * 0.3f, 10f));
						}
						else power = Mathf.Clamp01(remainingDistance / 10f);

						// Apply the new values
						mExtra.y = localDir.x * power;
						mInput.y = localDir.z * power;
					}
				}
			}
		}
		else UpdateNoInput();
	}

	/// <summary>
	/// Turn towards the target specific direction.
	/// </summary>

	protected Vector3 TurnToTarget(Vector3 dir, Vector3 up, ControllableEntity enemy, bool returningToOrigin, float distanceToTarget)
	{
		// If not already facing up, rotate horizontally to face the target direction
		Vector3 forward = mTrans.forward;

		// Skipped when the nose points almost straight up (dot 0.99 or more), where a flat heading
		// can't be worked out.
		if (Vector3.Dot(up, forward) < 0.99f)
		{
			Vector3 to = dir;

			// If moving towards the origin, prefer its direction -- only switch to movement direction if very close
			if (returningToOrigin && distanceToTarget < 30f && enemy == null)
				to = (mOriginIsRelative && mOriginVehicle != null) ? mOriginVehicle.trans.TransformDirection(mOriginDir) : mOriginDir;

			Vector3 flat = Vector3.ProjectOnPlane(to, up);

			Vector3 right = Vector3.Cross(forward, up).normalized;
			forward = Vector3.Cross(up, right).normalized;

			// Active target destination is flat
			flat.y = 0;
			float flatMag = flat.magnitude;

			if (flatMag > 0f)
			{
				flat /= flatMag;

				// Direction and angle to the destination
				float ang = Vector3.Angle(flat, forward);
				float dot = Vector3.Dot(right, flat);

				// Figure out the deviation angle
				float sign = (dot < 0f ? -1f : 1f);
				float deviationAngle = (enemy != null ? (sign < 0f ? -idealAngle : idealAngle) : 0f);

				// This "error" value will be negative for left side and positive for right side
				float error = Interpolation.WrapAngle(ang * sign - deviationAngle);

				// Allow for some leeway when aligning as aiming at an angle is better for the creature than 100% straight aim
				float range = returningToOrigin ? 1f : 5f;

				if (error < -range || error > range)
				{
					// The turn rate grows past a dead zone (1 degree when returning, 5 otherwise)
					// and is full at 40 or 20 degrees past it; the minus sign is needed for the
					// yaw axis.
					mExtra.x = -Mathf.Clamp(Mathf.Sign(error) * (Mathf.Abs(error) - range) / (returningToOrigin ? 40f : 20f), -1f, 1f);
				}
			}
			else mExtra.x = 0f;
		}
		return forward;
	}

	// Shared state variables
	[System.NonSerialized] float mLastForce = 0f;

	[System.NonSerialized] Wheel[] mWheels;

	/// <summary>
	/// Forces are calculated in FixedUpdate() and applied on the next physics update. Since we might be modifying input's extra axes inside this
	/// function, it's important that synchronization happens at in Update() right after.
	/// We don't do it here because it could create packet spam -- in case FixedUpdate() happens multiple times before Update().
	/// </summary>

	protected override void FixedUpdate()
	{
		// Current lift based on engine RPMs
		float lift = turbineSpeed;

		// This is a virtual aircraft -- just apply the padding for animation and exit
		if (isDestroyed || rb == null || mRb.isKinematic)
		{
			// Cosmetic item because... erm... cosmetic only should be able to animate?
			if (lift != 0f && isDestroyed)
			{
				var cosmeticAps = attachmentPoints;

				if (cosmeticAps != null)
				{
					bool first = true;

					for (int i = 0, imax = cosmeticAps.Length; i < imax; ++i)
					{
						VehicleAttachmentPoint ap = cosmeticAps[i];

						if (ap == null)
							continue;

						VehicleTurbine vt = ap.functionalPart as VehicleTurbine;

						if (vt == null)
							continue;

						float a;
						float b;
						float c;
						float d;

						vt.CustomUpdate(lift, 0f, Time.deltaTime, out a, out b, out c, out d, false, first);
						first = false;
					}
				}
			}

			if (rcsVisualizer != null)
				rcsVisualizer.TurnOff();

			return;
		}

		base.FixedUpdate();

		// Maximum velocity (even when falling)
		Vector3 vel = mRb.velocity;
		float rbMagnitude = vel.sqrMagnitude;
		float rbSpeed = vel.x * vel.x + vel.z * vel.z;

		// Anything faster than 50 is treated as broken physics and both velocities are zeroed.
		if (rbMagnitude > 50f * 50f)
		{
			mRb.velocity = Vector3.zero;
			mRb.angularVelocity = Vector3.zero;
		}

		// Aircraft in hangars should power down
		if (containerHangar != null)
		{
			if (mTurbineSpeed == -1f)
			{
				mTurbineSpeed = 0f;
			}
			else
			{
				mTurbineSpeed = Mathf.Lerp(mTurbineSpeed, 0f, Time.deltaTime);
			}

			if (mHasOrigin && this.isMine)
				ClearOrigin();

			if (rcsVisualizer != null)
				rcsVisualizer.TurnOff();

			return;
		}

		bool isMine = this.isMine;

		Vector3 pos = mRb.position;
		// The hover probe is pushed ahead in proportion to forward speed, so terrain ahead is seen
		// before the craft reaches it.
		Vector3 hoverPoint = pos + trans.forward * (boundsRadius * 0.65f * relativeForwardVelocity);
		Quaternion rot = QuaternionD.Normalize(mRb.rotation);
		Matrix4x4 mat = Matrix4x4.TRS(pos, rot, Vector3.one);
		// Transposing works as an inverse only because the matrix has unit scale and a normalized
		// rotation.
		Matrix4x4 inv = mat.transpose;
		float offset = hoverHeight + 1f;
		Vector3 gravityDir = Game.gravityDirection;
		float gravityMag = Game.gravityMagnitude;

		// With no gravity, lift and hover can't be worked out, so no forces are applied at all.
		if (gravityMag == 0f) return;

		// If the lift is in the air, attempt to fly
		bool wallWalking = (lift > 0.01f);
		Vector3 hoverHitPoint = hoverPoint;

		if (wallWalking)
		{
			Ray ray = new Ray(hoverPoint - gravityDir, gravityDir);
			Plane p = new Plane(-gravityDir, 0f);
			float dist;

			// The ground plane through the origin caps the ray, and a real hit within hoverHeight
			// + 1 takes its place.
			if (p.Raycast(ray, out dist))
			{
				hoverHitPoint = ray.GetPoint(dist);
			}

			if (Physics.Raycast(ray, out mHit, Mathf.Min(dist, offset), mHoverMask))
			{
				hoverHitPoint = mHit.point;
			}
		}

		// Yaw is controlled by the input's horizontal axis combined with the extra panning axis
		float yawInput = Mathf.Clamp(mInput.x + mExtra.x, -1f, 1f);
		bool flipRequested = canFlipUpright;
		float liftForce = this.liftForce;
		bool updateExtra = false;

		// Flying controls involve axes from both input and extra
		Vector2 finalInput = new Vector2(Mathf.Clamp(mInput.x + mExtra.y, -1f, 1f), mInput.y);
		// Diagonal input is pulled halfway toward unit length; e.g. (1,1) becomes about
		// (0.85,0.85).
		if (finalInput.sqrMagnitude > 1f) finalInput = Vector2.Lerp(finalInput, finalInput.normalized, 0.5f);

		// If height boost was enabled at the start, it's in progress and it shouldn't be cancelled
		bool prevHeightBoost = mHeightBoost;
		mHeightBoost = (wallWalking && liftForce == 1f && boost != null && boost.isActive);

		if (wallWalking)
		{
			if (flipRequested)
			{
				if (isMine && isAIControlled)
					FlipMe();
			}
			else
			{
				// Avoid obstacles ahead
				if (mAntiCollision || isAIControlled)
				{
					if (rbSpeed > 1f && liftForce > 0.55f)
					{
						// Look ahead along the current velocity combined with the desired movement
						Vector3 probe = new Vector3(finalInput.x, 0f, finalInput.y);
						probe = vel * 2f + mat.MultiplyVector(probe) * 5f;
						float probeLength = probe.magnitude;
						float castLength = probeLength - collisionRadius;

						if (probeLength > 0.001f && castLength > 0.001f && Physics.SphereCast(hoverPoint,
							collisionRadius, probe / probeLength, out mRayForward, castLength, mCollisionMask))
						{
							Vector3 v = mRayForward.point - hoverPoint;
							float distToWall = v.magnitude;

							if (distToWall > 0.01f)
							{
								v /= distToWall;
								v = mTrans.InverseTransformDirection(v);
								// Push-back grows as the wall gets nearer: 2x at contact and 0 at
								// the end of the probe. Any hit also forces a height boost to
								// climb over.
								v *= (2f - 2f * distToWall / probeLength);
								finalInput.x -= v.x;
								finalInput.y -= v.z;
								mHeightBoost = true;
							}
						}
					}
				}

				// Clamp the local input values
				finalInput.x = Mathf.Clamp(finalInput.x, -1f, 1f);
				finalInput.y = Mathf.Clamp(finalInput.y, -1f, 1f);
			}
		}

		// Only send updates over when engines are enabled, and when players change them from within
		if (mHeightBoost != prevHeightBoost)
		{
			if (mHeightBoost) mBoostActive = Time.time + 1f;
			else if (mBoostActive > Time.time) mHeightBoost = true;
		}

		if (mHeightBoost)
		{
			liftForce = 1f;
			mExtra.z = 1f;
		}
		else mExtra.z = 0f;

		// Only send over updates when the Z has changed, and only do this from within
		updateExtra = (mLastExtra.z != mExtra.z);

		Vector3 altPos = pos;
		altPos.y += mRb.velocity.y;

		// Bonus lift as the altitude increases. After 20 meters, the curve goes off.
		float torqueMult = Mathf.Clamp01((pos.y - 20f) / 40f);
		// With boost on, the bonus is 0.5 below 20 m and falls to 0 at 60 m; e.g. at 40 m it is
		// 0.25.
		float liftBonus = (mExtra.z > 0f) ? mExtra.z * Mathf.Lerp(0.5f, 0f, torqueMult) : mExtra.z * 0.6f;

		// Final lift force
		float controlLift = isActiveAndPowered ? liftForce * (1f + mHeightVariance) + liftBonus : 0f;
		if (controlLift < 0f) controlLift = 0f;

		if (controlLift > 0f && isMine && mCr.isRepairing)
		{
			SkillER skillER = GetSkill<SkillER>();

			if (skillER == null || !skillER.shouldBeActive)
			{
				mCr.CancelAllRepairs();
			}
		}

		// If we're about to flip, assume that the thruster require zero lift to operate
		if (flipRequested) controlLift = 0f;

		// Thruster power values
		float lCount = 0f;
		float driveForce = 0f;
		float rpm = 0f;
		float minDim = Time.deltaTime;
		mSpeedMult = 0f;

		VehicleAttachmentPoint[] aps = attachmentPoints;

		if (aps != null)
		{
			bool first = true;
			// The turbine count is read once and kept; a count of 0 skips the averaging below.
			if (mTurbineCount == -1) mTurbineCount = CountAPs("turbine");

			for (int i = 0, imax = aps.Length; i < imax; ++i)
			{
				VehicleAttachmentPoint ap = aps[i];
				if (ap == null) continue;
				VehicleTurbine vt = ap.functionalPart as VehicleTurbine;
				if (vt == null) continue;

				float a;
				float b;
				float c;
				float d;

				vt.CustomUpdate(lift, controlLift, minDim, out a, out b, out c, out d, mHeightBoost && !isAIControlled, first);
				first = false;

				lCount += a;
				rpm += b;
				mSpeedMult += c;
				driveForce += d;
			}
		}

		if (mTurbineCount != 0)
		{
			lCount /= mTurbineCount;
			rpm /= mTurbineCount;
			mSpeedMult /= mTurbineCount;
			driveForce /= mTurbineCount;
		}

		if (mTurbineSpeed != -1f)
		{
			// The speed follows the averaged RPM slowly, at half the frame time per step, so
			// engines spool up and down.
			mTurbineSpeed = Mathf.Lerp(mTurbineSpeed, rpm, minDim * 0.5f);
			lift = mTurbineSpeed;
		}
		else mTurbineSpeed = rpm;

		AdvancedDrag drag = this.drag;

		if (drag != null)
		{
			// Angular drag increases the quicker the vehicle engines accelerate
			drag.minAngularDrag = Mathf.Lerp(0f, 2f, lift * 2f);
		}

		if (isMine && mGear != null) mGear.isExtended = (lift < 0.6f);

		// If there is no lift, we're not going to be able to move
		if (lCount == 0f)
		{
			// Without turbines a small fake lift keeps the load ratio finite, and the craft counts
			// as heavily overloaded.
			lCount = 0.1f;
		}
		else
		{
			// NPCs have their own mechanics
			lCount *= idealMassMultiplier * moddedIdealMassMult;
		}

		// We need to adjust lift by how much weight we are carrying.
		// If the load goes beneath 1.0, the vehicle will draw less power.
		float sm = selfMass;
		float tm = totalMass;

		// NPC lift always matches their mass, so they are never overloaded.
		if (isNPCFaction && tm > lCount) lCount = tm;

		float havePower = Mathf.Min(lCount, tm);
		float powerLeft = Mathf.Min(1f, lCount / tm);
		// Load is mass over lift; 2 or more means twice what the turbines carry, and the craft
		// then gets no flight forces at all.
		currentLoad = lCount > 0f ? tm / lCount : 2f;

		if (currentLoad >= 2f)
		{
			if (isControlledByMe)
			{
				float time = Time.time;

				if (mNextOverloadedMessage < time)
				{
					// Warns at most once every 30 seconds, and only shows the dialog when out of
					// combat with more than half power.
					mNextOverloadedMessage = time + 30f;
					AddHUDText("OverloadedNote", 3f, true);

					// Explain the problem and offer to open the inventory
					if (isControlledByMe && !isInCombat && powerPercent > 0.5f)
						UIDialogWindow.Show(Localization.Get("OverloadedNote", true), Localization.Get("OverloadedInfo", true), UIPlayerInventory.Show);
				}
			}
		}
		else if (wallWalking)
		{
			// Minimum speed for lift to increase
			float rps = relativeForwardVelocity;

			// figure out if we're above the ground...
			// the max airspeed can affect it as well, trying to make it so it doesn't plow into the ground at low speeds
			// or when turbines are more powerful than expected
			float hp = hoverHeight * (1f + Mathf.Max(liftBonus, rps));
			float scale = Mathf.Clamp((altPos.y - (hoverHitPoint.y + hp)) / hp, -1f, 1f);
			// The height error is squared with its sign kept, then taken from 1: 1 at the hover
			// height, 2 far below, 0 far above.
			scale = 1f - scale * scale * Mathf.Sign(scale);

			// If it's too low, make it want to go up - when using lift that generates lift "artifically"
			if (generatesLift)
			{
				if (mLastForce > scale)
				{
					mLastForce = scale;
				}
				else
				{
					// While speed is low the value follows the target at once; at full speed it
					// moves at 0.2 per second. Drops always apply at once.
					mLastForce = Mathf.Lerp(scale, Mathf.MoveTowards(mLastForce, scale, Time.deltaTime * 0.2f), rps);
				}
				scale = mLastForce;
			}

			// Translate the velocity into local space
			float maxVelocity = maximumVelocity;
			Vector4 lv4 = inv * (Vector4)vel;
			float lv_x = lv4.x / -maxVelocity;
			float lv_z = lv4.z / -maxVelocity;

			// Make airplane fight all movement when its speed is greater than it's input
			finalInput.x = Mathf.Clamp(Mathf.Lerp(lv_x, finalInput.x + lv_x, Mathf.Abs(finalInput.x)), -1f, 1f);
			finalInput.y = Mathf.Clamp(Mathf.Lerp(lv_z, finalInput.y + lv_z, Mathf.Abs(finalInput.y)), -1f, 1f);

			// Power is based on the relation of load to lift, multiplied by turbine speed
			float power = selfMass * powerLeft * Mathf.Clamp01(lift);

			// gravity/level influence starts dampened but matches rotation- so when inverted, it's fighting against itself
			Vector3 lg = inv.MultiplyVector(gravityDir);

			// Get the axes and values.
			Vector3 pitchDir = new Vector3(-lg.x, 0f, -lg.z);
			pitchDir.x = Mathf.Clamp(pitchDir.x, -1f, 1f);
			pitchDir.z = Mathf.Clamp(pitchDir.z, -1f, 1f);

			// Acos of the local gravity part gives the tilt: 1 when level, falling or rising
			// toward 0 or 2 at 90 degrees.
			float pitchValue = Mathf.Acos(pitchDir.x) * Mathf.Rad2Deg / 90f;
			float rollValue = Mathf.Acos(pitchDir.z) * Mathf.Rad2Deg / 90f;

			// Validate pitch and roll to have some leeway from level (so they don't always fight the player)
			float pitchInput = (1f - pitchValue) / (maxRoll * powerLeft);
			float rollInput = (1f - rollValue) / (maxPitch * powerLeft);

			// Thruster support
			float forwardInput = 0f;
			float sideInput = 0f;

			// Check thruster positions and power to see if they'll produce more rotational power
			if (finalInput.y > 0f && forwardThrust != 0f) { }
			else if (finalInput.y < 0f && backThrust != 0f) { }
			else forwardInput = finalInput.y;

			if (finalInput.x > 0f && rightThrust != 0f) { }
			else if (finalInput.x < 0f && leftThrust != 0f) { }
			else sideInput = finalInput.x;

			// Additional lift torque
			float ltMult = (liftTorque != 0f) ? Mathf.Abs(finalInput.x * (liftTorque * yawTorque) * Mathf.Clamp01(lv4.z / maxVelocity)) : 0f;

			// Apply the thrust and torque
			forwardInput = forwardInput * powerLeft + rollInput - ltMult;
			sideInput = -(sideInput * powerLeft + pitchInput);
			mRb.AddRelativeTorque(forwardInput * pitchTorque * power, yawInput * yawTorque * power, sideInput * rollTorque * power);

			// Calculate the forward and right directions for linear force purposes
			Vector3 fwd = mat.MultiplyVector(Vector3.forward);
			Vector3 right = Vector3.Cross(fwd, gravityDir).normalized;
			fwd = Vector3.Cross(gravityDir, right).normalized;
			Vector3 gravityF = (fwd * pitchDir.z + right * pitchDir.x) * gravityMag;

			// Add thruster-affected force
			if (rightThrust != 0f && finalInput.x > 0f) gravityF -= right * (finalInput.x * rightThrust * powerLeft);
			if (leftThrust != 0f && finalInput.x < 0f) gravityF -= right * (finalInput.x * leftThrust * powerLeft);
			if (forwardThrust != 0f && finalInput.y > 0f) gravityF -= fwd * (finalInput.y * forwardThrust * powerLeft);
			if (backThrust != 0f && finalInput.y < 0f) gravityF -= fwd * (finalInput.y * backThrust * powerLeft);

			// Apply the lift
			mRb.AddForce((gravityDir * (gravityMag * scale) + gravityF) * (-havePower * lift));

			if (rcsVisualizer != null)
			{
				Vector2 viz = finalInput;

				if (viz.x < 0f && leftThrust == 0f)
				{
					viz.x = 0f;
				}
				else if (viz.x > 0f && rightThrust == 0f)
				{
					viz.x = 0f;
				}

				if (viz.y < 0f && backThrust == 0f)
				{
					viz.y = 0f;
				}
				else if (viz.y > 0f && forwardThrust == 0f)
				{
					viz.y = 0f;
				}

				// Raw player input is shown even where no thruster exists, so the visuals follow
				// the keys.
				if (input.y > 0.01f)
				{
					viz.y = Mathf.Max(viz.y, input.y);
				}
				else if (input.y < -0.01f)
				{
					viz.y = Mathf.Min(viz.y, input.y);
				}

				if (input.x > 0.01f)
				{
					viz.x = Mathf.Max(viz.x, input.x);
				}
				else if (input.x < -0.01f)
				{
					viz.x = Mathf.Min(viz.x, input.x);
				}

				rcsVisualizer.Set(new Vector3(viz.x, 0f, viz.y), forwardInput / powerLeft, yawInput / powerLeft, sideInput / powerLeft);
			}
		}
		else if (rcsVisualizer != null)
		{
			rcsVisualizer.TurnOff();
		}

		// Sending is done only when the boost axis changes, which limits network traffic.
		if (updateExtra && isMine) SyncInput(true);
	}

	/// <summary>
	/// Update the erratic height variance and do other infrequent actions.
	/// </summary>

	public override void InfrequentUpdate()
	{
		base.InfrequentUpdate();

		// Only the host can do vital AI stuff
		if (isMine && tno.canSend)
		{
			float time = Time.time;

			// Randomize the height offset every now and then
			if (mNextVariance < time)
			{
				mNextVariance = time + Random.Range(3f, 6f);
				// Only negative variance, at most -2.5% lift, so craft bob slightly without
				// climbing past hover height.
				mHeightVariance = Random.Range(-0.025f, 0f);
				tno.Send("SetVR", Target.OthersSaved, mHeightVariance);
			}

			// NPC airships that have nothing better to do should wander
			if (mainEnemy == null && mainPlayer == null)
			{
				if (isExpired)
				{
					// If we've already reached the goal or don't have one, assign a new destination
					if (!hasMoveTarget || GetFlatSqrDistanceTo(movePosition) < (1000f * 1000f))
					{
						Vector3D dest = truePosition;
						dest += (Vector3D)(Quaternion.Euler(0f, Random.Range(-180f, 180f), 0f) * Vector3.forward) * 10000;
						SetMoveTarget(dest);
						return;
					}
				}

				// Attack the preset target
				if (mAttack != 0 && tno.canSend)
				{
					if (mAttack == 1)
					{
						// Player airship -- defend whoever it was made for
						ulong playerID = Get<ulong>("creatorID");
						Player player = Game.GetPlayer(playerID);

						if (player != null)
						{
							ControllableEntity ce = ControllableEntity.Find(player, false);

							if (ce != null)
							{
								Aggro(ce);
							}
						}
					}
					else
					{
						// Attack an existing vehicle
						ControllableEntity ce = ControllableEntity.Find(mAttack);

						if (ce != null)
						{
							Aggro(ce);
						}
						else
						{
							Set("attack", null);
						}
					}
				}

				// Attack a faction's capital
				ulong oid = Get<ulong>("capture");

				if (oid != 0)
				{
					FactionOutpost outpost = FactionOutpost.Find(oid);

					if (outpost != null && outpost.factionID != factionID)
					{
						Vector3D pos = outpost.truePosition;
						ControllableEntity nearestTarget = null;

						// Find a defender near the outpost
						foreach (ControllableEntity en in ControllableEntity.list)
						{
							if (!en.isActive || !en.worthAttacking || outpost.GetReaction(en) != GameFaction.Reaction.Allied) continue;

							// Only target creatures and vehicles within some distance
							if (en.GetFlatSqrDistanceTo(pos) < 333f * 333f)
							{
								nearestTarget = en;
								break;
							}
						}

						// If there are no enemies nearby, keep bombarding this outpost
						if (nearestTarget == null)
						{
							mHasOrigin = true;
							Vector3D delta = pos - truePosition;
							delta.y = 0;

							double sqrDist = delta.sqrMagnitude;

							if (sqrDist < 30f * 30f)
							{
								mOriginIsGrounded = true;
							}
							else
							{
								double dist = delta.magnitude;
								// A grounded origin is placed 20 units short of the outpost on the
								// approach line; damage applies only within 150 units.
								SetOrigin(pos - ((dist < 20f) ? delta : delta / dist * 20f), (Vector3)delta, true);

								if (sqrDist < 150f * 150f)
								{
									outpost.ApplyDamage(0, DamageResistance.DamageType.Raw, this);
								}
							}
						}
						// Let the NPC attack the enemy vehicle that has entered buildable's area and is messing up the conquest
						else Aggro(nearestTarget);
					}
					// Non-player vehicles should expire once the capture point changes hands
					else if (isNPCFaction) Expire();
				}
			}
		}
	}

	[ContextMenu("Force fix")]
	void ForceFix ()
	{
		Set("target", FactionOutpost.list.buffer[0].truePosition);
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		DataNode a = Get("attack");
		// A bool attack value maps to 1, and a missing value maps to 0, which means no attack.
		mAttack = (a != null ? (a.value is bool ? 1ul : a.Get<ulong>()) : 0ul);
		mAntiCollision = Get<bool>("ac", true);
	}

	/// <summary>
	/// Override paint color, allowing for per-component color.
	/// </summary>

	[GameOption(500, true), DoNotObfuscate, Validator("isControlledByMe")]
	public void ShowColorPicker()
	{
		if (ColorPicker.instance != null)
			ColorPicker.instance.Show(this, colorType);
	}

	/// <summary>
	/// Append attack-related information.
	/// </summary>

	protected override void AppendFriendlyTooltipText (System.Text.StringBuilder sb)
	{
		// Append the speed
		if (sb.Length != 0) sb.Append("\n");
		// The tooltip shows max velocity multiplied by 10 as km/h.
		GameTools.AppendLocalizedFormat(sb, "maxSpeedStat", GameTools.HighlightText((maximumVelocity * 10f).ToString("N0") + " " + Localization.Get("kmh", true)));
		base.AppendFriendlyTooltipText(sb);
	}
}

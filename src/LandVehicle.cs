using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// A vehicle that drives on wheels: its engine turns the powered wheels, its suspension carries it and can make it jump,
/// and its brakes hold it when nobody is pressing on.
/// </summary>

public class LandVehicle : Vehicle
{
	[Header("Land Vehicle")]
	[Tooltip("Torque each wheel's brakes apply when fully braking, per ton the vehicle weighs")]
	public float brakeTorque = 2f;

	[Tooltip("Engine pitch modifier that affects the installed engine")]
	public float pitchMultiplier = 1f;

	[System.NonSerialized] float mBrake = 0f;
	[System.NonSerialized] float mMaxSpeed = 9f;
	[System.NonSerialized] bool mGrounded = false;
	[System.NonSerialized] float[] mAntiDrift;
	[System.NonSerialized] float mAntiDriftEnd = 0f;
	[System.NonSerialized] VehicleWheels mWheelsPart;

	/// <summary>
	/// How hard the vehicle is braking, from 0 to 1.
	/// </summary>

	public float brake01 { get { return mBrake; } }

	/// <summary>
	/// Paint the vehicle in the colour picker, an option of the vehicle the player controls as on the other vehicles.
	/// </summary>

	[GameOption(500, true), DoNotObfuscate, Validator("isControlledByMe")]
	public void ShowColorPicker () { ColorPicker.instance.Show(this); }

	/// <summary>
	/// Whether any of the wheels is on the ground.
	/// </summary>

	public bool isGrounded { get { return mGrounded; } }

	/// <summary>
	/// How compressed the suspension is, on average over the wheels: 0 = fully extended, 1 = fully compressed.
	/// </summary>

	public float currentSuspensionCompression
	{
		get
		{
			if (mWheels == null || mWheels.Length == 0) return 0f;
			float sum = 0f;
			for (int i = 0; i < mWheels.Length; ++i) sum += mWheels[i].currentCompression;
			return sum / mWheels.Length;
		}
	}

	/// <summary>
	/// Strength of the hydraulic jump, with the vehicle's modifiers.
	/// </summary>

	public float moddedHydraulicMult { get { return 1f + statModifiers.GetValueOrDefault().hydraulics; } }

	/// <summary>
	/// Top speed the engine gave the vehicle on its last update.
	/// </summary>

	public override float maximumVelocity { get { return mMaxSpeed; } }

	/// <summary>
	/// The wheels stop keeping the vehicle from sliding for a moment, so a jump can push it sideways.
	/// </summary>

	public void CancelAntiDrift ()
	{
		if (mWheels == null) return;

		if (mAntiDrift == null)
		{
			mAntiDrift = new float[mWheels.Length];
			for (int i = 0; i < mWheels.Length; ++i) mAntiDrift[i] = mWheels[i].antiDrift;
		}

		for (int i = 0; i < mWheels.Length; ++i) mWheels[i].antiDrift = 0f;
		mAntiDriftEnd = Time.time + 1f;
	}

	/// <summary>
	/// The player jumps with the hydraulics.
	/// </summary>

	protected override void UpdatePlayerInput ()
	{
		base.UpdatePlayerInput();

		if (InputManager.goUpKey.isPressed && !UICamera.inputHasFocus)
		{
			VehicleSuspension sus = GetPart<VehicleSuspension>(true);
			if (sus != null) sus.ActivateHydraulics();
		}
	}

	/// <summary>
	/// The AI drives towards its enemy, where it was told to go, or after the entity it follows, and gets back on its
	/// wheels when it tipped over.
	/// </summary>

	protected override void UpdateAI ()
	{
		base.UpdateAI();

		if (canFlipUpright)
		{
			VehicleSuspension sus = GetPart<VehicleSuspension>(true);
			if (sus != null) sus.ActivateHydraulics();
		}

		ControllableEntity enemy = (combatRole == CombatRole.Attacker && mHasWeapons && mCombatOverride == CombatOverride.None) ? mainEnemy : null;
		ControllableEntity follow = followTarget;
		Vector3 dest;
		float stop;

		if (enemy != null) { dest = enemy.trans.position; stop = mWeaponRange.x; }
		else if (hasMoveTarget) { dest = movePosition; stop = 2f; }
		else if (follow != null) { dest = follow.trans.position; stop = followDistance; }
		else
		{
			UpdateNoInput();
			return;
		}

		Vector3 local = trans.InverseTransformDirection(dest - trans.position);
		local.y = 0f;
		float dist = local.magnitude;
		float angle = Vector3.Angle(Vector3.forward, local);
		if (local.x < 0f) angle = -angle;

		// Steer towards the destination, slowing down to turn around, and stop within the stopping distance
		Vector2 next;
		next.x = Mathf.Clamp(angle / 30f, -1f, 1f);
		next.y = Mathf.Clamp01((dist - stop) / 5f);
		if (Mathf.Abs(angle) > 90f) next.y *= 0.5f;
		mInput = Vector2.MoveTowards(mInput, next, Time.deltaTime * 2.5f);
	}

	/// <summary>
	/// The installed wheels part decides what the wheels look like.
	/// </summary>

	public override void InfrequentUpdate ()
	{
		base.InfrequentUpdate();
		VehicleWheels part = GetPart<VehicleWheels>();
		if (part == mWheelsPart || mWheels == null) return;
		mWheelsPart = part;

		for (int i = 0; i < mWheels.Length; ++i)
		{
			Wheel w = mWheels[i];
			bool left = trans.InverseTransformPoint(w.trans.position).x < 0f;
			if (part != null) w.UpdateRenderer(left ? part.left : part.right, part.mat);
			else w.UpdateRenderer(null, null);
		}
	}

	/// <summary>
	/// The engine turns each powered wheel up to its top speed; without input, or against the way the vehicle goes, the
	/// wheels brake. Wheels that can steer, steer.
	/// </summary>

	protected override void FixedUpdate ()
	{
		if (isDestroyed || rb == null || mRb.isKinematic || mWheels == null) return;

		float delta = Time.deltaTime;
		float throttle = mInput.y;
		float torque = 0f;
		float maxSpeed = 9f;

		VehicleEngine engine = GetPart<VehicleEngine>();
		if (engine != null) engine.CustomUpdate(throttle, delta, out torque, out maxSpeed);
		mMaxSpeed = maxSpeed;

		float speed = forwardVelocity;

		if (Mathf.Abs(throttle) < 0.01f)
		{
			mBrake = 1f;
			torque = 0f;
		}
		else if (throttle * speed < 0f && Mathf.Abs(speed) > 0.5f)
		{
			mBrake = Mathf.Abs(throttle);
			torque = 0f;
		}
		else
		{
			mBrake = 0f;
			if (Mathf.Abs(speed) > maxSpeed) torque = 0f;
		}

		// Engine and brakes move as much mass as the suspension is meant to carry
		float mass = totalMass;
		VehicleSuspension sus = GetPart<VehicleSuspension>();
		if (sus != null) mass = Mathf.Min(mass, sus.idealMass * idealMassMultiplier * moddedIdealMassMult);

		float wheelTorque = torque * throttle * mass;
		float friction = 1f + statModifiers.GetValueOrDefault().friction;
		bool restoreAntiDrift = (mAntiDrift != null && mAntiDriftEnd < Time.time);

		for (int i = 0; i < mWheels.Length; ++i)
		{
			Wheel w = mWheels[i];
			w.steeringAngle = w.maxSteeringAngle * mInput.x;
			w.engineTorque = w.isPowered ? wheelTorque : 0f;
			w.brakeTorque = w.hasBrakes ? mBrake * brakeTorque * mass : 0f;
			w.forwardFrictionCoefficient = friction;
			w.sideFrictionCoefficient = friction;
			if (restoreAntiDrift) w.antiDrift = mAntiDrift[i];
		}
		if (restoreAntiDrift) mAntiDrift = null;

		base.FixedUpdate();

		mGrounded = false;
		for (int i = 0; i < mWheels.Length; ++i) if (mWheels[i].isGrounded) mGrounded = true;
	}
}

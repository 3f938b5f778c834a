using UnityEngine;
using TNet;

namespace Drararix
{
/// <summary>
/// Wheel collider is meant to let you create wheels for vehicles, other rigidbodies if needed.
/// </summary>

public class Wheel : MonoBehaviour, IStartable
{
	public enum SweepType
	{
		Ray,
		Sphere,
		Capsule,
	}

	/// <summary>
	/// How the collision check should be performed -- simple collider sweep in the down direction, or a radial cast.
	/// </summary>

	[Tooltip("Type of casting for collision checks")]
	public SweepType sweepType = SweepType.Sphere;


	/// <summary>
	/// Wheel's mass. Used to calculate local moment of inertia -- assumes wheels are infinite cylinders.
	/// </summary>

	[Tooltip("Wheel's mass (in tons) -- used only for rotational intertia calculations")]
	public float mass = 0.05f;

	/// <summary>
	/// Radius of the wheel.
	/// </summary>

	[Tooltip("Wheel's radius")]
	public float radius = 0.4f;

	/// <summary>
	/// Location of the force in relation to the ground.
	/// </summary>

	[Range(0f, 1f)]
	[Tooltip("0 = contact point, 1 = axle. Suggested value is 0.25.")]
	public float forcePoint = 0.25f;

	/// <summary>
	/// Whether this wheel has power, accelerating the rigidbody.
	/// </summary>

	[Tooltip("Whether these wheels will receive torque from the engine")]
	public bool isPowered = true;

	/// <summary>
	/// Whether the wheel can apply the brakes.
	/// </summary>

	[Tooltip("Whether the wheels have brakes")]
	public bool hasBrakes = true;

	/// <summary>
	/// Distance the wheel can travel.
	/// </summary>
	
	[Header("Suspension")]
	[Tooltip("Distance the suspension can travel vertically")]
	public  float suspensionDistance = 0.25f;
	
	/// <summary>
	/// Strength of the spring. The stiffer the spring, the more strongly it will push back when compressed.
	/// </summary>
	
	[Tooltip("Wheel's spring strength")]
	public  float suspensionSpring = 50;

	/// <summary>
	/// Spring damper makes the suspension smooth by resetting the spring's force.
	/// </summary>

	[Tooltip("Spring dampening strength")]
	public float suspensionDamper = 2;

	/// <summary>
	/// Friction curves for both forward and side directions.
	/// </summary>

	[Header("Friction")]
	public WheelFrictionCurve forwardFriction = new WheelFrictionCurve(0.2f, 1f, 0.5f, 0.75f, 1f);
	public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve(0.35f, 1, 0.7f, 0.75f, 1);

	/// <summary>
	/// Anti-drift correction.
	/// </summary>

	[Range(0f, 1f)]
	[Tooltip("Amount of anti-drift correction applied to the wheel")]
	public float antiDrift = 1f;

	/// <summary>
	/// How much forward friction there is compared to side friction.
	/// </summary>

	[System.NonSerialized]
	public float forwardFrictionCoefficient = 1f;

	/// <summary>
	/// How much side friction there is compared to forward friction.
	/// </summary>

	[System.NonSerialized]
	public float sideFrictionCoefficient = 1f;

	/// <summary>
	/// Multiplier for resulting be-all friction.
	/// </summary>

	[Tooltip("Friction multiplier for all friction. Can be used to adjust friction based on the surface below.")]
	public float surfaceFriction = 1f;

	/// <summary>
	/// Moment of inertia, calculated from the wheel's mass and radius.
	/// </summary>
	
	private float mCurrentMomentOfInertia = 1f;
	/// <summary>
	/// Current amount of compression applied on the suspension.
	/// </summary>
	
	[Tooltip("Current amount of compression applied to the suspension")]
	public float currentCompression = 0.5f;
	
	/// <summary>
	/// Coefficient of rolling resistance of this wheel.
	/// </summary>
	
	private float mRollingResistanceCoefficient = 0.005f;


	/// <summary>
	/// Target distance of the spring suspension.
	/// </summary>
	
	private float mCompressedDistance = 0.5f;

	/// <summary>
	/// Before performing any sort of checks, you can return false to ignore this wheel.
	/// </summary>

	public delegate bool CheckCollision();
	/// <summary>
	/// Returning false counts as airborne for that step. The spring state and contact data are
	/// reset just as for a real loss of contact.
	/// </summary>
	[System.NonSerialized] public CheckCollision checkCollision;

	/// <summary>
	/// Where was the collision cast last performed, if at all.
	/// </summary>

	[System.NonSerialized] public RaycastHit lastHit;

	/// <summary>
	/// Called when the wheel touches the ground after having been in the air. Receives the wheel's local velocity.
	/// </summary>

	[System.NonSerialized] public System.Action<Vector3> onCollisionHit;

	/// <summary>
	/// Called after every physics update of the wheel. The parameter indicates whether the wheel is grounded.
	/// </summary>

	public System.Action<bool> onUpdate;

	/// <summary>
	/// Forced compression value applied to the spring -- used to do things such as raising and lowering wheels, landing gear, etc.
	/// </summary>

	[Tooltip("Can be used to intentionally compress the springs for such effects as hydraulics or raised landing gear. 0 = fully lowered. 1 = fully raised.")]
	[Range(0f, 1f)] public float forcedCompression = 0f;

	/// <summary>
	/// External force for this wheel to apply to the rigidbody.
	/// </summary>

	[System.NonSerialized] public float externalSpringForce = 0f;

	/// <summary>
	/// Maximum steering angle.
	/// </summary>

	[Tooltip("Maximum steering angle")]
	[Range(-30f, 30f)]
	public float maxSteeringAngle = 0f;

	/// <summary>
	/// How fast are the suspensions affected by changes in compression value.
	/// </summary>

	[System.NonSerialized]
	[Tooltip("How quickly the suspension reacts to compression changes (delta time multiplier for lerping). 0 = instant. 10 = slow. 20 = quick.")]
	public float suspensionLerp = 0f;
	/// <summary>
	/// Current steering angle. This should be changing the angle of the visible wheel model.
	/// </summary>

	[Header("Current State")]
	[Tooltip("Currently applied steering")]
	public float steeringAngle = 0f;

	/// <summary>
	/// Current engine torque this wheel is receiving.
	/// </summary>

	[Tooltip("Currently applied engine torque")]
	public float engineTorque = 0f;

	/// <summary>
	/// Currently applied brake torque.
	/// </summary>

	[Tooltip("Currently applied brake torque")]
	public float brakeTorque = 0f;

	[Header("Visualization")]

	/// <summary>
	/// Wheel's steering transform. Rotated around the vertical axis by the steering angle.
	/// </summary>

	[Tooltip("Visualization: turning the wheels")]
	public Transform steeringTransform;

	/// <summary>
	/// Wheel's vertical body transform. Moves the wheel up and down to simulate range of movement, compression, etc.
	/// Can match the steering transform.
	/// </summary>

	[Tooltip("Visualization: moving the suspension vertically. Can match the steering.")]
	public Transform suspensionTransform;

	/// <summary>
	/// Wheel's rotating transform.
	/// </summary>

	[Tooltip("Visualization: wheel rotation")]
	public Transform wheelTransform;

	/// <summary>
	/// Optional smooth transform. When set, the suspension transform's position is passed through it.
	/// </summary>

	[Tooltip("Optional SmoothTransform component that will be considered when setting the suspension transform")]
	public SmoothTransform smoothTransform;

	/// <summary>
	/// Optional: Animation used to convey the wheel being compressed.
	/// </summary>

	[Tooltip("Optional visualization used for the suspension's compression")]
	public UITweener compressionTween;

	// Cached transform reference.
	Transform mTrans;

	// Reference to the rigidbody, if any.
	Rigidbody mRb;

	// Reference to the nearest vehicle component.
	ControllableEntity mVehicle;

	// Raycast mask used for the suspension.
	int mCurrentRaycastMask = 0;

	// Using suspension normal or the contact normal for calculation.
	bool mSuspensionNormalForce = false;

	// Rotational resistance.
	float mRotationalResistanceCoefficient = 0.05f;

	// Whether this wheel is currently in contact with the ground.
	bool mGrounded = false;

	// Cached values for performance
	float mInertiaInverse;
	float mRadiusInverse;

	// Cached friction parameters.
	float mPrevFLong;
	float mPrevFLat;

	// Target spring compression and previous spring compression.
	float mTargetCompression;
	float mPrevSuspensionCompression;

	// Applied angular velocity.
	float mCurrentAngularVelocity;
	float mVSpring;
	float mFDamp;

	// Wheel's local axis vectors.
	Vector3 mForward;
	Vector3 mRight;
	Vector3 mWheelForward;

	// Vectors buffering calculation results.
	Vector3 mLocalVelocity;
	Vector3 mLocalForce;

	// Temporary values computing friction.
	float mVWheel;
	float mVWheelDelta;
	float mSLong;
	float mSLat;

	// Cast results.
	Vector3 mHitPoint;
	Vector3 mHitNormal;
	Collider mHitCollider;

	/// <summary>
	/// Travel left after forced compression. Example: travel 0.25 and forcedCompression 0.4 give
	/// 0.15. At 1 there is no travel.
	/// </summary>
	public float activeSuspensionDistance { get { return (1f - forcedCompression) * suspensionDistance; } }

	/// <summary>
	/// Cached transform reference.
	/// </summary>

	public Transform trans { get { if (mTrans == null) mTrans = transform; return mTrans; } }

	/// <summary>
	/// Rigidbody on which this wheel is operating.
	/// </summary>
	
	public Rigidbody rigidbody { get { return mRb; } set { mRb = value; } }
	
	/// <summary>
	/// Rolling resistance.
	/// </summary>
	
	public float rollingResistance { get { return mRollingResistanceCoefficient; }	set { mRollingResistanceCoefficient = value; } }

	/// <summary>
	/// Rotational resistance.
	/// </summary>
	
	public float rotationalResistance { get { return mRotationalResistanceCoefficient; } set { mRotationalResistanceCoefficient = value; } }
	
	/// <summary>
	/// Whether the suspension uses normal force.
	/// </summary>
	
	public bool useSuspensionNormal { get { return mSuspensionNormalForce;	} set { mSuspensionNormalForce = value; } }
	
	/// <summary>
	/// Whether the wheel is in contact with the ground.
	/// </summary>
	
	public bool isGrounded { get { return mGrounded; } }
	
	/// <summary>
	/// RPM is simply angular velocity converted into rpm (rotations per minute) for convenience.
	/// </summary>
	
	public float rpm { get { return mCurrentAngularVelocity * 9.549296f; } set { mCurrentAngularVelocity = value * 0.10471976f; } }
	
	/// <summary>
	/// Angular velocity of this wheel, in rad/s
	/// </summary>
	
	public float angularVelocity { get { return mCurrentAngularVelocity; } set { mCurrentAngularVelocity = value; } }
	
	/// <summary>
	/// Linear velocity of this wheel -- basically angular velocity x radius.
	/// </summary>
	
	public float linearVelocity { get { return mCurrentAngularVelocity * radius; } }
	
	/// <summary>
	/// Distance from the suspension transform to the contact surface.
	/// </summary>
	
	public float compressionDistance { get { return mCompressedDistance; } }
	
	/// <summary>
	/// Raycast mask contains only collisions of interest. By default, this is the terrain, default, vehicle, structural and platform layers.
	/// </summary>
	
	public int raycastMask { get { if (mCurrentRaycastMask == 0) mCurrentRaycastMask = LayerMask.GetMask("Terrain", "Default", "Vehicle", "Structural", "Platform"); return mCurrentRaycastMask; } set { mCurrentRaycastMask = value; } }
	
	/// <summary>
	/// Current moment's inertia -- calculated based on the wheel's mass and radius.
	/// </summary>
	
	public float momentOfInertia { get { return mCurrentMomentOfInertia; } }

	/// <summary>
	/// Spring force in whole.
	/// </summary>

	public float springForce { get { return mLocalForce.y + externalSpringForce; } }
	
	/// <summary>
	/// Spring damping force.
	/// </summary>
	
	public float dampForce { get { return mFDamp; } }
	
	/// <summary>
	/// Wheel's total longitudinal force.
	/// </summary>
	
	public float longitudinalForce { get { return mLocalForce.z; } }
	
	/// <summary>
	/// Wheel's total lateral force.
	/// </summary>
	
	public float lateralForce { get { return mLocalForce.x; } }
	
	/// <summary>
	/// Wheel's longitudinal slip.
	/// </summary>
	
	public float longitudinalSlip { get { return mSLong; } }
	
	/// <summary>
	/// Wheel's lateral slip.
	/// </summary>
	
	public float lateralSlip { get { return mSLat; } }
	
	/// <summary>
	/// Wheel's local velocity relative to the ground.
	/// </summary>
	
	public Vector3 wheelLocalVelocity { get { return mLocalVelocity; } }
	
	/// <summary>
	/// Collider that the raycast find upon its cast. This will be set after the cast is made.
	/// </summary>
	
	public Collider contactCollider { get { return mHitCollider; } }
	
	/// <summary>
	/// Contact point that the raycast finds. Because world space is used for all operations, this point is also in world space.
	/// </summary>
	
	public Vector3 contactHitPoint { get { return mHitPoint; } }

	/// <summary>
	/// Contact normal that the raycast finds.
	/// </summary>

	public Vector3 contactNormal { get { return mHitNormal; } }

	/// <summary>
	/// Where the wheel would be if on the ground.
	/// </summary>

	public Vector3 worldHitPos { get { return mTrans.position - mTrans.up * (activeSuspensionDistance - mTargetCompression + radius); } }

	/// <summary>
	/// Cache the references and start the wheel if the vehicle is already present.
	/// </summary>

	protected void Awake () 
	{
		mTrans = transform;
		mRb = GetComponentInParent<Rigidbody>();

		if (mRb != null)
		{
			// Store a reference to the vehicle.
			mVehicle = mRb.GetComponent<ControllableEntity>();

			// If the rigidbody has a vehicle, start things now.
			if (mVehicle != null)
			{
				OnStart();
			}
			else
			{
				// If not, add this wheel to the queue to be started when all objects are set up.
				TNUpdater.AddStart(this);
			}
		}
		else
		{
			// Attempt to start the wheel later, when all components have been set up.
			TNUpdater.AddStart(this);
		}
	}

	/// <summary>
	/// Start() is called after all scripts are set up.
	/// </summary>

	public void OnStart ()
	{
		if (mRb == null)
		{
			mRb = GetComponentInParent<Rigidbody>();
			// Without a rigidbody, inertia stays 1 and both inverses stay 0. OnFixedUpdate returns
			// early in that case anyway.
			if (mRb == null) return;
			mVehicle = mRb.GetComponent<Vehicle>();
		}

		// Solid-cylinder inertia of half m r². Example: mass 0.05 and radius 0.4 give 0.004,
		// inverse 250. Mass and radius must be non-zero or the inverses below become infinite.
		mCurrentMomentOfInertia = mass * radius * radius * 0.5f;
		mInertiaInverse = 1f / mCurrentMomentOfInertia;
		mRadiusInverse = 1f / radius;

		// Captured once in local space. Update keeps its x and z and overwrites y every frame.
		if (suspensionTransform != null)
			mSuspensionBasePos = mTrans.InverseTransformPoint(suspensionTransform.position);

		if (compressionTween != null)
			compressionTween.Sample(0.5f, true);
	}

	// Cached, used for optimization only.
	[System.NonSerialized] Mesh mMesh;
	[System.NonSerialized] Material mRenMat;
	[System.NonSerialized] MeshFilter mFilter;
	[System.NonSerialized] MeshRenderer mRen;

	public void UpdateRenderer (Mesh mesh, Material mat)
	{
		// The first call stores the renderer's own mesh and material. Passing null later restores
		// them. wheelTransform must be set.
		if (mRen == null)
		{
			mRen = wheelTransform.GetComponentInChildren<MeshRenderer>();

			if (mRen != null)
			{
				mRenMat = mRen.sharedMaterial;
				mFilter = mRen.GetComponent<MeshFilter>();
				mMesh = (mFilter != null) ? mFilter.sharedMesh : null;
			}
		}

		if (mRen != null) mRen.sharedMaterial = mat ?? mRenMat;
		if (mFilter != null) mFilter.sharedMesh = mesh ?? mMesh;
	}

	[System.NonSerialized] Vector3 mSuspensionBasePos;
	[System.NonSerialized] static PhysicMaterial mPhysicsMat;

	float mAngle = 0f;

	/// <summary>
	/// Update the visual state of the wheel: steering, suspension position, compression tween and wheel rotation.
	/// </summary>

	protected void Update ()
	{
		// Cache the delta time.
		float delta = Time.deltaTime;

		// Zero means snap to the physics value. Otherwise the value eases toward it at delta *
		// suspensionLerp per frame.
		mCompressedDistance = (suspensionLerp == 0) ? mTargetCompression :
			Mathf.Lerp(mCompressedDistance, mTargetCompression, delta * suspensionLerp);

		// Example: travel 0.25, forced 0, compression 0.1 gives 0.4. Expects a non-zero
		// suspensionDistance.
		currentCompression = Mathf.Clamp01(forcedCompression + mCompressedDistance / suspensionDistance);

		// Set the steering angle 
		if (steeringTransform != null) steeringTransform.localEulerAngles = new Vector3(0, steeringAngle, 0);

		float compression = activeSuspensionDistance;
    
		if (suspensionTransform != null) 
		{
			Vector3 suspensionLocalPos = mSuspensionBasePos;
			// y replaces the base height outright. Zero compression puts the wheel a full active
			// travel below this transform. Full compression puts it at y 0.
			suspensionLocalPos.y = mCompressedDistance - compression;

			Vector3 suspensionWorldPos = mTrans.TransformPoint(suspensionLocalPos);

			if (smoothTransform != null)
			{
				// Smooth transforms move their position independently from the rigidbody, so we want to let them know exactly where it is.
				suspensionTransform.position = smoothTransform.TransformPoint(suspensionWorldPos);
			}
			else suspensionTransform.position = suspensionWorldPos;
		}

		// Zero travel leaves the tween at the 0.5 sampled in OnStart.
		if (compressionTween != null && suspensionDistance != 0f)
		{
			compressionTween.Sample(currentCompression, true);
		}

		if (wheelTransform != null)
		{
			// rpm * 6 is degrees per second (360 / 60). Example: 100 rpm turns 600° per second.
			mAngle = Interpolation.WrapAngle(mAngle + rpm * 6f * delta);
			wheelTransform.localEulerAngles = new Vector3(mAngle, 0f, 0f);
		}
	}

	/// <summary>
	/// Target compression of the suspension. Can be set to override the suspension's current distance.
	/// </summary>

	public float targetCompression { get { return mTargetCompression; } set { mTargetCompression = value; } }

	/// <summary>
	/// All computations that modify wheel's or rigidbody's speed.
	/// </summary>

	public void OnFixedUpdate ()
	{
		// Safety check
		if (mTrans == null || mRb == null || mRb.isKinematic) return;

		bool needsPrecision = (mVehicle != null) && (mVehicle.mainPlayer != null);

		// Cache deltaTime
		float delta = Time.deltaTime;

		// Store the wheel's forward direction in world space taking the steering angle into consideration.
		mWheelForward = Quaternion.AngleAxis(steeringAngle, mTrans.up) * mTrans.forward;
		// Store last step's compression before the cast overwrites mTargetCompression. CalcSpring
		// uses the difference for damping.
		mPrevSuspensionCompression = mTargetCompression;
		// Read before the cast updates mGrounded, so onCollisionHit fires only on the step the
		// wheel lands.
		bool wasGrounded = mGrounded;

		if (CheckSuspensionContact(needsPrecision))
		{
			// Friction ignores the suspension normal.
			mRight = Vector3.Cross(mHitNormal, mWheelForward);
			// Project the steered forward onto the contact plane so drive and brake forces run
			// along the ground. On flat ground with an up normal, forward is unchanged.
			mForward = mWheelForward - (mHitNormal * Vector3.Dot(mWheelForward, mHitNormal));
			// Unity's cross product of normal and forward gives the right-hand side. With normal
			// +Y and forward +Z, the result is +X.
			mRight = Vector3.Cross(mHitNormal, mForward);

			// Local velocity of the wheel relative to the ground.
			Vector3 pointVelocity = mRb.GetPointVelocity(mHitPoint);

			// Subtract the collider's rigidbody velocity, if any.
			if (mHitCollider != null && mHitCollider.attachedRigidbody != null)
				pointVelocity -= mHitCollider.attachedRigidbody.GetPointVelocity(mHitPoint);

			// Velocity of this wheel.
			mLocalVelocity.z = Vector3.Dot(pointVelocity, mForward);
			// x is sideways sliding speed and y is speed into or out of the surface. Friction
			// reads only x and z, while onCollisionHit receives all three.
			mLocalVelocity.x = Vector3.Dot(pointVelocity, mRight);
			mLocalVelocity.y = Vector3.Dot(pointVelocity, mHitNormal);

			// Spring integration.
			CalcSpring(delta);

			// Friction integration
			IntegrateForces(delta);

			// If this is a new collision, call the method indicating just that.
			if (!wasGrounded && onCollisionHit != null) onCollisionHit(mLocalVelocity);

			// Notify the listeners that the wheel's physics have been updated.
			if (onUpdate != null) onUpdate(true);
		}
		else
		{
			// No suspension contact.
			IntegrateUngroundedTorques(delta);

			// Wheel's ungrounded.
			mGrounded = false;

			// Reset the spring parameters.
			mVSpring = mFDamp = mPrevSuspensionCompression = mTargetCompression = 0f;

			// Cancel the local force used by the friction models.
			mLocalForce = Vector3.zero;

			// Reset the suspension states.
			mHitNormal = Vector3.zero;
			mHitPoint = Vector3.zero;
			mHitCollider = null;
			mLocalVelocity = Vector3.zero;

			// Notify the listeners that the wheel's physics have been updated.
			if (onUpdate != null) onUpdate(false);
		}
	}

	/// <summary>
	/// Manually tell the wheel to disregard all forces.
	/// Helpful if you want to manually tell the wheel that it's now ungrounded, or for whatever
	/// reason "kill" its friction and attachment to the rigidbody.
	/// </summary>

	public void ClearGroundedState ()
	{
		// Spin is left untouched and onUpdate is not called. The next OnFixedUpdate cast can make
		// the wheel grounded again.
		mGrounded = false;

		// Reset the spring parameters.
		mVSpring = mFDamp = mPrevSuspensionCompression = mTargetCompression = 0f;

		// Cancel the local force used by the friction models.
		mLocalForce = Vector3.zero;

		// Reset the suspension states.
		mHitNormal = Vector3.up;
		mHitPoint = Vector3.zero;
		mLocalVelocity = Vector3.zero;
		mHitCollider = null;
	}

	#region Calculations

	/// <summary>
	/// Apply total force at the current wheel's position.
	/// </summary>

	void IntegrateForces (float delta)
	{
		// Integrate the forces obtained from friction
		CalcFriction(delta);

		float comp = 0.1f;

		// A longitudinal force that changed sign since the last step is cut to a tenth. Example:
		// previous +20, now -30, applied -3. The reduced value is what gets stored below as the
		// next step's reference.
		if ( (mPrevFLong < 0f && mLocalForce.z > 0f) || (mPrevFLong > 0f && mLocalForce.z < 0f) )
			mLocalForce.z *= comp;

		if ( (mPrevFLat < 0f && mLocalForce.x > 0f) || (mPrevFLat > 0f && mLocalForce.x < 0f) )
			mLocalForce.x *= comp;

		// Alternatively the force application method may use the suspension normal instead to maximize vertical force.
		Vector3 suspGroundNormal = mTrans.up;

		// Apply anti-drift orthogonalization.
		float antiDriftModifier = antiDrift;

		// The end force.
		Vector3 localRes = mSuspensionNormalForce ? suspGroundNormal : mHitNormal;

		// Use the game's up direction as the Y axis when anti-drift is enabled.
		if (antiDrift != 0f) localRes = Game.upDirection;

		// End force.
		Vector3 final = localRes * mLocalForce.y;
		if (antiDriftModifier != 0f) final += CalcAG(localRes, mLocalForce.y) * antiDriftModifier;

		final += mLocalForce.z * mForward;
		final += mLocalForce.x * mRight;

		// Force location.
		Vector3 forcePos = mHitPoint;

		// Move the application point to match the Force Shift parameter
		if (forcePoint != 0)
		{
			// Distance from the contact point to the axle. Example: travel 0.25, compression 0.1,
			// radius 0.4 gives 0.55. forcePoint 0.25 then lifts the application point 0.1375 along
			// the wheel's up axis. This uses the compression smoothed in Update, so with
			// suspensionLerp set it lags the physical value.
			float targetDist = activeSuspensionDistance - mCompressedDistance + radius;
			forcePos = mHitPoint + suspGroundNormal * (forcePoint * targetDist);
		}

		// Add the actual force.
		mRb.AddForceAtPosition(final, forcePos, ForceMode.Force);

		// Apply equal opposite force to the collider's rigidbody
		if (mHitCollider != null)
		{
			Rigidbody hitBody = mHitCollider.attachedRigidbody;

			// Forces on a kinematic body have no effect, so the reaction is only given to dynamic
			// bodies.
			if (hitBody != null && !hitBody.isKinematic)
				hitBody.AddForceAtPosition(-final, forcePos, ForceMode.Force);
		}

		// Remember this for the next update.
		mPrevFLong = mLocalForce.z;
		mPrevFLat  = mLocalForce.x;
	}

	/// <summary>
	/// Anti-drift correction.
	/// </summary>

	Vector3 CalcAG (Vector3 hitNormal, float springForce)
	{
		// Gravity direction and magnitude/force.
		Vector3 gDir = Game.gravityDirection;
		float gMag = Vector3.Dot(hitNormal, gDir);
		float gForce = gMag * springForce;

		// Anti-Drift Corrected lateral gravity force vector.
		Vector3 gLat = Vector3.Cross(hitNormal, gDir);
		Vector3 gLongDir = Vector3.Cross(gLat, hitNormal);
		float gLongCoeff = Vector3.Dot(gLongDir, mRight);

		Vector3 res = mRight * (gForce * gLongCoeff * Mathf.Clamp01(sideFrictionCoefficient));

		// If braking, add forward correction too.
		if (brakeTorque > 0f && Mathf.Abs(engineTorque) < brakeTorque)
		{
			// This coefficient is how much we're aligned with the wheel's forward direction.
			float gForceCoeff = Vector3.Dot(gLongDir, mForward);
			res += mForward * (gForce * gForceCoeff * Mathf.Clamp01(forwardFrictionCoefficient));
		}

		return res;
	}

	/// <summary>
	/// Perform only the torque calculations used when the wheel is ungrounded.
	/// </summary>

	void IntegrateUngroundedTorques (float delta)
	{
		// This wheel is in the air, so it doesn't have any suspension spring force applied and will not generate any grip.
		mCurrentAngularVelocity += engineTorque * mInertiaInverse * delta;

		// Only apply this if the wheel has velocity
		if (mCurrentAngularVelocity != 0f)
		{
			// In the air, resistance is proportional to spin and clamped so it can slow the wheel
			// but not reverse it.
			float rollingResist = mRotationalResistanceCoefficient * mCurrentAngularVelocity * mInertiaInverse * delta;

			// If the rolling friction is too high, clamp it
			rollingResist = Mathf.Min(Mathf.Abs(rollingResist), Mathf.Abs(mCurrentAngularVelocity)) * Mathf.Sign(mCurrentAngularVelocity);

			// Apply the deceleration
			mCurrentAngularVelocity -= rollingResist;
		}

		// Clamp the braking action - wheel won't rotate in the opposite direction due to friction
		if (mCurrentAngularVelocity != 0f)
		{
			// Brake change in rad/s, capped at the current spin so a braked wheel stops instead of
			// spinning backwards.
			float brake = brakeTorque * mInertiaInverse * delta;

			// If the braking action is greater than the wheel's angular velocity, clamp it
			brake = Mathf.Min(Mathf.Abs(mCurrentAngularVelocity), brake) * Mathf.Sign(mCurrentAngularVelocity);

			// Apply the braking action
			mCurrentAngularVelocity -= brake;
		}
	}

	#endregion
	#region Suspensions

	/// <summary>
	/// Suspension that determines if the wheel is grounded, and where.
	/// </summary>

	bool CheckSuspensionContact (bool needsPrecision)
	{
		// When set, the checkCollision function can be used to tell the program not to perform the cast, resulting in loss of the contact point.
		if (checkCollision != null && !checkCollision()) return false;

		if (sweepType == SweepType.Capsule)
		{
			if (needsPrecision) return SuspensionSweepCapsuleCast();
			return SuspensionSweepSpherecast();
		}
		else if (sweepType == SweepType.Sphere)
		{
			return SuspensionSweepSpherecast();
		}

		return SuspensionSweepRaycast();
	}

	/// <summary>
	/// Raycast the suspension directly downwards for a collision.
	/// </summary>

	bool SuspensionSweepRaycast ()
	{
		// The ray starts at the axle, so its length is travel plus radius. Example: limit 0.65 and
		// a hit at 0.55 give compression 0.1. There is no clamp, so ground closer than one radius
		// yields more than activeSuspensionDistance.
		float dotLimit = activeSuspensionDistance + radius;

		if (Physics.Raycast(mTrans.position, -mTrans.up, out lastHit, dotLimit, raycastMask, QueryTriggerInteraction.Ignore))
		{
			mTargetCompression = dotLimit - lastHit.distance;
			mHitNormal = lastHit.normal;
			mHitCollider = lastHit.collider;
			mHitPoint = lastHit.point;
			mGrounded = true;
			return true;
		}

		mGrounded = false;
		return false;
	}

	/// <summary>
	/// Sweep the suspension distance distance for a sphere collision around.
	/// </summary>

	bool SuspensionSweepSpherecast ()
	{
		// Start one radius above the axle so the sphere's bottom begins at the axle. SphereCast
		// skips colliders already overlapping the start, so this keeps ground touching the wheel
		// detectable.
		Vector3 src = mTrans.position + mTrans.up * radius;
		float dotLimit = activeSuspensionDistance + radius;

		if (Physics.SphereCast(src, radius, -mTrans.up, out lastHit, dotLimit, raycastMask, QueryTriggerInteraction.Ignore))
		{
			// Clamped to 0..travel. Example: limit 0.65 and hit distance 0.5 give 0.15.
			mTargetCompression = Mathf.Clamp(dotLimit - lastHit.distance, 0f, activeSuspensionDistance);
			mHitNormal = lastHit.normal;
			mHitCollider = lastHit.collider;
			mHitPoint = lastHit.point;
			mGrounded = true;
			return true;
		}

		mGrounded = false;
		return false;
	}

	bool SuspensionSweepCapsuleCast ()
	{
		float capsuleDiameter = 0.3f;
		float capsuleRadius = capsuleDiameter * 0.5f;

		RaycastHit A, B;
		Vector3 P0 = mTrans.position;
		float pR = radius;
		float max = activeSuspensionDistance;
		float loc = max + pR;
		float cR = radius - capsuleRadius;
		Vector3 src = mTrans.position;

		Vector3 c1 = mTrans.forward;
		Vector3 c2 = mTrans.up;
		Vector3 c3 = -c2;

		Vector3 u = c2 * pR;
		Vector3 p1 = src + c1 * cR;
		Vector3 p2 = src - c1 * cR;
		Vector3 p0 = src - mTrans.up * cR;
		Vector3 p00 = p0 + u;

		bool hasA = Physics.CapsuleCast(p1 + u, p00, capsuleRadius, c3, out A, loc, raycastMask, QueryTriggerInteraction.Ignore);
		bool hasB = Physics.CapsuleCast(p2 + u, p00, capsuleRadius, c3, out B, loc, raycastMask, QueryTriggerInteraction.Ignore);

		if (hasA || hasB)
		{
			if (hasA && hasB)
			{
				lastHit = (A.distance < B.distance) ? A : B;
			}
			else if (hasA)
			{
				lastHit = A;
			}
			else if (hasB)
			{
				lastHit = B;
			}
			else
			{
				lastHit = A;
			}
			
			mTargetCompression = Mathf.Clamp(max + pR - lastHit.distance, 0f, max);
			mHitNormal = lastHit.normal;
			mHitCollider = lastHit.collider;
			mHitPoint = lastHit.point;
			mGrounded = true;
			return true;
		}

		mGrounded = false;
		return false;
	}

	#endregion
	#region Travel Computation

	/// <summary>
	/// Force spring to be applied to the rigidbody.
	/// </summary>

	void CalcSpring (float delta)
	{
		// Speed of compression in units per second, positive while compressing. The ungrounded
		// branch zeroes both values, so on the first grounded step the whole compression counts as
		// velocity. Example: landing at 0.12 in a 0.02 s step gives 6/s, which with damper 2 adds
		// 12 on top of the spring's 50 * 0.12 = 6.
		mVSpring = (mTargetCompression - mPrevSuspensionCompression) / delta;
		mFDamp = suspensionDamper * mVSpring;
		float sForce = suspensionSpring * mTargetCompression;
		sForce += mFDamp;
		// The damper can pull against the spring while rebounding, but the total is floored at
		// zero, so the suspension only ever pushes the body away from the ground.
		if (sForce < 0f) sForce = 0f;
		mLocalForce.y = sForce;
	}

	#endregion
	#region Friction

	/// <summary>
	/// Calculate the friction applied to this object's rigidbody.
	/// </summary>

	void CalcFriction (float delta)
	{
		// Apply engine torque to the wheel.
		mCurrentAngularVelocity += engineTorque * mInertiaInverse * delta;

		// Only apply this if the wheel has angular velocity.
		if (mCurrentAngularVelocity != 0f)
		{
			// Rolling resistance scales with the spring load, which is never negative. That keeps
			// the value below non-negative, so the clamp keeps it from reversing the spin.
			float rollingResistanceForce = mLocalForce.y * mRollingResistanceCoefficient;

			// Torque = Force * Radius
			float rollingResistanceTorque = rollingResistanceForce * radius;
			float rollingResist = rollingResistanceTorque * mInertiaInverse * delta;

			// If the rolling friction is too high, clamp it
			rollingResist = Mathf.Min(rollingResist, Mathf.Abs(mCurrentAngularVelocity)) * Mathf.Sign(mCurrentAngularVelocity);

			// Apply the deceleration
			mCurrentAngularVelocity -= rollingResist;
		}

		// Unrealistic deceleration due to forces that aren't necessarily rolling resistance.
		if (mCurrentAngularVelocity != 0f)
		{
			// Angular velocity -= Coefficient * Angular Velocity / Radius * Inertia Inverse * Time
			mCurrentAngularVelocity -= mCurrentAngularVelocity * mRotationalResistanceCoefficient * mRadiusInverse * mInertiaInverse * delta;
		}

		// The braking force.
		float toApply = brakeTorque * mInertiaInverse * delta;

		// Temporary value will help compute lateral traction.
		float cacheAppliedBrake = Mathf.Min(Mathf.Abs(mCurrentAngularVelocity), toApply);

		// Apply braking action, unless there's not enough angular velocity to apply it.
		mCurrentAngularVelocity += cacheAppliedBrake * -Mathf.Sign(mCurrentAngularVelocity);

		// Braking left over after the wheel's spin ran out. It is in angular-velocity units
		// (rad/s), not torque, and is used below to lock the wheel or slow it further.
		float absBrakeTorque = toApply - cacheAppliedBrake;

		mVWheel = mCurrentAngularVelocity * radius;
		mSLong = CalcLongSlip(mLocalVelocity.z, mVWheel);
		mSLat = CalcLatSlip(mLocalVelocity.z, mLocalVelocity.x);

		mVWheelDelta = mVWheel - mLocalVelocity.z;

		float totalSpringForce = mLocalForce.y + externalSpringForce;

		// Friction is the curve value at the current slip, times the load including external
		// spring force, times both coefficients.
		float fLong = forwardFriction.Evaluate(mSLong) * totalSpringForce * forwardFrictionCoefficient * surfaceFriction;
		float fLat = sidewaysFriction.Evaluate(mSLat) * totalSpringForce * sideFrictionCoefficient * surfaceFriction;

		// Lateral force is calculated first.
		mLocalForce.x = fLat;

		// Clamp the side force.
		if (mLocalForce.x > Mathf.Abs(mLocalVelocity.x) * totalSpringForce) mLocalForce.x = Mathf.Abs(mLocalVelocity.x) * totalSpringForce;
		mLocalForce.x *= -Mathf.Sign(mLocalVelocity.x);

		// Longitudinal force.
		float PxWheel = (mVWheelDelta * mRadiusInverse) * mCurrentMomentOfInertia;
		float fI = Mathf.Abs(PxWheel) / delta;
		float fx = fI * mRadiusInverse;

		// Clamp the brake force.
		fx = Mathf.Min(fx, fLong);

		// The reaction torque on the wheel pulls its spin toward the ground speed, the opposite
		// way from the force on the body.
		float fMomentum = fx * radius * -Mathf.Sign(mVWheelDelta);

		// A wheel turning faster than the ground moves (positive delta) pushes the body forward. A
		// slower one drags it back.
		mLocalForce.z = fx * Mathf.Sign(mVWheelDelta);

		// Apply the inverse force to the wheel that will oppose the wheel movement.
		float angRes = fMomentum * mInertiaInverse * delta;
		mCurrentAngularVelocity += angRes;

		// Apply the braking torque to try to bring this wheel to a stop. If there is any torque left over, add that to the angular velocity.
		if (Mathf.Abs(mCurrentAngularVelocity) < absBrakeTorque)
		{
			mCurrentAngularVelocity = 0;
			absBrakeTorque -= Mathf.Abs(mCurrentAngularVelocity);

			float fLimitAccel = Mathf.Max(0, Mathf.Abs(fLong) - Mathf.Abs(mLocalForce.z));
			float fLimitTerrain = Mathf.Max(0f, totalSpringForce * Mathf.Abs(mLocalVelocity.z) - Mathf.Abs(mLocalForce.z));
			float fReal = Mathf.Min(fLimitAccel, fLimitTerrain);

			mLocalForce.z += fReal * -Mathf.Sign(mLocalVelocity.z);
		}
		else
		{
			// Here the spin is at least the leftover braking, so subtracting it can slow the wheel
			// but never reverse it.
			mCurrentAngularVelocity += -Mathf.Sign(mCurrentAngularVelocity) * absBrakeTorque;
		}

		// Lateral and longitudinal forces are limited together, so full braking or drive leaves
		// less side grip.
		CalcCombinedFriction(fLat, fLong, mLocalForce.x, mLocalForce.z, out mLocalForce.x, out mLocalForce.z);
	}

	/// <summary>
	/// Calculate the longitudinal slip.
	/// </summary>

	float CalcLongSlip (float vLong, float vWheel)
	{
		float res = 0f;

		// Singularity
		if (vLong == 0f && vWheel == 0f) { return 0f; }

		// Slip is the gap between ground and wheel speed over the larger of the two. Example:
		// ground 10 and wheel 8 give 0.2. Wheel 12 and ground 10 give 2/12. Opposite signs give
		// more than 1, which the clamp limits to 1.
		float divisor = Mathf.Max(vLong, vWheel);
		float diff = Mathf.Min(vLong, vWheel);

		// Long Slip
		res = (divisor - diff) / Mathf.Abs(divisor);
		return Mathf.Clamp01(res);
	}

	/// <summary>
	/// Calculate the lateral slip.
	/// </summary>

	float CalcLatSlip (float vLong, float vLat)
	{
		float res = 0f;

		// 0 velocity.
		if (vLat == 0f) return 0f;

		// No forward velocity: full slip.
		if (vLong == 0f) return 1f;

		// Slip angle in degrees divided by 90, giving 0..1 since atan stays within ±90°. Example:
		// equal lateral and forward speed gives 45°, so 0.5.
		res = Mathf.Abs(Mathf.Atan(vLat / vLong));

		res *= Mathf.Rad2Deg;
		res /= 90f;

		return res;
	}

	/// <summary>
	/// Calculate combined friction.
	/// </summary>

	void CalcCombinedFriction (float latMax, float longMax, float fLat, float fLong, out float combLat, out float combLong)
	{
		// Radius of the friction circle: the average of both curves' maxima times the total load.
		// When the combined force exceeds it, the force is scaled back onto the circle with its
		// direction kept. Example: limit 100 and forces 80 and 80 (length 113) become 70.7 each.
		float comb = (forwardFriction.max + sidewaysFriction.max) * 0.5f * (mLocalForce.y + externalSpringForce);

		float res = Mathf.Sqrt(fLat * fLat + fLong * fLong);

		if (res > comb)
		{
			fLong /= res;
			fLat /= res;
			fLong *= comb;
			fLat *= comb;
		}

		combLat = fLat;
		combLong = fLong;
	}

	#endregion
	#region Inspector Functionality

	/// <summary>
	/// Prepares a wheel guard: a sphere collider slightly smaller than the wheel.
	/// </summary>

	[ContextMenu("Create Wheel Guard")]
	public void CreateWheelGuard () 
	{
		SphereCollider sphere;
		// A child already named "Wheel Guard" is reused, so running this again does not add a
		// second guard.
		Transform guard = transform.Find("Wheel Guard");

		if (guard == null)
		{
			GameObject go = new GameObject("Wheel Guard");
			go.layer = LayerMask.NameToLayer("Wheel Collider");
			guard = go.transform;
			guard.parent = transform;
			sphere = go.AddComponent<SphereCollider>();
		}
		else sphere = guard.GetComponent<SphereCollider>();

		// An existing guard without a SphereCollider is left unchanged.
		if (sphere != null)
		{
			guard.localPosition = Vector3.zero;
			// Example: radius 0.4 gives a guard of 0.35.
			sphere.radius = radius * 0.875f;

			// Only a missing material is filled in. One already assigned is kept.
			if (sphere.sharedMaterial == null)
			{
				PhysicMaterial mat = Resources.Load<PhysicMaterial>("Materials/Wheel Guard");

				if (mat != null)
				{
					sphere.sharedMaterial = mat;
				}
				else if (Application.isPlaying)
				{
					// The fallback material is static, so every wheel shares the one built here.
					// Outside play mode, only a warning is logged.
					if (mPhysicsMat == null)
					{
						 mPhysicsMat = new PhysicMaterial("Wheel Guard");
						 mPhysicsMat.dynamicFriction = 0.2f;
						 mPhysicsMat.staticFriction = 0.2f;
						 mPhysicsMat.bounciness = 0.15f;
						 mPhysicsMat.frictionCombine = PhysicMaterialCombine.Average;
						 mPhysicsMat.bounceCombine = PhysicMaterialCombine.Average;
					}

					sphere.sharedMaterial = mPhysicsMat;
				}
				else Debug.LogWarning("Wheel guard material is missing", sphere);
			}
		}
	}

	#endregion
}
}

// Stand-in for the engine's Rigidbody and its companions (ForceMode, Collision, FixedJoint, Cloth, WheelFrictionCurve, LayerMask): forces become velocity and motion each fixed step; Physics pushes bodies out of the solid colliders they sink into.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// A body moved by forces, gravity and drag each fixed step.
/// </summary>

public class Rigidbody : Component
{
	static internal List<Rigidbody> mList = new List<Rigidbody>();
	Vector3 mForce, mTorque, mCenter;
	bool mHasCenter;

	/// <summary>
	/// Mass in kilograms.
	/// </summary>

	public float mass = 1f;

	/// <summary>
	/// Linear drag: velocity shrinks by drag x step each fixed step.
	/// </summary>

	public float drag;

	/// <summary>
	/// Angular drag.
	/// </summary>

	public float angularDrag = 0.05f;

	/// <summary>
	/// Velocity in world units per second.
	/// </summary>

	public Vector3 velocity;

	/// <summary>
	/// Angular velocity in radians per second (world axes).
	/// </summary>

	public Vector3 angularVelocity;

	/// <summary>
	/// Kinematic bodies are moved only by script.
	/// </summary>

	public bool isKinematic;

	/// <summary>
	/// Whether gravity pulls it.
	/// </summary>

	public bool useGravity = true;

	/// <summary>
	/// Pose smoothing between steps (nothing drawn, so no effect).
	/// </summary>

	public RigidbodyInterpolation interpolation;

	/// <summary>
	/// Largest angular speed, in radians per second.
	/// </summary>

	public float maxAngularVelocity = 7f;

	/// <summary>
	/// Every body made is listed and moved while its object is active.
	/// </summary>

	public Rigidbody () { mList.Add(this); Physics.Hook(); }

	/// <summary>
	/// Position (the transform's).
	/// </summary>

	public Vector3 position { get { return transform.position; } set { transform.position = value; } }

	/// <summary>
	/// Rotation (the transform's).
	/// </summary>

	public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

	/// <summary>
	/// Centre of mass in local space (the solid colliders' bounds centre until set).
	/// </summary>

	public Vector3 centerOfMass
	{
		get
		{
			if (mHasCenter) return mCenter;
			Bounds b;
			return SolidBounds(out b) ? transform.InverseTransformPoint(b.center) : Vector3.zero;
		}
		set { mCenter = value; mHasCenter = true; }
	}

	/// <summary>
	/// Bounds of the body's solid colliders (the engine leaves triggers out of the mass); false when it has none.
	/// </summary>

	bool SolidBounds (out Bounds b)
	{
		b = new Bounds();
		bool any = false;

		foreach (Collider c in GetComponentsInChildren<Collider>())
		{
			if (c.isTrigger) continue;
			if (any) b.Encapsulate(c.bounds); else b = c.bounds;
			any = true;
		}
		return any;
	}

	/// <summary>
	/// Centre of mass in world space.
	/// </summary>

	public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

	/// <summary>
	/// Principal moments of inertia (a solid box the size of the solid colliders' bounds).
	/// </summary>

	public Vector3 inertiaTensor
	{
		get
		{
			Vector3 s = Vector3.one;
			Bounds b;
			if (SolidBounds(out b)) s = Vector3.Max(b.size, new Vector3(0.01f, 0.01f, 0.01f));
			float k = mass / 12f;
			return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
		}
	}

	/// <summary>
	/// Push at the centre of mass (world direction).
	/// </summary>

	public void AddForce (Vector3 force, ForceMode mode = ForceMode.Force)
	{
		switch (mode)
		{
			case ForceMode.Force: mForce += force; break;
			case ForceMode.Acceleration: mForce += force * mass; break;
			case ForceMode.Impulse: velocity += force / mass; break;
			case ForceMode.VelocityChange: velocity += force; break;
		}
	}

	/// <summary>
	/// Push at the centre of mass (local direction).
	/// </summary>

	public void AddRelativeForce (Vector3 force, ForceMode mode = ForceMode.Force) { AddForce(transform.rotation * force, mode); }

	/// <summary>
	/// Push at the centre of mass (local direction).
	/// </summary>

	public void AddRelativeForce (float x, float y, float z, ForceMode mode = ForceMode.Force) { AddRelativeForce(new Vector3(x, y, z), mode); }

	/// <summary>
	/// Twist about world axes.
	/// </summary>

	public void AddTorque (Vector3 torque, ForceMode mode = ForceMode.Force)
	{
		switch (mode)
		{
			case ForceMode.Force: mTorque += torque; break;
			case ForceMode.Acceleration: mTorque += Inertia(torque, true); break;
			case ForceMode.Impulse: angularVelocity += Inertia(torque, false); break;
			case ForceMode.VelocityChange: angularVelocity += torque; break;
		}
	}

	/// <summary>
	/// Twist about local axes.
	/// </summary>

	public void AddRelativeTorque (Vector3 torque, ForceMode mode = ForceMode.Force) { AddTorque(transform.rotation * torque, mode); }

	/// <summary>
	/// Twist about local axes.
	/// </summary>

	public void AddRelativeTorque (float x, float y, float z, ForceMode mode = ForceMode.Force) { AddRelativeTorque(new Vector3(x, y, z), mode); }

	/// <summary>
	/// Push at a world point: a force at the centre of mass plus the twist it makes.
	/// </summary>

	public void AddForceAtPosition (Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
	{
		AddForce(force, mode);
		AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
	}

	/// <summary>
	/// Velocity of a world point carried by the body.
	/// </summary>

	public Vector3 GetPointVelocity (Vector3 worldPoint) { return velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }

	/// <summary>
	/// Move to a position.
	/// </summary>

	public void MovePosition (Vector3 position) { transform.position = position; }

	/// <summary>
	/// Turn to a rotation.
	/// </summary>

	public void MoveRotation (Quaternion rot) { transform.rotation = rot; }

	/// <summary>
	/// Wake the body (bodies never sleep here).
	/// </summary>

	public void WakeUp () { }

	/// <summary>
	/// Torque to angular acceleration (or back, with multiply) through the world-space inertia.
	/// </summary>

	Vector3 Inertia (Vector3 v, bool multiply)
	{
		Quaternion r = transform.rotation;
		Vector3 local = Quaternion.Inverse(r) * v, t = inertiaTensor;
		local = multiply ? Vector3.Scale(local, t) : new Vector3(local.x / t.x, local.y / t.y, local.z / t.z);
		return r * local;
	}

	/// <summary>
	/// One fixed step of motion; returns how far the centre of mass moved.
	/// </summary>

	internal Vector3 Integrate (float dt)
	{
		Vector3 before = worldCenterOfMass;

		if (!isKinematic)
		{
			velocity += (mForce / mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
			velocity *= Mathf.Clamp01(1f - drag * dt);
			angularVelocity += Inertia(mTorque, false) * dt;
			angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
			if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;

			Vector3 com = before + velocity * dt;
			float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
			if (angle > 0f) transform.rotation = Quaternion.AngleAxis(angle, angularVelocity.normalized) * transform.rotation;
			transform.position += com - worldCenterOfMass;
		}
		mForce = mTorque = Vector3.zero;
		Vector3 now = worldCenterOfMass, moved = mStarted ? now - mLast : Vector3.zero;
		mStarted = true;
		mLast = now;
		return moved;
	}

	Vector3 mLast;
	internal bool mStarted;
}

/// <summary>
/// How AddForce's value is applied.
/// </summary>

public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

/// <summary>
/// Pose smoothing modes.
/// </summary>

public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

/// <summary>
/// One point of a contact.
/// </summary>

public struct ContactPoint
{
	/// <summary>
	/// Where the bodies touch.
	/// </summary>

	public Vector3 point;

	/// <summary>
	/// The contact normal, pointing towards the receiver.
	/// </summary>

	public Vector3 normal;
}

/// <summary>
/// A contact as reported to one side: the other collider and where they touch.
/// </summary>

public class Collision
{
	/// <summary>
	/// The other collider.
	/// </summary>

	public Collider collider { get; private set; }

	/// <summary>
	/// The other collider's rigidbody, if any.
	/// </summary>

	public Rigidbody rigidbody { get { return collider.attachedRigidbody; } }

	/// <summary>
	/// The touching points.
	/// </summary>

	public ContactPoint[] contacts { get; private set; }

	internal Collision (Collider other, Vector3 point, Vector3 normal)
	{
		collider = other;
		contacts = new[] { new ContactPoint { point = point, normal = normal } };
	}
}

/// <summary>
/// Holds a body to its own object's: each fixed step the connected body is put back where it was against it when
/// connected, with its motion.
/// </summary>

public class FixedJoint : Component
{
	static internal List<FixedJoint> mList = new List<FixedJoint>();
	Rigidbody mBody;
	Vector3 mPos;		// the connected body's place and rotation relative to this object
	Quaternion mRot;

	public FixedJoint () { mList.Add(this); }

	/// <summary>
	/// The body this one is held to.
	/// </summary>

	public Rigidbody connectedBody
	{
		get { return mBody; }
		set
		{
			mBody = value;
			if (value == null) return;
			Quaternion inv = Quaternion.Inverse(transform.rotation);
			mPos = inv * (value.position - transform.position);
			mRot = inv * value.rotation;
		}
	}

	/// <summary>
	/// Whether the two bodies collide with each other.
	/// </summary>

	public bool enableCollision;

	/// <summary>
	/// Whether a joint holds the two bodies together and keeps them from colliding.
	/// </summary>

	static internal bool Joins (Rigidbody a, Rigidbody b)
	{
		if (b == null || mList.Count == 0) return false;

		foreach (FixedJoint j in mList)
		{
			if (j.enableCollision || !j.mBody || j.mDestroyed) continue;
			Rigidbody own = j.GetComponent<Rigidbody>();
			if ((own == a && j.mBody == b) || (own == b && j.mBody == a)) return true;
		}
		return false;
	}

	/// <summary>
	/// Put the connected body back where it is held, moving as this object's body does.
	/// </summary>

	internal void Hold ()
	{
		if (!mBody || !gameObject.activeInHierarchy) return;
		mBody.rotation = transform.rotation * mRot;
		mBody.position = transform.position + transform.rotation * mPos;
		Rigidbody own = GetComponent<Rigidbody>();
		if (own == null) return;
		mBody.velocity = own.GetPointVelocity(mBody.worldCenterOfMass);
		mBody.angularVelocity = own.angularVelocity;
	}
}

/// <summary>
/// Cloth settings (held; no cloth is simulated).
/// </summary>

public class Cloth : Component
{
	/// <summary>
	/// Whether it simulates.
	/// </summary>

	public bool enabled = true;

	/// <summary>
	/// Constant acceleration such as wind.
	/// </summary>

	public Vector3 externalAcceleration;

	/// <summary>
	/// Random acceleration on top.
	/// </summary>

	public Vector3 randomAcceleration;

	/// <summary>
	/// Forget the transform's motion since the last step (nothing is carried over here).
	/// </summary>

	public void ClearTransformMotion () { }
}

/// <summary>
/// Tyre friction against slip: rises to an extremum, then settles to an asymptote, times stiffness.
/// </summary>

public struct WheelFrictionCurve
{
	/// <summary>
	/// Slip of the highest point.
	/// </summary>

	public float extremumSlip;

	/// <summary>
	/// Value at the highest point.
	/// </summary>

	public float extremumValue;

	/// <summary>
	/// Slip from which the value stays flat.
	/// </summary>

	public float asymptoteSlip;

	/// <summary>
	/// The flat value.
	/// </summary>

	public float asymptoteValue;

	/// <summary>
	/// Multiplier of the whole curve.
	/// </summary>

	public float stiffness;

	/// <summary>
	/// A curve from its two points and stiffness.
	/// </summary>

	public WheelFrictionCurve (float extremumSlip, float extremumValue, float asymptoteSlip, float asymptoteValue, float stiffness)
	{
		this.extremumSlip = extremumSlip;
		this.extremumValue = extremumValue;
		this.asymptoteSlip = asymptoteSlip;
		this.asymptoteValue = asymptoteValue;
		this.stiffness = stiffness;
	}

	/// <summary>
	/// Largest value of the curve.
	/// </summary>

	public float max { get { return Mathf.Max(extremumValue, asymptoteValue) * stiffness; } }

	/// <summary>
	/// Friction at a slip (the sign of the slip is kept): a smooth rise to the extremum, a smooth move to the asymptote, then flat.
	/// </summary>

	public float Evaluate (float slip)
	{
		float s = Mathf.Abs(slip), v;
		if (s <= extremumSlip) v = extremumValue * Mathf.SmoothStep(0f, 1f, s / extremumSlip);
		else if (s < asymptoteSlip) v = Mathf.Lerp(extremumValue, asymptoteValue, Mathf.SmoothStep(0f, 1f, (s - extremumSlip) / (asymptoteSlip - extremumSlip)));
		else v = asymptoteValue;
		return Mathf.Sign(slip) * v * stiffness;
	}
}

/// <summary>
/// A set of layers as a bit mask, and the names of the layers.
/// </summary>

public struct LayerMask
{
	static string[] mNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
		"Terrain", "Structural", "Vehicle", "Platform", "Trees", "Shield", "Wheel Collider" };

	int mMask;

	/// <summary>
	/// A mask from bits.
	/// </summary>

	static public implicit operator LayerMask (int intVal) { return new LayerMask { mMask = intVal }; }

	/// <summary>
	/// The mask's bits.
	/// </summary>

	static public implicit operator int (LayerMask mask) { return mask.mMask; }

	/// <summary>
	/// The layer of a name, or -1.
	/// </summary>

	static public int NameToLayer (string layerName) { return System.Array.IndexOf(mNames, layerName); }

	/// <summary>
	/// The mask of the named layers (unknown names add nothing).
	/// </summary>

	static public int GetMask (params string[] layerNames)
	{
		int mask = 0;

		for (int i = 0; i < layerNames.Length; ++i)
		{
			int layer = NameToLayer(layerNames[i]);
			if (layer >= 0) mask |= 1 << layer;
		}
		return mask;
	}
}
}

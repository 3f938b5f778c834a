using UnityEngine;
using System.Collections.Generic;
using TNet;

/// <summary>
/// Inserting this class as a base for any object that needs to be affected by the floating origin shifts makes it easy to avoid many compatibility issues.
/// Remember to call the base classes before doing anything if you override the Awake, OnEnable and OnDisable methods.
/// </summary>

public class AffectedByFloatingOrigin : MonoBehaviour
{
	/// <summary>
	/// If set to a non-zero value, the object will be automatically destroyed if exceeding this distance from the origin.
	/// </summary>

	[Tooltip("If set to a non-zero value, the object will be automatically destroyed if exceeding this distance from the origin")]
	public float autoDestroyDistance = 0f;

	protected Transform mTrans;
	protected Rigidbody mRb;
	protected TNObject mTNO;

	/// <summary>
	/// Cached transform access.
	/// </summary>

	public Transform trans { get { if (mTrans == null) Cache(); return mTrans; } }

	/// <summary>
	/// Cached rigidbody access.
	/// </summary>

	public Rigidbody rb { get { if (mTrans == null) Cache(); return mRb; } }

	/// <summary>
	/// Cached TNObject access.
	/// </summary>

	public TNObject tno { get { if (mTrans == null) Cache(); return mTNO; } }
	/// <summary>
	/// Position of this object 'as if' the player weren't moving.
	/// </summary>

	public Vector3D truePosition
	{
		// True position is the accumulated origin shift plus the scene position.
		get { return FloatingOrigin.positionOffset + trans.position; }
		set
		{
			Vector3D pos = value - FloatingOrigin.positionOffset;

			// NaN, infinite, or more than 75000 units from the current origin is logged, and the
			// transform is left unchanged.
			if (pos.isNanOrInfinity || pos.magnitude > 75000f)
			{
				Debug.LogError("Invalid position: " + pos + ". Assignment: " + value, this);
			}
			else trans.position = pos;
		}
	}

	/// <summary>
	/// Velocity of this object 'as if' the player weren't moving.
	/// </summary>

	public Vector3D trueVelocity
	{
		// Without a moving rigidbody the object travels with the origin, so its velocity is just
		// the offset.
		get { return (rb != null && !mRb.isKinematic) ? FloatingOrigin.velocityOffset + mRb.velocity : FloatingOrigin.velocityOffset; }
		set { if (rb != null && !mRb.isKinematic) mRb.velocity = value - FloatingOrigin.velocityOffset; }
	}

	/// <summary>
	/// Initialize the destroy check.
	/// </summary>

	protected void Awake () { if (autoDestroyDistance > 0f) InvokeRepeating("AutoDestroyCheck", 1f, 1f); }

	/// <summary>
	/// Automatically add this object to the environment.
	/// </summary>

	protected virtual void OnEnable () { list.Add(this); }

	/// <summary>
	/// Remove this object from the environment.
	/// </summary>

	protected virtual void OnDisable () { list.Remove(this); }

	/// <summary>
	/// Periodically run a check to see if we should destroy this gameObject here.
	/// </summary>

	[DoNotObfuscate]
	protected void AutoDestroyCheck ()
	{
		// Squared distances avoid a square root; a distance of zero disables the check.
		if (autoDestroyDistance != 0f && trans.position.sqrMagnitude > autoDestroyDistance * autoDestroyDistance)
		{
			// A networked object is destroyed only by its owner, through its TNObject.
			if (mTNO == null)
			{
				Destroy(gameObject);
			}
			else if (mTNO.isMine)
			{
				mTNO.DestroySelf();
			}
		}
	}

	/// <summary>
	/// Cache the cacheable values.
	/// </summary>
	
	protected virtual void Cache ()
	{
		mTrans = transform;
		mRb = GetComponent<Rigidbody>();
		mTNO = GetComponent<TNObject>();
	}

	/// <summary>
	/// Adjust the object's 'virtual position' by the specified floating shift offset, and do the same for any affected particles.
	/// </summary>

	internal void AdjustPosition (Vector3D v)
	{
		Vector3D newPos = v + trans.position;

		if (newPos.isNanOrInfinity)
		{
			Debug.LogError("Invalid position: " + newPos + ". Transform: " + trans.position + ". Offset: " + v, this);
		}
		else if (newPos.magnitude > 75000f && GetComponent<ControllableEntity>() != null)
		{
			Debug.LogError("Invalid position: " + newPos + ". Transform: " + trans.position + ". Offset: " + v, this);
		}
		else
		{
			if (mTrans == null) Cache();
			mTrans.position = newPos;
			// World-space particles do not follow the transform, so they are shifted separately.
			AdjustParticles(gameObject, v);
		}
	}

	/// <summary>
	/// Adjust the rigidbody velocity by the specified velocity offset.
	/// </summary>

	internal void AdjustVelocity (Vector3D difference)
	{
		if (rb != null && !mRb.isKinematic)
		{
			mRb.velocity = difference + mRb.velocity;
		}
	}

	/// <summary>
	/// Find all particle systems that should be affected by the floating origin.
	/// </summary>

	static public void AdjustParticles (GameObject go, Vector3D offset)
	{
		// The shared list is refilled on every call, so this must not be re-entered while
		// iterating.
		go.GetComponentsInChildren(mSystems);

		foreach (ParticleSystem ps in mSystems)
		{
			if (ps == null || ps.particleCount == 0) continue;
			AdjustParticles(ps, offset);
		}
	}

	/// <summary>
	/// Adjust the particle system by the specified offset.
	/// </summary>

	static public void AdjustParticles (ParticleSystem sys, Vector3D offset)
	{
		ParticleSystem.MainModule main = sys.main;
		// Local-space particles already move with their transform.
		if (main.simulationSpace != ParticleSystemSimulationSpace.World) return;

		// One buffer is shared by all systems; it grows to the largest maxParticles seen and never
		// shrinks.
		if (mParts == null || mParts.Length < main.maxParticles) mParts = new ParticleSystem.Particle[main.maxParticles];
		int count = sys.GetParticles(mParts);

		for (int i = 0; i < count; ++i)
			mParts[i].position = offset + mParts[i].position;

		// Passing count writes back only the live particles that were read.
		sys.SetParticles(mParts, count);
	}

	// List of active objects.
	static internal System.Collections.Generic.HashSet<AffectedByFloatingOrigin> list = new System.Collections.Generic.HashSet<AffectedByFloatingOrigin>();

	// Below are some caches reused for operations above.
	static ParticleSystem.Particle[] mParts = null;
	static System.Collections.Generic.List<ParticleSystem> mSystems = new System.Collections.Generic.List<ParticleSystem>();
}

/*
 * Replaces the Rigidbody's built-in drag with a direction-dependent quadratic drag force applied
 * each physics step. Awake zeroes the built-in drag, then FixedUpdate sets angular drag from the
 * coefficients and either sets a single linear drag value (simplified) or computes a local-space
 * force per axis and applies it at an offset point.
 */
using UnityEngine;
using System;

/// <summary>
/// Advanced drag behaviour that takes angular movement into consideration.
/// </summary>

[RequireComponent(typeof(Rigidbody))]
public class AdvancedDrag : MonoBehaviour
{
	[Serializable]
	public class DragCoefficients
	{
		public float forward = 0.01f;
		public float reverse = 0.05f;
		public float left = 0.20f;
		public float right = 0.20f;
		public float up = 0.10f;
		public float down = 0.15f;
		public float angular = 0.01f;
	}

	[Tooltip("Coefficients used in the drag force calculation")]
	public DragCoefficients coefficients;

	[Tooltip("Whether the drag will behave the same regardless of mass (useful for simplifying the mechanics)")]
	public bool massIndependent = true;
	[Tooltip("Simplified drag will use density, but only consider the forward coefficient for drag forces")]
	public bool simplified = false;

	[HeaderAttribute("Offsets")]
	[Tooltip("If 'true', center of mass will be overwritten, relative to the transform")]
	public bool overrideCenter = true;
	[Tooltip("Offset for the rigidbody's center of mass lies, relative to the rigidbody's position")]
	public Vector3 centerOfMass;
	[Tooltip("Offset for the drag forces, relative to the rigidbody's position")]
	public Vector3 dragForcePosition;

	[Range(0f, 1f)]
	[Tooltip("0 means the force will be applied at the center of mass. 1 means it will be applied at the drag force position.")]
	public float forcePositionBias = 1f;

	[NonSerialized] public float obstacleDensity;
	[NonSerialized] public float minAngularDrag;
	[NonSerialized] public float density = 1.225f;

	Rigidbody mRb;

	void Awake ()
	{
		mRb = GetComponent<Rigidbody>();
		// Zeroed so that only the drag computed in FixedUpdate acts on the body.
		mRb.drag = 0f;
		mRb.angularDrag = 0f;
	}

	void FixedUpdate ()
	{
		if (mRb.isKinematic) return;

		if (overrideCenter)
		{
			mRb.centerOfMass = centerOfMass;
		}
		else
		{
			centerOfMass = mRb.centerOfMass;
		}

		// The denser of the two media wins, so higher obstacleDensity raises drag.
		float d = Mathf.Max(density, obstacleDensity);
		if (coefficients == null) coefficients = new DragCoefficients();
		mRb.angularDrag = Mathf.Max(minAngularDrag, coefficients.angular * d);

		if (simplified)
		{
			// Built-in drag from the forward coefficient alone, e.g. 0.01 × 1.225 × 0.1 ≈ 0.0012.
			mRb.drag = coefficients.forward * d * 0.1f;
		}
		else
		{
			float v = -Time.deltaTime * d;
			// Zero density gives no force, so the step is skipped.
			if (v == 0f) return;

			Vector3 pos = mRb.position;
			Quaternion rot = mRb.rotation;
			// Local-space velocity, so each axis maps to one coefficient pair.
			Vector3 vel = Quaternion.Inverse(rot) * mRb.velocity;

			if (massIndependent) v *= mRb.mass;

			// Gives -v·|v|·dt·d, opposing motion quadratically: z=10, dt=0.02, d=1.225 gives
			// -2.45.
			vel.x *= v * vel.x * Mathf.Sign(vel.x);
			vel.y *= v * vel.y * Mathf.Sign(vel.y);
			vel.z *= v * vel.z * Mathf.Sign(vel.z);

			// The sign was flipped above, so a negative value means the body was moving along the
			// positive axis; -2.45 on z selects forward, giving -0.0245.
			vel.x *= (vel.x < 0f) ? coefficients.right : coefficients.left;
			vel.y *= (vel.y < 0f) ? coefficients.up : coefficients.down;
			vel.z *= (vel.z < 0f) ? coefficients.forward : coefficients.reverse;

			pos += rot * Vector3.Lerp(centerOfMass, dragForcePosition, forcePositionBias);

			// A non-finite result resets the body instead of applying the force.
			if (MathD.IsNanOrInfinity(pos) || MathD.IsNanOrInfinity(vel))
			{
				Debug.LogError("Invalid pos/vel: " + pos + " " + vel, mRb);
				mRb.position = FloatingOrigin.localPosition;
				mRb.velocity = Vector3.zero;
			}
			else mRb.AddForceAtPosition(rot * vel, pos);
		}
	}
}

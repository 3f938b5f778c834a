// Stand-in for the engine's Plane: a normal and a distance from the origin, with ray and point tests.
using System;

namespace UnityEngine
{
/// <summary>
/// Infinite plane: points p with Dot(normal, p) + distance == 0.
/// </summary>

[Serializable]
public struct Plane
{
	Vector3 mNormal;
	float mDistance;

	public Plane (Vector3 inNormal, float d) { mNormal = inNormal.normalized; mDistance = d; }
	public Plane (Vector3 inNormal, Vector3 inPoint) { mNormal = inNormal.normalized; mDistance = -Vector3.Dot(mNormal, inPoint); }

	public Vector3 normal { get { return mNormal; } set { mNormal = value; } }

	/// <summary>
	/// Signed distance from the plane, positive on the side the normal points to.
	/// </summary>

	public float GetDistanceToPoint (Vector3 point) { return Vector3.Dot(mNormal, point) + mDistance; }

	/// <summary>
	/// Distance along the ray to the plane. False when the ray is parallel (enter = 0) or the plane is
	/// behind it (enter is then the negative distance).
	/// </summary>

	public bool Raycast (Ray ray, out float enter)
	{
		float vdot = Vector3.Dot(ray.direction, mNormal);
		float ndot = -Vector3.Dot(ray.origin, mNormal) - mDistance;

		if (Math.Abs(vdot) < Mathf.Epsilon)
		{
			enter = 0f;
			return false;
		}
		enter = ndot / vdot;
		return enter > 0f;
	}

	public override string ToString () { return "(normal:" + mNormal + ", distance:" + Vector3.F(mDistance, "F1") + ")"; }
}
}

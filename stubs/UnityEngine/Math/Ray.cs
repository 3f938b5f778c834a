// Stand-in for the engine's Ray: an origin and a unit direction.
using System;

namespace UnityEngine
{
/// <summary>
/// Half-line from an origin along a (normalized) direction.
/// </summary>

[Serializable]
public struct Ray
{
	Vector3 mOrigin;
	Vector3 mDirection;

	public Ray (Vector3 origin, Vector3 direction) { mOrigin = origin; mDirection = direction.normalized; }

	public Vector3 origin { get { return mOrigin; } set { mOrigin = value; } }
	public Vector3 direction { get { return mDirection; } set { mDirection = value.normalized; } }

	/// <summary>
	/// Point at the given distance along the ray.
	/// </summary>

	public Vector3 GetPoint (float distance) { return mOrigin + mDirection * distance; }

	public override string ToString () { return "Origin: " + mOrigin + ", Dir: " + mDirection; }
}
}

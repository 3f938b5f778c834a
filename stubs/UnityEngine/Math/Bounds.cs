// Stand-in for the engine's Bounds: an axis-aligned box given by centre and extents.
using System;

namespace UnityEngine
{
/// <summary>
/// Axis-aligned bounding box.
/// </summary>

[Serializable]
public struct Bounds : IEquatable<Bounds>
{
	Vector3 mCenter;
	Vector3 mExtents;

	public Bounds (Vector3 center, Vector3 size) { mCenter = center; mExtents = size * 0.5f; }

	public Vector3 center { get { return mCenter; } set { mCenter = value; } }

	/// <summary>
	/// Half the size.
	/// </summary>

	public Vector3 extents { get { return mExtents; } set { mExtents = value; } }
	public Vector3 size { get { return mExtents * 2f; } set { mExtents = value * 0.5f; } }
	public Vector3 min { get { return mCenter - mExtents; } set { SetMinMax(value, max); } }
	public Vector3 max { get { return mCenter + mExtents; } set { SetMinMax(min, value); } }

	public void SetMinMax (Vector3 min, Vector3 max)
	{
		mExtents = (max - min) * 0.5f;
		mCenter = min + mExtents;
	}

	/// <summary>
	/// Grows the box to include the point.
	/// </summary>

	public void Encapsulate (Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }

	/// <summary>
	/// Grows the box to include another box.
	/// </summary>

	public void Encapsulate (Bounds bounds)
	{
		Encapsulate(bounds.min);
		Encapsulate(bounds.max);
	}

	/// <summary>
	/// Grows the size by amount along each axis.
	/// </summary>

	public void Expand (float amount) { mExtents += new Vector3(amount, amount, amount) * 0.5f; }

	/// <summary>
	/// Point of the box closest to the given point.
	/// </summary>

	public Vector3 ClosestPoint (Vector3 point) { return Vector3.Max(min, Vector3.Min(max, point)); }

	public bool Equals (Bounds other) { return mCenter.Equals(other.mCenter) && mExtents.Equals(other.mExtents); }
	public override bool Equals (object other) { return other is Bounds && Equals((Bounds)other); }
	public override int GetHashCode () { return mCenter.GetHashCode() ^ (mExtents.GetHashCode() << 2); }
	public override string ToString () { return "Center: " + mCenter + ", Extents: " + mExtents; }
}
}

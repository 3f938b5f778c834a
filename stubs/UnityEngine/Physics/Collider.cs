// Stand-in for the engine's colliders (Collider, BoxCollider, SphereCollider, MeshCollider, TerrainCollider): real shapes in world space for the physics queries.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Base of all collision shapes. Each shape answers two questions: where a ray first enters it,
/// and which of its points is closest to a given point (the point itself when inside).
/// </summary>

public abstract class Collider : Component
{
	static internal List<Collider> mList = new List<Collider>();
	[SerializeField] bool mEnabled = true;

	/// <summary>
	/// Whether the collider takes part in queries and contacts.
	/// </summary>

	public bool enabled { get { return mEnabled; } set { mEnabled = value; } }

	/// <summary>
	/// Triggers report overlaps instead of colliding.
	/// </summary>

	public bool isTrigger;

	/// <summary>
	/// Surface friction and bounce settings.
	/// </summary>

	public PhysicMaterial sharedMaterial;

	/// <summary>
	/// The rigidbody this collider moves with: the nearest one up the hierarchy.
	/// </summary>

	public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

	/// <summary>
	/// Every collider made is listed; queries skip the disabled, inactive and destroyed ones.
	/// </summary>

	protected Collider () { mList.Add(this); }

	/// <summary>
	/// The colliders queries can see now (destroyed ones are dropped from the list).
	/// </summary>

	static internal List<Collider> live
	{
		get
		{
			mList.RemoveAll(c => c.mDestroyed);
			return mList.FindAll(c => c.isLive);
		}
	}

	/// <summary>
	/// Whether queries see it now.
	/// </summary>

	internal bool isLive { get { return mEnabled && !mDestroyed && gameObject.activeInHierarchy; } }

	/// <summary>
	/// World-space box around the shape.
	/// </summary>

	public abstract Bounds bounds { get; }

	/// <summary>
	/// The point of the bounds closest to the given point.
	/// </summary>

	public Vector3 ClosestPointOnBounds (Vector3 position) { return bounds.ClosestPoint(position); }

	/// <summary>
	/// The shape's point closest to the given one (the point itself when it is inside).
	/// </summary>

	public abstract Vector3 ClosestPoint (Vector3 position);

	/// <summary>
	/// Where a ray (unit direction) starting outside the shape first enters it within maxDistance.
	/// </summary>

	internal abstract bool RayHit (Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal);
}

/// <summary>
/// A box, oriented with its transform.
/// </summary>

public class BoxCollider : Collider
{
	/// <summary>
	/// Centre in local space.
	/// </summary>

	public Vector3 center;

	/// <summary>
	/// Size in local space.
	/// </summary>

	public Vector3 size = Vector3.one;

	Vector3 worldCenter { get { return transform.TransformPoint(center); } }
	Vector3 halfSize { get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f; } }

	/// <summary>
	/// World-space box around the oriented box.
	/// </summary>

	public override Bounds bounds { get { return Physics.ToWorld(new Bounds(center, size), transform); } }

	/// <summary>
	/// Closest point of the box.
	/// </summary>

	public override Vector3 ClosestPoint (Vector3 position)
	{
		Quaternion rot = transform.rotation;
		Vector3 e = halfSize, c = worldCenter;
		Vector3 d = Quaternion.Inverse(rot) * (position - c);
		d = new Vector3(Mathf.Clamp(d.x, -e.x, e.x), Mathf.Clamp(d.y, -e.y, e.y), Mathf.Clamp(d.z, -e.z, e.z));
		return c + rot * d;
	}

	internal override bool RayHit (Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
	{
		Quaternion rot = transform.rotation, inv = Quaternion.Inverse(rot);
		Vector3 e = halfSize, o = inv * (origin - worldCenter), d = inv * dir;
		float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
		int axis = -1;
		distance = 0f;
		normal = Vector3.zero;

		for (int i = 0; i < 3; ++i)
		{
			if (Mathf.Abs(d[i]) < 1e-8f)
			{
				if (o[i] < -e[i] || o[i] > e[i]) return false;
				continue;
			}
			float t0 = (-e[i] - o[i]) / d[i], t1 = (e[i] - o[i]) / d[i];
			if (t0 > t1) { float t = t0; t0 = t1; t1 = t; }
			if (t0 > tmin) { tmin = t0; axis = i; }
			if (t1 < tmax) tmax = t1;
		}
		if (tmin > tmax || tmin < 0f || tmin > maxDistance || axis < 0) return false;
		Vector3 n = Vector3.zero;
		n[axis] = d[axis] > 0f ? -1f : 1f;
		distance = tmin;
		normal = rot * n;
		return true;
	}
}

/// <summary>
/// A sphere.
/// </summary>

public class SphereCollider : Collider
{
	/// <summary>
	/// Centre in local space.
	/// </summary>

	public Vector3 center;

	/// <summary>
	/// Radius in local space (scaled by the largest scale axis).
	/// </summary>

	public float radius = 0.5f;

	float worldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

	/// <summary>
	/// World-space box around the sphere.
	/// </summary>

	public override Bounds bounds { get { float r = worldRadius * 2f; return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r)); } }

	/// <summary>
	/// Closest point of the sphere.
	/// </summary>

	public override Vector3 ClosestPoint (Vector3 position)
	{
		Vector3 c = transform.TransformPoint(center), d = position - c;
		float r = worldRadius;
		return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
	}

	internal override bool RayHit (Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
	{
		Vector3 c = transform.TransformPoint(center), m = origin - c;
		float r = worldRadius, b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - r * r, disc = b * b - cc;
		distance = -b - Mathf.Sqrt(Mathf.Max(disc, 0f));
		normal = (origin + dir * distance - c) / r;
		return cc > 0f && disc >= 0f && distance >= 0f && distance <= maxDistance;
	}
}

/// <summary>
/// A shape made of a mesh's triangles (front faces are hit by rays).
/// </summary>

public class MeshCollider : Collider
{
	/// <summary>
	/// The mesh whose triangles make the shape.
	/// </summary>

	public Mesh sharedMesh;

	/// <summary>
	/// Whether the shape is treated as convex by the engine's solver (no effect on queries here).
	/// </summary>

	public bool convex;

	/// <summary>
	/// World-space box around the mesh.
	/// </summary>

	public override Bounds bounds { get { return sharedMesh != null ? Physics.ToWorld(sharedMesh.bounds, transform) : new Bounds(transform.position, Vector3.zero); } }

	// The triangles' corners in world space and each triangle's box, kept until the mesh or the transform changes
	Vector3[] mCorners, mMin, mMax;
	Mesh mMesh;
	int mVersion;
	Matrix4x4 mMatrix;

	void Cache ()
	{
		Matrix4x4 m = transform.localToWorldMatrix;
		if (mCorners != null && mMesh == sharedMesh && mVersion == sharedMesh.version && m.Equals(mMatrix)) return;
		mMesh = sharedMesh;
		mVersion = sharedMesh.version;
		mMatrix = m;
		Vector3[] v = sharedMesh.vertices;
		int[] t = sharedMesh.triangles;
		int count = t.Length / 3;
		mCorners = new Vector3[count * 3];
		mMin = new Vector3[count];
		mMax = new Vector3[count];

		for (int i = 0; i < mCorners.Length; ++i) mCorners[i] = m.MultiplyPoint3x4(v[t[i]]);

		for (int i = 0; i < count; ++i)
		{
			Vector3 a = mCorners[i * 3], b = mCorners[i * 3 + 1], c = mCorners[i * 3 + 2];
			mMin[i] = Vector3.Min(Vector3.Min(a, b), c);
			mMax[i] = Vector3.Max(Vector3.Max(a, b), c);
		}
	}

	/// <summary>
	/// Closest point on the mesh's triangles.
	/// </summary>

	public override Vector3 ClosestPoint (Vector3 position)
	{
		if (sharedMesh == null) return transform.position;
		Cache();
		if (mMin.Length == 0) return position;

		// Start from the triangle whose box is nearest; a triangle whose box is farther than the closest point found so
		// far can't hold a closer one
		int first = 0;
		float bestD = float.MaxValue;

		for (int i = 0; i < mMin.Length; ++i)
		{
			float d = BoxDistance(i, position);
			if (d < bestD) { bestD = d; first = i; }
		}

		Vector3 best = Physics.ClosestOnTriangle(position, mCorners[first * 3], mCorners[first * 3 + 1], mCorners[first * 3 + 2]);
		bestD = (best - position).sqrMagnitude;

		for (int i = 0; i < mMin.Length; ++i)
		{
			if (BoxDistance(i, position) >= bestD) continue;
			Vector3 p = Physics.ClosestOnTriangle(position, mCorners[i * 3], mCorners[i * 3 + 1], mCorners[i * 3 + 2]);
			float d = (p - position).sqrMagnitude;
			if (d < bestD) { bestD = d; best = p; }
		}
		return best;
	}

	// Squared distance from the point to the box of the triangle
	float BoxDistance (int i, Vector3 p)
	{
		Vector3 lo = mMin[i], hi = mMax[i];
		float x = lo.x > p.x ? lo.x - p.x : (p.x > hi.x ? p.x - hi.x : 0f);
		float y = lo.y > p.y ? lo.y - p.y : (p.y > hi.y ? p.y - hi.y : 0f);
		float z = lo.z > p.z ? lo.z - p.z : (p.z > hi.z ? p.z - hi.z : 0f);
		return x * x + y * y + z * z;
	}

	internal override bool RayHit (Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
	{
		distance = maxDistance;
		normal = Vector3.zero;
		if (sharedMesh == null) return false;
		Cache();
		bool hit = false;

		for (int i = 0; i + 2 < mCorners.Length; i += 3)
		{
			Vector3 a = mCorners[i], e1 = mCorners[i + 1] - a, e2 = mCorners[i + 2] - a, n = Vector3.Cross(e1, e2);
			if (Vector3.Dot(n, dir) >= 0f) continue;
			Vector3 p = Vector3.Cross(dir, e2);
			float det = Vector3.Dot(e1, p), inv = 1f / det;
			Vector3 s = origin - a;
			float u = Vector3.Dot(s, p) * inv;
			if (u < 0f || u > 1f) continue;
			Vector3 q = Vector3.Cross(s, e1);
			float w = Vector3.Dot(dir, q) * inv;
			if (w < 0f || u + w > 1f) continue;
			float d = Vector3.Dot(e2, q) * inv;
			if (d < 0f || d > distance) continue;
			distance = d;
			normal = n.normalized;
			hit = true;
		}
		return hit;
	}
}

/// <summary>
/// A height field from terrain data, its corner at the transform's position.
/// </summary>

public class TerrainCollider : Collider
{
	/// <summary>
	/// The heights and size.
	/// </summary>

	public TerrainData terrainData;

	/// <summary>
	/// World-space box around the terrain.
	/// </summary>

	public override Bounds bounds { get { Vector3 s = terrainData.size; return new Bounds(transform.position + s * 0.5f, s); } }

	/// <summary>
	/// Height of the surface above the terrain's corner at a world point (bilinear between samples).
	/// </summary>

	internal float HeightAt (Vector3 world)
	{
		Vector3 local = world - transform.position;
		return terrainData.GetInterpolatedHeight(local.x / terrainData.size.x, local.z / terrainData.size.z);
	}

	/// <summary>
	/// The surface point straight above or below (the point itself when under the surface).
	/// </summary>

	public override Vector3 ClosestPoint (Vector3 position)
	{
		Bounds b = bounds;
		Vector3 p = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), position.y, Mathf.Clamp(position.z, b.min.z, b.max.z));
		float h = transform.position.y + HeightAt(p);
		if (p.y < h && p.x == position.x && p.z == position.z) return position;
		p.y = h;
		return p;
	}

	internal override bool RayHit (Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
	{
		distance = 0f;
		normal = Vector3.up;
		Vector3 size = terrainData.size;
		float step = Mathf.Min(size.x, size.z) / Mathf.Max(terrainData.heightmapResolution - 1, 1) * 0.5f;
		float prev = origin.y - transform.position.y - HeightAt(origin);
		if (prev < 0f) return false;
		Bounds b = bounds;

		for (float t = step; t <= maxDistance + step; t += step)
		{
			float tt = Mathf.Min(t, maxDistance);
			Vector3 p = origin + dir * tt;
			if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) { prev = 1f; continue; }
			float h = p.y - transform.position.y - HeightAt(p);

			if (h <= 0f)
			{
				float t0 = tt - step, t1 = tt;

				for (int i = 0; i < 20; ++i)
				{
					float tm = (t0 + t1) * 0.5f;
					Vector3 m = origin + dir * tm;
					if (m.y - transform.position.y - HeightAt(m) > 0f) t0 = tm; else t1 = tm;
				}
				distance = t1;
				Vector3 hp = origin + dir * t1, dx = new Vector3(step, 0f, 0f), dz = new Vector3(0f, 0f, step);
				normal = new Vector3(HeightAt(hp - dx) - HeightAt(hp + dx), 2f * step, HeightAt(hp - dz) - HeightAt(hp + dz)).normalized;
				return true;
			}
			if (tt >= maxDistance) break;
		}
		return false;
	}
}

/// <summary>
/// Friction and bounce settings of a surface.
/// </summary>

public class PhysicMaterial : Object
{
	/// <summary>
	/// Friction while sliding.
	/// </summary>

	public float dynamicFriction = 0.6f;

	/// <summary>
	/// Friction at rest.
	/// </summary>

	public float staticFriction = 0.6f;

	/// <summary>
	/// Bounce, 0..1.
	/// </summary>

	public float bounciness;

	/// <summary>
	/// How two frictions combine.
	/// </summary>

	public PhysicMaterialCombine frictionCombine;

	/// <summary>
	/// How two bounces combine.
	/// </summary>

	public PhysicMaterialCombine bounceCombine;

	/// <summary>
	/// A named material.
	/// </summary>

	public PhysicMaterial (string name) { this.name = name; }
}

/// <summary>
/// How two surfaces' values combine.
/// </summary>

public enum PhysicMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }
}

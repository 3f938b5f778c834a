// Stand-in for the engine's Physics queries, contact response and contact messages: rays, sphere and capsule casts and overlaps tested against the enabled colliders' real shapes.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Scene queries against the enabled colliders, and each fixed step's rigidbody motion and contact messages.
/// </summary>

static public class Physics
{
	/// <summary>
	/// Every layer but "Ignore Raycast".
	/// </summary>

	public const int DefaultRaycastLayers = ~(1 << 2);

	/// <summary>
	/// Every layer.
	/// </summary>

	public const int AllLayers = -1;

	/// <summary>
	/// Acceleration applied to rigidbodies that use gravity.
	/// </summary>

	static public Vector3 gravity = new Vector3(0f, -9.81f, 0f);

	/// <summary>
	/// Whether queries that leave it to the global setting see triggers.
	/// </summary>

	static public bool queriesHitTriggers = true;

	static bool mHooked;

	/// <summary>
	/// Run Step after each fixed step's FixedUpdate messages (once the first rigidbody exists).
	/// </summary>

	static internal void Hook ()
	{
		if (mHooked) return;
		mHooked = true;
		Host.onFixedStep += () => Step(Time.fixedDeltaTime);
	}

	static HashSet<long> mIgnored = new HashSet<long>();
	static Dictionary<long, Collider[]> mContacts = new Dictionary<long, Collider[]>();
	static List<RaycastHit> mHits = new List<RaycastHit>();

	static long Key (Collider a, Collider b)
	{
		long x = a.GetInstanceID(), y = b.GetInstanceID();
		return x < y ? (x << 32) ^ (uint)y : (y << 32) ^ (uint)x;
	}

	/// <summary>
	/// Make two colliders pass through each other (or stop doing so).
	/// </summary>

	static public void IgnoreCollision (Collider collider1, Collider collider2, bool ignore = true)
	{
		if (ignore) mIgnored.Add(Key(collider1, collider2)); else mIgnored.Remove(Key(collider1, collider2));
	}

	static int[] mLayersIgnored = new int[32];

	/// <summary>
	/// Whether colliders on the two layers meet (the project's layer collision matrix).
	/// </summary>

	static public void IgnoreLayerCollision (int layer1, int layer2, bool ignore = true)
	{
		if (ignore) { mLayersIgnored[layer1] |= 1 << layer2; mLayersIgnored[layer2] |= 1 << layer1; }
		else { mLayersIgnored[layer1] &= ~(1 << layer2); mLayersIgnored[layer2] &= ~(1 << layer1); }
	}

	/// <summary>
	/// World-space box around a local box carried by a transform.
	/// </summary>

	static internal Bounds ToWorld (Bounds local, Transform t)
	{
		Vector3 c = local.center, e = local.extents;
		var b = new Bounds(t.TransformPoint(c), Vector3.zero);
		for (int i = 0; i < 8; ++i)
			b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
		return b;
	}

	/// <summary>
	/// Closest point of a triangle to a point.
	/// </summary>

	static internal Vector3 ClosestOnTriangle (Vector3 p, Vector3 a, Vector3 b, Vector3 c)
	{
		Vector3 ab = b - a, ac = c - a, ap = p - a;
		float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
		if (d1 <= 0f && d2 <= 0f) return a;
		Vector3 bp = p - b;
		float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
		if (d3 >= 0f && d4 <= d3) return b;
		float vc = d1 * d4 - d3 * d2;
		if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
		Vector3 cp = p - c;
		float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
		if (d6 >= 0f && d5 <= d6) return c;
		float vb = d5 * d2 - d1 * d6;
		if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
		float va = d3 * d6 - d5 * d4;
		if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
		float den = 1f / (va + vb + vc);
		return a + ab * (vb * den) + ac * (vc * den);
	}

	static bool Accept (Collider c, int mask, QueryTriggerInteraction q)
	{
		if (!c.isLive || (mask & (1 << c.gameObject.layer)) == 0) return false;
		return !c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
	}

	/// <summary>
	/// Whether a segment passes within a margin of a box.
	/// </summary>

	static bool NearBox (Bounds b, Vector3 origin, Vector3 dir, float length, float margin)
	{
		b.Expand(margin * 2f);
		float t0 = 0f, t1 = length;

		for (int i = 0; i < 3; ++i)
		{
			if (Mathf.Abs(dir[i]) < 1e-8f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false; continue; }
			float a = (b.min[i] - origin[i]) / dir[i], c = (b.max[i] - origin[i]) / dir[i];
			if (a > c) { float t = a; a = c; c = t; }
			t0 = Mathf.Max(t0, a);
			t1 = Mathf.Min(t1, c);
			if (t0 > t1) return false;
		}
		return true;
	}

	/// <summary>
	/// Sample points standing in for a capsule's axis (spheres of the capsule's radius along it).
	/// </summary>

	static Vector3[] Axis (Vector3 p0, Vector3 p1, float radius)
	{
		float len = (p1 - p0).magnitude;
		int n = radius > 0f ? Mathf.Clamp(Mathf.CeilToInt(len / (radius * 0.5f)), 1, 32) : 1;
		if (len < 1e-6f) return new[] { p0 };
		var pts = new Vector3[n + 1];
		for (int i = 0; i <= n; ++i) pts[i] = Vector3.Lerp(p0, p1, (float)i / n);
		return pts;
	}

	/// <summary>
	/// Distance from the nearest of the points (moved by offset) to the collider, and the collider's point there.
	/// </summary>

	static float Gap (Collider c, Vector3[] pts, Vector3 offset, out Vector3 closest, out int index)
	{
		float best = float.MaxValue;
		closest = Vector3.zero;
		index = 0;

		for (int i = 0; i < pts.Length; ++i)
		{
			Vector3 p = pts[i] + offset, cp = c.ClosestPoint(p);
			float d = (p - cp).magnitude;
			if (d < best) { best = d; closest = cp; index = i; }
		}
		return best;
	}

	/// <summary>
	/// Sweep spheres of the radius at the points along the unit direction; a collider already touched at the start is not hit.
	/// </summary>

	static bool Sweep (Collider c, Vector3[] pts, float radius, Vector3 dir, float maxDistance, out RaycastHit hit)
	{
		hit = new RaycastHit();
		float span = (pts[pts.Length - 1] - pts[0]).magnitude * 0.5f;
		Vector3 mid = (pts[0] + pts[pts.Length - 1]) * 0.5f;
		if (!NearBox(c.bounds, mid, dir, maxDistance, radius + span)) return false;
		float dist;
		Vector3 n, cp;

		if (radius <= 0f)
		{
			if (!c.RayHit(pts[0], dir, maxDistance, out dist, out n)) return false;
			hit.Set(c, pts[0] + dir * dist, n, dist);
			return true;
		}
		int idx;
		float t = 0f, g = Gap(c, pts, Vector3.zero, out cp, out idx);
		if (g <= radius) return false;

		for (int i = 0; i < 200; ++i)
		{
			if (g - radius < 1e-4f)
			{
				hit.Set(c, cp, (pts[idx] + dir * t - cp).normalized, t);
				return true;
			}
			t += g - radius;
			if (t > maxDistance) return false;
			g = Gap(c, pts, dir * t, out cp, out idx);
		}
		return false;
	}

	/// <summary>
	/// All colliders the swept shape hits, one hit each, in mHits.
	/// </summary>

	static int SweepAll (Vector3[] pts, float radius, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
	{
		mHits.Clear();
		dir = dir.normalized;
		if (float.IsInfinity(maxDistance)) maxDistance = 1e6f;
		RaycastHit hit;
		var list = Collider.live;

		for (int i = 0; i < list.Count; ++i)
			if (Accept(list[i], mask, q) && Sweep(list[i], pts, radius, dir, maxDistance, out hit)) mHits.Add(hit);
		return mHits.Count;
	}

	static bool Nearest (out RaycastHit hit)
	{
		hit = new RaycastHit();
		if (mHits.Count == 0) return false;
		hit = mHits[0];
		for (int i = 1; i < mHits.Count; ++i) if (mHits[i].distance < hit.distance) hit = mHits[i];
		return true;
	}

	static int Copy (RaycastHit[] results)
	{
		int n = Mathf.Min(mHits.Count, results.Length);
		for (int i = 0; i < n; ++i) results[i] = mHits[i];
		return n;
	}

	/// <summary>
	/// Whether a ray hits any collider.
	/// </summary>

	static public bool Raycast (Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return SweepAll(new[] { origin }, 0f, direction, maxDistance, layerMask, queryTriggerInteraction) != 0;
	}

	/// <summary>
	/// The nearest collider a ray hits.
	/// </summary>

	static public bool Raycast (Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		SweepAll(new[] { origin }, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
		return Nearest(out hitInfo);
	}

	/// <summary>
	/// The nearest collider a ray hits.
	/// </summary>

	static public bool Raycast (Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
	}

	/// <summary>
	/// Every collider a ray hits (as many as fit), in no set order.
	/// </summary>

	static public int RaycastNonAlloc (Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		SweepAll(new[] { ray.origin }, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
		return Copy(results);
	}

	/// <summary>
	/// The nearest collider a moving sphere hits.
	/// </summary>

	static public bool SphereCast (Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		SweepAll(new[] { origin }, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
		return Nearest(out hitInfo);
	}

	/// <summary>
	/// The nearest collider a sphere moving along a ray hits.
	/// </summary>

	static public bool SphereCast (Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
	}

	/// <summary>
	/// Every collider a sphere moving along a ray hits (as many as fit).
	/// </summary>

	static public int SphereCastNonAlloc (Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		SweepAll(new[] { ray.origin }, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
		return Copy(results);
	}

	/// <summary>
	/// The nearest collider a moving capsule hits.
	/// </summary>

	static public bool CapsuleCast (Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		SweepAll(Axis(point1, point2, radius), radius, direction, maxDistance, layerMask, queryTriggerInteraction);
		return Nearest(out hitInfo);
	}

	static bool Touches (Collider c, Vector3[] pts, float radius)
	{
		Vector3 cp;
		int idx;
		Vector3 mid = (pts[0] + pts[pts.Length - 1]) * 0.5f;
		float span = (pts[pts.Length - 1] - pts[0]).magnitude * 0.5f;
		return NearBox(c.bounds, mid, Vector3.up, 0f, radius + span) && Gap(c, pts, Vector3.zero, out cp, out idx) <= radius;
	}

	static int OverlapAll (Vector3[] pts, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
	{
		int n = 0;
		var list = Collider.live;

		for (int i = 0; i < list.Count; ++i)
		{
			if (!Accept(list[i], mask, q) || !Touches(list[i], pts, radius)) continue;
			if (results == null) return 1;
			if (n < results.Length) results[n++] = list[i];
		}
		return n;
	}

	/// <summary>
	/// Whether any collider touches the sphere.
	/// </summary>

	static public bool CheckSphere (Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return OverlapAll(new[] { position }, radius, null, layerMask, queryTriggerInteraction) != 0;
	}

	/// <summary>
	/// Whether any collider touches the capsule.
	/// </summary>

	static public bool CheckCapsule (Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return OverlapAll(Axis(start, end, radius), radius, null, layerMask, queryTriggerInteraction) != 0;
	}

	/// <summary>
	/// The colliders touching the sphere (as many as fit).
	/// </summary>

	static public int OverlapSphereNonAlloc (Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return OverlapAll(new[] { position }, radius, results, layerMask, queryTriggerInteraction);
	}

	/// <summary>
	/// The colliders touching the capsule (as many as fit).
	/// </summary>

	static public int OverlapCapsuleNonAlloc (Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
	{
		return OverlapAll(Axis(point0, point1, radius), radius, results, layerMask, queryTriggerInteraction);
	}

	/// <summary>
	/// Push a body out of a solid collider that its collider (a sphere of the radius, whose step began at start) sinks
	/// into, along the contact normal: the normal at the point touched at the start, or where the step's sweep first
	/// meets the collider (none from a start inside it). The body stops turning against the surface and loses its
	/// velocity into it, friction (the engine's default, 0.6) taking up to 0.6 of that from its slide along it.
	/// </summary>

	static void Push (Rigidbody rb, Collider own, Collider other, Vector3 start, float radius, Vector3 step)
	{
		Vector3 point = other.ClosestPoint(start), normal = start - point;
		float len = step.magnitude;
		RaycastHit hit;

		if (normal.sqrMagnitude > radius * radius)
		{
			if (len == 0f || !Sweep(other, new[] { start }, radius, step / len, len, out hit)) return;
			point = hit.point;
			normal = hit.normal;
		}
		else if (normal.sqrMagnitude < 1e-12f) return;
		normal = normal.normalized;
		float depth = radius - Vector3.Dot(own.bounds.center - point, normal), into = Vector3.Dot(rb.velocity, normal);
		if (depth <= 0f) return;
		rb.position += normal * depth;
		rb.angularVelocity = normal * Vector3.Dot(rb.angularVelocity, normal);
		if (into >= 0f) return;
		Vector3 slide = rb.velocity - normal * into;
		rb.velocity = slide * Mathf.Max(0f, 1f + into * 0.6f / slide.magnitude);
	}

	/// <summary>
	/// One fixed step: rigidbodies move and are pushed out of the solid colliders they sink into (but for those of layers
	/// that don't meet, and of bodies a joint keeps apart), joints hold their bodies, then contacts begun and ended send
	/// their messages.
	/// </summary>

	static internal void Step (float dt)
	{
		Rigidbody.mList.RemoveAll(b => b.mDestroyed);
		var bodies = Rigidbody.mList.ToArray();
		var now = new Dictionary<long, Collider[]>();
		var pts = new Vector3[1];
		RaycastHit hit;

		for (int i = 0; i < bodies.Length; ++i)
		{
			Rigidbody rb = bodies[i];
			if (!rb.gameObject.activeInHierarchy) continue;
			Vector3 moved = rb.Integrate(dt), step = rb.velocity * dt;
			var own = rb.GetComponentsInChildren<Collider>();

			// Each collider is swept as a sphere (its smallest half-size) from where the step began; a non-kinematic body's
			// solid colliders are pushed out of the solid ones they touch, but for those of its own hierarchy.
			for (int a = 0; a < own.Length; ++a)
			{
				Collider ca = own[a];
				if (!ca.isLive || ca.attachedRigidbody != rb) continue;
				Bounds b = ca.bounds;
				float r = Mathf.Max(Mathf.Min(b.extents.x, Mathf.Min(b.extents.y, b.extents.z)), 1e-3f);
				float len = moved.magnitude;
				pts[0] = b.center - moved;
				var list = Collider.live;

				for (int c = 0; c < list.Count; ++c)
				{
					Collider cb = list[c];
					if (cb == ca || !cb.isLive || cb.attachedRigidbody == rb || mIgnored.Contains(Key(ca, cb))) continue;
					if ((mLayersIgnored[ca.gameObject.layer] & (1 << cb.gameObject.layer)) != 0) continue;
					if (!Touches(cb, pts, r) && !(len > 0f && Sweep(cb, pts, r, moved / len, len, out hit))) continue;
					now[Key(ca, cb)] = new[] { ca, cb };
					if (!rb.isKinematic && !ca.isTrigger && !cb.isTrigger && !cb.transform.IsChildOf(rb.transform) &&
						!FixedJoint.Joins(rb, cb.attachedRigidbody)) Push(rb, ca, cb, b.center - step, r, step);
				}
			}
		}

		FixedJoint.mList.RemoveAll(j => j.mDestroyed);
		foreach (FixedJoint j in FixedJoint.mList.ToArray()) j.Hold();

		foreach (var p in now)
			if (!mContacts.ContainsKey(p.Key)) Send(p.Value[0], p.Value[1], "Enter");
		foreach (var p in mContacts)
			if (!now.ContainsKey(p.Key) && p.Value[0] != null && p.Value[1] != null) Send(p.Value[0], p.Value[1], "Exit");
		mContacts = now;
	}

	/// <summary>
	/// Tell both sides (their objects and their rigidbodies' objects) about a contact.
	/// </summary>

	static void Send (Collider a, Collider b, string phase)
	{
		bool trigger = a.isTrigger || b.isTrigger;

		for (int side = 0; side < 2; ++side)
		{
			Collider self = side == 0 ? a : b, other = side == 0 ? b : a;
			object arg = other;

			if (!trigger)
			{
				Vector3 point = other.ClosestPoint(self.bounds.center);
				arg = new Collision(other, point, (self.bounds.center - point).normalized);
			}
			string msg = (trigger ? "OnTrigger" : "OnCollision") + phase;
			self.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
			Rigidbody rb = self.attachedRigidbody;
			if (rb != null && rb.gameObject != self.gameObject) rb.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
		}
	}
}

/// <summary>
/// What a query hit.
/// </summary>

public struct RaycastHit
{
	Vector3 mPoint, mNormal;
	float mDistance;
	Collider mCollider;

	internal void Set (Collider c, Vector3 point, Vector3 normal, float distance) { mCollider = c; mPoint = point; mNormal = normal; mDistance = distance; }

	/// <summary>
	/// Where the hit is, in world space.
	/// </summary>

	public Vector3 point { get { return mPoint; } set { mPoint = value; } }

	/// <summary>
	/// The surface's normal there.
	/// </summary>

	public Vector3 normal { get { return mNormal; } set { mNormal = value; } }

	/// <summary>
	/// How far along the query the hit is.
	/// </summary>

	public float distance { get { return mDistance; } set { mDistance = value; } }

	/// <summary>
	/// The collider hit.
	/// </summary>

	public Collider collider { get { return mCollider; } }

	/// <summary>
	/// The hit collider's rigidbody, if any.
	/// </summary>

	public Rigidbody rigidbody { get { return mCollider != null ? mCollider.attachedRigidbody : null; } }

	/// <summary>
	/// The hit rigidbody's transform, or else the collider's.
	/// </summary>

	public Transform transform { get { Rigidbody rb = rigidbody; return rb != null ? rb.transform : (mCollider != null ? mCollider.transform : null); } }
}

/// <summary>
/// Whether a query sees trigger colliders.
/// </summary>

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}

using UnityEngine;

/// <summary>
/// Road validation script. Should only be placed on a road object that has the RoadModifier on it.
/// </summary>

[RequireComponent(typeof(RoadModifier))]
public class RoadModifierPreview : MonoBehaviour
{
	/// <summary>
	/// Maximum vertical gap, in world units, between a centre point and the sampled terrain height;
	/// side points get the looser sideThreshold.
	/// </summary>
	public const double centerThreshold = 3d;
	public const double sideThreshold = 6d;
	/// <summary>
	/// Roads longer than this in total are invalid, and every point is flagged.
	/// </summary>
	public const double maxLength = 60d;

	/// <summary>
	/// Whether the preview is currently visible.
	/// </summary>

	static public bool isVisible { get { return mInst != null; } }

	/// <summary>
	/// Whether the road being previewed is valid, as placed.
	/// </summary>

	static public bool isValid { get; private set; }

	/// <summary>
	/// Total length of the road.
	/// </summary>

	static public double length { get; private set; }

	// Current validation is terrain slope and static colliders
	[System.NonSerialized] static RoadModifierPreview mInst;
	[System.NonSerialized] RoadModifier mRoad;
	/// <summary>
	/// One entry per road point, 0 when valid. Bit 1 marks a centre fault and colours both edges;
	/// bit 2 the left edge; bit 4 the right edge. 7 sets all three.
	/// </summary>
	[System.NonSerialized] byte[] mValidity;

	[System.NonSerialized] MeshFilter mFilter;
	[System.NonSerialized] MeshRenderer mRen;
	[System.NonSerialized] Mesh mMesh;
	[System.NonSerialized] Vector3[] mVerts;
	[System.NonSerialized] Vector2[] mUVs;
	[System.NonSerialized] Color32[] mCols;
	[System.NonSerialized] int[] mIndices;

	/// <summary>
	/// Because of floating origin, it's never enough to simply check the positions of the vertices --
	/// we also need to determine whether the road that's being previewed is the same as this one.
	/// </summary>

	static public bool IsPreviewing (TNet.Vector3D v0, TNet.Vector3D v1, float rot0, float rot1, float width, float border)
	{
		// A stale or invalid preview never matches, so callers only get true for a road that
		// passed validation.
		if (mInst && isValid)
		{
			TNet.Vector3D fwd = (v1 - v0).normalized;
			Vector3 rr0 = Quaternion.Euler(0f, rot0, 0f) * Vector3.forward;
			Vector3 rr1 = Quaternion.Euler(0f, rot1, 0f) * Vector3.forward;

			// If the previewed rotation points the other way, flip it
			if (Vector3.Dot((Vector3)fwd, rr0) < 0f) rot0 = NGUIMath.WrapAngle(rot0 + 180f);
			if (Vector3.Dot((Vector3)fwd, rr1) < 0f) rot1 = NGUIMath.WrapAngle(rot1 + 180f);

			// Ensure the same amount of error is allowed for the positions as is used for validation
			if ((mInst.mRoad.v0 - v0).sqrMagnitude > 0.1) return false;
			if ((mInst.mRoad.v1 - v1).sqrMagnitude > 0.1) return false;

			// Same one-degree error bounds for rotations
			if (Mathf.Abs(NGUIMath.WrapAngle(mInst.mRoad.rot0 - rot0)) > 1f) return false;
			if (Mathf.Abs(NGUIMath.WrapAngle(mInst.mRoad.rot1 - rot1)) > 1f) return false;
			return true;
		}
		return false;
	}

	void OnDestroy ()
	{
		if (mMesh != null) Destroy(mMesh);
	}

	void OnEnable ()
	{
		// Only one preview exists at a time; the newest enabled instance owns the static state.
		mInst = this;
		mRoad = GetComponent<RoadModifier>();
		// Every rebuild of the road geometry regenerates the preview mesh through this callback.
		mRoad.onRebuild = OnRebuild;
		mRoad.usedForVisualization = true;
	}

	void OnDisable () { if (mInst == this) mInst = null; }
	/// <summary>
	/// Re-validates twice a second, so colliders that move after placement still turn edges red.
	/// </summary>
	void Start () { InvokeRepeating("ReValidate", 0.5f, 0.5f); }

	bool ValidatePoint (TNet.Vector3D v, double heightThreshold, float widthThreshold)
	{
		// Ensure that the height of the road at this point is close to the terrain
		if (Drararix.MeshTerrain.isValid && MathD.Abs(v.y - Drararix.MeshTerrain.SampleHeight(v.x, v.z)) > heightThreshold) return false;

		// Width check includes non-trigger geometry since roads clip into non-trigger colliders
		if (widthThreshold != 0f)
		{
			// Physics runs in floating-origin-relative single precision, so the double position is
			// shifted before the query.
			Vector3 pt = (Vector3)(v - FloatingOrigin.positionOffset);

			// The mask is cached after the first call; zero means not yet resolved.
			if (mLayerMask == 0) mLayerMask = LayerMask.GetMask("Default", "Vehicle", "Structural", "Platform");

			if (Physics.CheckSphere(pt, widthThreshold, mLayerMask, QueryTriggerInteraction.Ignore))
			{
				return false;
			}
		}
		return true;
	}

	Vector3 GetRight (TNet.Vector3D[] points, int index)
	{
		// End points use the endpoint rotations, so the road meets its anchors at the requested
		// angle.
		if (index <= 0) return Quaternion.Euler(0f, mRoad.rot0, 0f) * Vector3.right;

		int count = points.Length - 1;
		if (index >= count) return Quaternion.Euler(0f, mRoad.rot1, 0f) * Vector3.right;

		// Calculate the right vector
		int i0 = index;
		int i1 = i0 + 1;
		int i2 = i0 - 1;

		if (i1 > count) i1 = count;
		if (i2 < 0) i2 = 0;
		
		// Interior points use the central difference of their neighbours, which gives a smoothed
		// right vector.
		TNet.Vector3D dir = points[i1] - points[i2];
		return Vector3.Cross(Vector3.up, (Vector3)dir).normalized;
	}

	/// <summary>
	/// Update the validity of the road.
	/// </summary>

	void UpdateValidity (TNet.Vector3D[] points, int count)
	{
		// The array is reused across calls and reallocated only when the point count changes.
		if (mValidity == null || mValidity.Length != count) mValidity = new byte[count];
		isValid = true;
		float widthThreshold = mRoad.width + mRoad.border;

		for (int i = 0; i < count; ++i)
		{
			// Points at or below a height of 0.25 are always invalid.
			bool valid = (points[i].y > 0.25) && ValidatePoint(points[i], centerThreshold, widthThreshold);
			mValidity[i] = valid ? (byte)0 : (byte)1;
			if (!valid) isValid = false;
		}

		// Roads of 2 points or fewer skip the outpost checks. Only the first, last and middle
		// points are sampled, so an outpost touching only other points is missed.
		if (isValid && count > 2)
		{
			// Check the first, last, and middle points (unless it's a single subdivision): no road in the outpost of
			// another player's faction, unless allied
			FactionOutpost op = FactionOutpost.Find(points[0]);

			if (op != null && op.faction != null && op.faction.isPlayerFaction && op.reactionToPlayer != GameFaction.Reaction.Allied)
			{
				isValid = false;
				mValidity[0] = 1;
			}
			op = FactionOutpost.Find(points[count - 1]);

			if (op != null && op.faction != null && op.faction.isPlayerFaction && op.reactionToPlayer != GameFaction.Reaction.Allied)
			{
				isValid = false;
				mValidity[count - 1] = 1;
			}
			op = FactionOutpost.Find(points[count / 2]);

			if (op != null && op.faction != null && op.faction.isPlayerFaction && op.reactionToPlayer != GameFaction.Reaction.Allied)
			{
				isValid = false;
				mValidity[count / 2] = 1;
			}
		}

		// The length is summed for every segment, including rejected ones, and published through
		// the static length property.
		double totalLen = 0d;

		for (int i = 0, e = count - 1; i < e; ++i)
		{
			TNet.Vector3D pt0 = points[i];
			TNet.Vector3D pt1 = points[i + 1];

			// If the end points are the same, we have no choice but to flag both points
			totalLen += (pt0 - pt1).magnitude;

			// A zero-length segment has no direction for the angle and side tests, so both points
			// are marked fully invalid.
			if (pt0 == pt1)
			{
				mValidity[i] = 7;
				mValidity[i + 1] = 7;
				isValid = false;
			}

			// Calculate the right vector
			Vector3 right0 = GetRight(points, i) * mRoad.width;
			Vector3 right1 = GetRight(points, i + 1) * mRoad.width;

			TNet.Vector3D c00 = pt0 - right0;
			TNet.Vector3D c01 = pt1 - right1;

			TNet.Vector3D c11 = pt0 + right0;
			TNet.Vector3D c10 = pt1 + right1;

			TNet.Vector3D fwd = pt1 - pt0;
			// Acos of the normalized y gives the angle from vertical; subtracting 90 gives the
			// pitch. A flat segment gives 0, and a 45 degree climb gives about -45.
			double ang = System.Math.Acos(fwd.normalized.y) * Mathf.Rad2Deg - 90d;

			// Flag the points if they are so steep that the car would just flip over
			if (ang < -mRoad.maxAngle || ang > mRoad.maxAngle)
			{
				mValidity[i] |= 1;
				mValidity[i + 1] |= 1;
				isValid = false;
			}

			TNet.Vector3D left = c01 - c00;
			TNet.Vector3D right = c10 - c11;

			// Flag points if the center line is not the middle
			fwd.y = 0d;
			left.y = 0d;
			right.y = 0d;

			// If an edge runs backwards against the centre line, the road folds over on that side,
			// as on a tight turn.
			if (Vector3.Dot((Vector3)fwd, (Vector3)left) < 0f)
			{
				mValidity[i] |= 2;
				mValidity[i + 1] |= 2;
				isValid = false;
			}

			if (Vector3.Dot((Vector3)fwd, (Vector3)right) < 0f)
			{
				mValidity[i] |= 4;
				mValidity[i + 1] |= 4;
				isValid = false;
			}

			double fwdLen = fwd.magnitude;
			double leftLen = left.magnitude;
			double rightLen = right.magnitude;

			// Each edge must be at least half the centre segment's horizontal length. A 10 unit
			// segment needs edges of at least 5.
			double min = fwdLen * 0.5;

			if (leftLen < min)
			{
				mValidity[i] |= 2;
				mValidity[i + 1] |= 2;
				isValid = false;
			}

			if (rightLen < min)
			{
				mValidity[i] |= 4;
				mValidity[i + 1] |= 4;
				isValid = false;
			}

			// Side point checks
			if (mValidity[i + 1] == 0)
			{
				// Temporarily disable the expensive validation for now
				if (!ValidatePoint(c01, sideThreshold, 0f))
				{
					mValidity[i + 1] |= 2;
					isValid = false;
				}

				if (!ValidatePoint(c10, sideThreshold, 0f))
				{
					mValidity[i + 1] |= 4;
					isValid = false;
				}
			}
		}

		length = totalLen;

		if (totalLen > maxLength)
		{
			isValid = false;

			// An over-length road is flagged on every point with bit 1, so the whole preview turns
			// red.
			for (int i = 0; i < count; ++i) mValidity[i] |= 1;
		}
	}

	void ReValidate ()
	{
		TNet.Vector3D[] pts = mRoad.points;
		int count = pts.Length;

		UpdateValidity(pts, count);
		UpdateColors(pts, count);
		// false keeps the CPU copy so colours can be rewritten on the next pass.
		mMesh.UploadMeshData(false);
	}

	void UpdateColors (TNet.Vector3D[] points, int count)
	{
		Color32 green = Color.green;
		Color32 red = Color.red;

		for (int i = 0; i < count; ++i)
		{
			// An edge vertex turns red when this point or either neighbour has a fault on that
			// side. This widens red areas by one point so a fault is visible across the whole
			// adjoining segment.
			if ((mValidity[i] & 3) == 0)
			{
				mCols[i * 2] = green;
				int j = i - 1;
				if (j > -1 && (mValidity[j] & 3) != 0) mCols[i * 2] = red;
				else
				{
					j = i + 1;
					if (j < count && (mValidity[j] & 3) != 0) mCols[i * 2] = red;
				}
			}
			else mCols[i * 2] = red;

			if ((mValidity[i] & 5) == 0)
			{
				mCols[i * 2 + 1] = green;
				int j = i - 1;
				if (j > -1 && (mValidity[j] & 5) != 0) mCols[i * 2 + 1] = red;
				else
				{
					j = i + 1;
					if (j < count && (mValidity[j] & 5) != 0) mCols[i * 2 + 1] = red;
				}
			}
			else mCols[i * 2 + 1] = red;
		}

		mMesh.colors32 = mCols;
	}

	void OnRebuild ()
	{
		// Rebuild the preview mesh
		if (mFilter == null)
		{
			// The material is loaded once and shared by every preview instance.
			if (mMat == null) mMat = Resources.Load<Material>("Materials/Road Preview");

			var go = gameObject;
			mFilter = go.AddComponent<MeshFilter>();
			mRen = go.AddComponent<MeshRenderer>();
			mRen.sharedMaterial = mMat;
		}
		bool rebuildTris = false;

		TNet.Vector3D[] pts = mRoad.points;
		int count = pts.Length;
		int vertexCount = count * 2;
		// Each segment is a quad of two triangles, so 6 indices. For example, 5 points give 10
		// vertices and 24 indices.
		int triCount = (count - 1) * 6;

		if (mVerts == null || mVerts.Length != vertexCount)
		{
			mVerts = new Vector3[vertexCount];
			mUVs = new Vector2[vertexCount];
			mCols = new Color32[vertexCount];
			mIndices = new int[triCount];
			rebuildTris = true;
			// Clearing first stops the mesh rejecting new vertices whose count no longer matches
			// the old triangles.
			if (mMesh != null) mMesh.Clear();
		}

		if (mMesh == null)
		{
			mMesh = new Mesh();
			mMesh.name = "Road Preview";
			mFilter.sharedMesh = mMesh;
			rebuildTris = true;
		}

		// Floating origin offset
		TNet.Vector3D offset = FloatingOrigin.positionOffset + transform.position;

		// Vertices
		for (int i = 0; i < count; ++i)
		{
			Vector3 right = GetRight(pts, i) * mRoad.width;
			mVerts[i * 2] = (Vector3)(pts[i] - offset - right);
			mVerts[i * 2 + 1] = (Vector3)(pts[i] - offset + right);
		}
		mMesh.vertices = mVerts;

		// Validity runs after the vertex pass because UpdateColors writes into the freshly sized
		// colour array.
		UpdateValidity(pts, count);
		UpdateColors(pts, count);

		// Triangles
		if (rebuildTris)
		{
			for (int i = 0; i < count; ++i)
			{
				mUVs[i * 2] = new Vector2(0f, 0.5f);
				mUVs[i * 2 + 1] = new Vector2(1f, 0.5f);
			}

			int b = 0;

			// Index base b advances 2 vertices per segment; the winding 1,0,2 / 2,3,1 makes the
			// quads face upward.
			for (int i = 0; i < triCount; )
			{
				mIndices[i++] = b + 1;
				mIndices[i++] = b;
				mIndices[i++] = b + 2;

				mIndices[i++] = b + 2;
				mIndices[i++] = b + 3;
				mIndices[i++] = b + 1;
				b += 2;
			}
			mMesh.uv = mUVs;
			mMesh.triangles = mIndices;
		}
		
		mMesh.RecalculateNormals();

		// Bounds
		Vector3 min = (Vector3)(mRoad.min - FloatingOrigin.positionOffset);
		Vector3 max = (Vector3)(mRoad.max - FloatingOrigin.positionOffset);

		// The bounds are set explicitly from the road's extents after RecalculateNormals,
		// converted into this object's local space.
		mMesh.bounds = new Bounds((min + max) * 0.5f - transform.position, max - min);
		mMesh.UploadMeshData(false);
	}

	/// <summary>
	/// Start road previewing. Both 'v0' and 'v1' are in absolute (precise) coordinates.
	/// </summary>

	static public void Show (TNet.Vector3D v0, TNet.Vector3D v1, float rot0, float rot1, float width, float border, float slices = 1f)
	{
		if (mInst == null)
		{
			GameObject go = new GameObject("Road Preview");
			go.AddComponent<RoadModifier>();
			mInst = go.AddComponent<RoadModifierPreview>();

			// The object sits at the road centre so that local vertex offsets stay small for float
			// precision.
			go.transform.position = RoadModifier.GetCenter(v0, v1);
			Drararix.MeshTerrain.SetParent(go);
		}

		TNet.Vector3D fwd = (v1 - v0).normalized;
		Vector3 rr0 = Quaternion.Euler(0f, rot0, 0f) * Vector3.forward;
		Vector3 rr1 = Quaternion.Euler(0f, rot1, 0f) * Vector3.forward;

		// If the previewed rotation points the other way, flip it
		if (Vector3.Dot((Vector3)fwd, rr0) < 0f) rot0 = NGUIMath.WrapAngle(rot0 + 180f);
		if (Vector3.Dot((Vector3)fwd, rr1) < 0f) rot1 = NGUIMath.WrapAngle(rot1 + 180f);

		mInst.mRoad.v0 = v0;
		mInst.mRoad.v1 = v1;
		mInst.mRoad.rot0 = rot0;
		mInst.mRoad.rot1 = rot1;
		mInst.mRoad.width = width;
		mInst.mRoad.border = border;
		mInst.mRoad.slicesPerUnit = slices;
		mInst.mRoad.Rebuild();
	}

	/// <summary>
	/// Hide the preview.
	/// </summary>

	static public void Hide ()
	{
		if (mInst) Destroy(mInst.gameObject);
	}

	/// <summary>
	/// Place the road using the currently provided parameters.
	/// </summary>

	static public void Place ()
	{
		if (mInst)
		{
			// Validity is recomputed right now, so placement never uses the result from the last
			// timer tick.
			mInst.ReValidate();

			if (isValid)
			{
				mInst.ConfirmImpl();
				Destroy(mInst.gameObject);
			}
			else GameAudio.PlayError();
		}
	}

	[ContextMenu("Confirm placement")]
	void ConfirmImpl ()
	{
		RoadModifier.Create(mRoad.v0, mRoad.v1, mRoad.rot0, mRoad.rot1, mRoad.width, mRoad.border, mRoad.slicesPerUnit);
	}

	[System.NonSerialized] static Material mMat = null;
	[System.NonSerialized] static int mLayerMask;
}

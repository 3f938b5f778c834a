using UnityEngine;
using Drararix;
using TNet;
using Interpolation = TNet.Interpolation;

/// <summary>
/// Modifier that flattens the terrain along a road.
/// </summary>

public class RoadModifier : MonoBehaviour, Drararix.MeshTerrain.Modifier, Drararix.Grass.CustomInvalidator
{
	public static List<RoadModifier> list = new List<RoadModifier>();

	[System.NonSerialized] public bool usedForVisualization = false;

	[Header("Positioning")]
	public Vector3D v0;
	public Vector3D v1;
	[Range(-180f, 180f)] public float rot0;
	[Range(-180f, 180f)] public float rot1;
	[Range(1f, 3f), Tooltip("Road's width (radius)")] public float width = 2f;
	[Range(0f, 2f), Tooltip("Falloff distance that takes place past the width")] public float border = 0.5f;
	[Range(0.5f, 2f), Tooltip ("How many slices there will be per 1 unit")] public float slicesPerUnit = 1f;
	[Tooltip("Maximum incline the road can assume and still be considered valid")] public float maxAngle = 30f;

	[System.NonSerialized] Vector3D mTan0;
	[System.NonSerialized] Vector3D mTan1;
	[System.NonSerialized] Vector3D[] mPoints;
	[System.NonSerialized] Vector3D mMin;
	[System.NonSerialized] Vector3D mMax;
	[System.NonSerialized] double mWidthSqr;
	[System.NonSerialized] double mRange;
	[System.NonSerialized] double mRangeSqr;
	[System.NonSerialized] bool mStarted = false;
	[System.NonSerialized] bool mAdded = false;
	[System.NonSerialized] int mInstanceID;
	[System.NonSerialized] bool mRebuilding = false;

	/// <summary>
	/// Callback triggered after the road's points get rebuilt.
	/// </summary>

	[System.NonSerialized] public System.Action onRebuild;

	/// <summary>
	/// Current points that define the shape of the road.
	/// </summary>

	public Vector3D[] points { get { return mPoints; } }

	/// <summary>
	/// Road's bounding edge points.
	/// </summary>

	public Vector3D min { get { return mMin; } }

	/// <summary>
	/// Road's bounding edge points.
	/// </summary>

	public Vector3D max { get { return mMax; } }

	/// <summary>
	/// Register this modifier to the mod system.
	/// </summary>

	void OnEnable ()
	{
		if (mStarted)
		{
			Rebuild();

			mInstanceID = GetInstanceID();

			if (!usedForVisualization)
			{
				MeshTerrain.AddModifier(this);

				var center = (mMax + mMin) * 0.5;
				var sx = (float)(mMax.x - mMin.x);
				var sz = (float)(mMax.z - mMin.z);
				Grass.Invalidate(center.x, center.z, sx, sz, this, mInstanceID);
				var invalidator = new PlaceTrees.Invalidator();
				invalidator.x    = mMin.x;
				invalidator.z    = mMin.z;
				invalidator.maxX = mMax.x;
				invalidator.maxZ = mMax.z;
				invalidator.custom = this;
				invalidator.type = GrassInvalidator.Type.Rectangle;
				PlaceTrees.AddInvalidator(mInstanceID, ref invalidator); // Removes any tree in range, does not spawn new trees until the player gets near

				list.Add(this);
				mAdded = true;
			}
		}
	}

	/// <summary>
	/// Remove this modifier from the mod system.
	/// </summary>

	void OnDisable ()
	{
		if (mAdded)
		{
			list.Remove(this);
			MeshTerrain.RemoveModifier(this);

			Grass.RemoveInvalidators(mInstanceID, true);
			PlaceTrees.RemoveInvalidator(mInstanceID);
			mAdded = false;
		}
	}

	/// <summary>
	/// Register and add the modifier to the mod system.
	/// </summary>

	void Start ()
	{
		if (mStarted) return;
		mStarted = true;
		OnEnable();
	}

	/// <summary>
	/// Rebuild the point array.
	/// </summary>

	public void Rebuild ()
	{
		if (mRebuilding || !mStarted) return;

		lock (this)
		{
			if (mRebuilding) return;
			mRebuilding = true;

			mTan0 = (Vector3D)(Quaternion.Euler(0f, rot0 - 90f, 0f) * Vector3.right);
			mTan1 = (Vector3D)(Quaternion.Euler(0f, rot1 - 90f, 0f) * Vector3.right);
			mRange = width + border;
			mRangeSqr = mRange * mRange;
			mWidthSqr = width * width;

			if (width < 1f) width = 1f;
			var dist = Vector2D.Magnitude(new Vector2D(v0.x - v1.x, v0.z - v1.z));
			var segmentCount = MathD.RoundToInt(dist * slicesPerUnit);
			if (segmentCount < 2) segmentCount = 2;
			if (mPoints == null || mPoints.Length != segmentCount) mPoints = new Vector3D[segmentCount];

			var d = dist * 1.178;
			var lenFixer = (float)(segmentCount - 1);
			for (int i = 0; i < segmentCount; ++i)
			{
				float val = (float)(i / lenFixer);
				var hp = Interpolation.Hermite(v0, v1, mTan0, mTan1, val, d);
				mPoints[i] = hp;
			}

			mMin = mPoints[0];
			mMax = mMin;

			for (int i = 1, b = mPoints.Length; i < b; ++i)
			{
				var v = mPoints[i];
				if (v.x < mMin.x) mMin.x = v.x;
				if (v.y < mMin.y) mMin.y = v.y;
				if (v.z < mMin.z) mMin.z = v.z;

				if (v.x > mMax.x) mMax.x = v.x;
				if (v.y > mMax.y) mMax.y = v.y;
				if (v.z > mMax.z) mMax.z = v.z;
			}

			mMin.x -= mRange;
			mMin.z -= mRange;
			mMax.x += mRange;
			mMax.z += mRange;

			mRebuilding = false;
		}

		if (onRebuild != null) onRebuild();
	}

	/// <summary>
	/// Quickly check if the coordinates are within bounds.
	/// </summary>

	public bool IsWithinBounds (double x, double z)
	{
		if (mPoints == null || usedForVisualization || mRebuilding) return false;
		return x > mMin.x && x < mMax.x && z > mMin.z && z < mMax.z;
	}

	/// <summary>
	/// Check bounding edges to see if this modifier will even affect the provided points.
	/// </summary>

	public bool Affects (double minX, double minZ, double maxX, double maxZ)
	{
		if (mPoints == null || usedForVisualization || mRebuilding) return false;
		if (mMin.x > maxX) return false;
		if (mMin.z > maxZ) return false;
		if (mMax.x < minX) return false;
		if (mMax.z < minZ) return false;
		return true;
	}

	/// <summary>
	/// Sample the mesh's height at the specified position.
	/// </summary>

	public double Sample (double x, double y, double z, ref Color32 color, ref Vector4 extra, ref BiomeContributions biomes)
	{
		if (mPoints != null && !mRebuilding)
		{
			var pos = new Vector3D(x, y, z);
			var closest = GetClosestPoint2D(pos);
			pos.y = closest.y;

			var diff = closest - pos;
			var sqrVal = diff.sqrMagnitude;

			if (sqrVal > mRangeSqr) return y;
			var val = MathD.Sqrt(sqrVal);

			// If we're within the core area, return immediately
			if (val < width)
			{
				color.r = 255;
				return closest.y;
			}

			val -= width;

			if (border == 0f) return y;

			var f = val / border;

			var a = (byte)MathD.RoundToInt((1d - f) * 255d);
			if (a > color.r) color.r = a;
			return MathD.Lerp(closest.y, y, f);
		}
		return y;
	}

	/// <summary>
	/// This point is guaranteed to be in bounds. Is this coordinate within a road?
	/// </summary>

	public bool ShouldRemoveGrass (double x, double y, double z)
	{
		if (IsWithinBounds(x, z))
		{
			var pos = new Vector3D(x, y, z);
			var closest = GetClosestPoint2D(pos);
			pos.y = closest.y;

			var diff = closest - pos;
			var sqrVal = diff.sqrMagnitude;

			if (sqrVal > mRangeSqr) return false;
			var val = MathD.Sqrt(sqrVal);

			// If we're within the core area, return immediately
			if (val < width) return true;
			val -= width;
			return border != 0f;
		}
		return false;
	}

	/// <summary>
	/// Get the closest point on the line.
	/// </summary>
	
	static Vector3D GetClosestPoint (Vector3D v0, Vector3D v1, Vector3D point)
	{
		var v = point - v0;
		var d = v1 - v0;
		var dist = Vector3D.Dot(v, d) / d.sqrMagnitude;

		if (dist < 0d) return v0;
		if (dist > 1d) return v1;
		return v0 + d * dist;
	}

	/// <summary>
	/// Get the closest point on the line, ignoring vertical altitude.
	/// </summary>

	static Vector3D GetClosestPoint2D (Vector3D v0, Vector3D v1, Vector3D point)
	{
		v0.y = 0d;
		v1.y = 0d;
		var v = point - v0;
		v.y = 0d;
		var d = v1 - v0;
		var dist = Vector3D.Dot(v, d) / d.sqrMagnitude;

		if (dist < 0d) return v0;
		if (dist > 1d) return v1;
		return v0 + d * dist;
	}

	/// <summary>
	/// Retrieve the closest point on the road.
	/// </summary>

	public Vector3D GetClosestPoint (Vector3D pos)
	{
		if (mPoints == null) Rebuild();
		var count = mPoints.Length;

		// Find the two closest neightbors
		var first = -1;
		var second = -1;
		var closestDist = double.MaxValue;
		
		for (int i = 0; i < count; ++i)
		{
			var diff = (pos - mPoints[i]);
			var mag = diff.sqrMagnitude;
		
			if (mag < closestDist)
			{
				closestDist = mag;
				first = i;
			}
		}
		
		var before = first - 1;
		var after = first + 1;
		
		if (before < 0)	second = after;
		else if	(after >= count) second = before;
		else
		{
			var prev = (pos - mPoints[before]).sqrMagnitude;
			var next = (pos - mPoints[after]).sqrMagnitude;
			second = prev < next ? before : after;
		}

		return GetClosestPoint(mPoints[first], mPoints[second], pos);
	}

	/// <summary>
	/// Retrieve the closest point on the road while ignoring all heights.
	/// </summary>

	public Vector3D GetClosestPoint2D (Vector3D pos)
	{
		if (mPoints == null) Rebuild();
		pos.y = 0d;
		var count = mPoints.Length;

		// Find the two closest neightbors
		var first = -1;
		var second = -1;
		var closestDist = double.MaxValue;

		for (int i = 0; i < count; ++i)
		{
			var diff = pos - mPoints[i];
			var mag = diff.x * diff.x + diff.z * diff.z;

			if (mag < closestDist)
			{
				closestDist = mag;
				first = i;
			}
		}

		var before = first - 1;
		var after = first + 1;

		if (before < 0) second = after;
		else if (after >= count) second = before;
		else
		{
			var prev = (pos - mPoints[before]);
			var next = (pos - mPoints[after]);
			prev.y = 0d;
			next.y = 0d;
			second = prev.sqrMagnitude < next.sqrMagnitude ? before : after;
		}

		// Get the closest point for these two points
		var p = GetClosestPoint2D(mPoints[first], mPoints[second], pos);

		// Calculate where on the path the point is (0-1)
		var fwdVec = mPoints[second] - mPoints[first];
		fwdVec.y = 0d;
		var dist = fwdVec.magnitude;
		var center = mPoints[first];
		center.y = 0d;
		var dist1 = (p - center).magnitude;

		// Interpolate the height using the offset we got
		p.y = MathD.Lerp(mPoints[first].y, mPoints[second].y, dist1 / dist);
		return p;
	}

	/// <summary>
	/// Get the center of the road of the specified endpoints.
	/// </summary>

	static public Vector3 GetCenter (Vector3D v0, Vector3D v1)
	{
		var val = ((v0 + v1) * 0.5 - FloatingOrigin.positionOffset);
		val.x = MathD.Round(val.x);
		val.y = MathD.Round(val.y);
		val.z = MathD.Round(val.z);
		return (Vector3)val;
	}

	/// <summary>
	/// Check to see if the specified point is on the road.
	/// </summary>

	static public bool IsOnRoad (Vector3D v)
	{
		for (int i = 0; i < list.size; ++i)
		{
			var road = list.buffer[i];
			if (!road.IsWithinBounds(v.x, v.z)) continue;

			// Some floating point precision errors make it hard to pinpoint exact locations.
			var closest = road.GetClosestPoint2D(v);
			v.y = closest.y;
			var diff = closest - v;
			var len = diff.sqrMagnitude;

			if (len < road.mWidthSqr) return true;
		}
		return false;
	}

	/// <summary>
	/// Create a road object.
	/// </summary>

	static public void Create (Vector3D v0, Vector3D v1, float rot0, float rot1, float width, float border, float slices = 1f)
	{
		var center = (v0 + v1) * 0.5;
		var patchID = MeshTerrain.GetPatchID(center.x, center.z);
		TNManager.Instantiate(patchID, "OnRoad", string.Empty, true, v0, v1, rot0, rot1, width, border, slices);
	}

	/// <summary>
	/// Create a road object.
	/// </summary>

	[RCC] static GameObject OnRoad (GameObject prefab, Vector3D v0, Vector3D v1, float rot0, float rot1, float width, float border, float slices)
	{
		var go = UnityTools.Instantiate(prefab);
		go.name = "Road";
		var mod = go.AddComponent<RoadModifier>();
		mod.v0 = v0;
		mod.v1 = v1;
		mod.rot0 = rot0;
		mod.rot1 = rot1;
		mod.width = width;
		mod.border = border;
		mod.slicesPerUnit = slices;
		go.transform.position = GetCenter(v0, v1);
		MeshTerrain.SetParent(go);
		return go;
	}
}

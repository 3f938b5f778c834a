using TNet;
using UnityEngine;
using Drararix;

/// <summary>
/// Asphalt modifier should be attached to objects you want to make asphalt.
/// </summary>

[RequireComponent(typeof(PlaceableObject))]
public class AsphaltModifier : TNet.TNBehaviour, MeshTerrain.Modifier
{
	/// <summary>
	/// Renderer that will be visible while placing the object.
	/// </summary>

	[Tooltip("Renderer that will be visible while placing the object")]
	public Renderer tempRenderer;

	bool mStarted = false;
	bool mAdded = false;
	bool mIsTemp = false;

	PlaceableObject mPO;
	Vector3D mPos;
	float mRot;
	QuaternionD mInvRot;
	Vector3D mMin;
	Vector3D mMax;
	Vector3D mMin2;
	Vector3D mMax2;
	float mRadius;
	float mRadius2;
	int mInstanceID = -1;

	/// <summary>
	/// List of all registered modifiers.
	/// </summary>

	[System.NonSerialized] static public List<AsphaltModifier> list = new List<AsphaltModifier>();

	/// <summary>
	/// Remember whether we've already been started.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		mStarted = true;
		// OnEnable returns early until start has run, so calling it here performs the first
		// registration after networking has started.
		OnEnable();
	}

	/// <summary>
	/// Add this modifier to the list.
	/// </summary>

	void OnEnable ()
	{
		if (!mStarted)
		{
			return;
		}

		// Unique instance ID
		mInstanceID = GetInstanceID();

		// Position, rotation and radius
		mPO = GetComponent<PlaceableObject>();
		mPos = FloatingOrigin.positionOffset + transform.position;
		mRot = transform.eulerAngles.y;
		mInvRot = Quaternion.Euler(0f, -mRot, 0f);

		// The object being dragged for placement is only previewed and never changes the terrain.
		mIsTemp = false;
		if (UIGameItemObject.draggedPlaceable == mPO)
		{
			mIsTemp = true;
		}

		Rect b = mPO.bounds;
		float width = b.width;
		float height = b.height;
		mRadius = width * 0.5f;
		mRadius2 = mRadius * mRadius;

		// Pre-calculate bounds
		mMin = mPos;
		mMin.x -= width * 0.5f;
		mMin.z -= height * 0.5f;
		mMax = mPos;
		mMax.x += width * 0.5f;
		mMax.z += height * 0.5f;

		if (mPO.isCircle)
		{
			mMin2 = mMin;
			mMax2 = mMax;
		}
		else
		{
			// 0.707 is about half the square root of two, so a square rotated to any angle stays
			// inside these bounds; for width 10 they extend 7.07 from the centre.
			float itemRadius = width * 0.707f;
			mMin2 = FloatingOrigin.positionOffset + transform.position;
			mMax2 = mMin2;
			mMin2.x -= itemRadius;
			mMin2.z -= itemRadius;
			mMax2.x += itemRadius;
			mMax2.z += itemRadius;
		}

		if (mIsTemp)
		{
			// Temporary object -- show it, tinted by whether the placement collides
			tempRenderer.enabled = true;
			tempRenderer.AddOnRender(OnRender, true);
		}
		else
		{
			// Actual object -- don't draw the object and instead apply it to the terrain
			tempRenderer.enabled = false;

			MeshTerrain.AddModifier(this);

			if (mPO.isCircle)
			{
				Grass.Invalidate(transform.position, mRadius, mInstanceID);
			}
			else
			{
				Grass.Invalidate(transform.position, width, height, transform.rotation, mInstanceID);
			}

			list.Add(this);
			// mAdded makes OnDisable undo only what was actually registered, so previews never
			// touch the terrain or grass lists.
			mAdded = true;
		}
	}

	/// <summary>
	/// Tint the temporary renderer red while colliding and green otherwise.
	/// </summary>

	void OnRender (MaterialPropertyBlock block)
	{
		if (UIGameItemObject.draggedObject == null) return;
		bool colliding = UIGameItemObject.draggedObject.forceCollidingState || UIGameItemObject.draggedObject.isColliding;
		block.SetColor("_Color", colliding ? Color.red : Color.green);
	}

	void OnDisable ()
	{
		if (mAdded)
		{
			list.Remove(this);
			MeshTerrain.RemoveModifier(this);
			Grass.RemoveInvalidators(mInstanceID, false);
			mAdded = false;
		}
	}

	public bool Affects (double minX, double minZ, double maxX, double maxZ)
	{
		if (mIsTemp) return false;
		// A cheap axis-aligned overlap test against the widened bounds, done before exact
		// sampling.
		if (mMin2.x > maxX) return false;
		if (mMin2.z > maxZ) return false;
		if (mMax2.x < minX) return false;
		if (mMax2.z < minZ) return false;
		return true;
	}

	public double Sample (double x, double y, double z, ref Color32 color, ref Vector4 extra, ref BiomeContributions biomes)
	{
		if (mIsTemp) return y;
		if (!IsWithinBounds(x, z)) return y;

		Vector2D flat = new Vector2D(x - mPos.x, z - mPos.z);
		double sourceStrength;

		if (mPO.isCircle)
		{
			sourceStrength = mRadius - flat.magnitude;
		}
		else
		{
			// Un-rotating and mirroring turns the square into a single quadrant, so the edge
			// distance is the smaller of the two gaps to the radius.
			flat = mInvRot * flat;
			if (flat.x < 0.0) flat.x = -flat.x;
			if (flat.y < 0.0) flat.y = -flat.y;
			double cx = System.Math.Max(0.0, mRadius - flat.x);
			double cy = System.Math.Max(0.0, mRadius - flat.y);
			sourceStrength = System.Math.Min(cx, cy);
		}

		// We want some falloff from the actual height
		if (sourceStrength < 2.0)
		{
			sourceStrength *= 0.5f;
			byte alpha = (byte)MathD.Lerp(0f, 255f, sourceStrength);
		
			// Ignore anything that's already asphalt
			if (color.r < alpha)
			{
				color.r = alpha;
			}
			return MathD.Lerp(y, mPos.y, sourceStrength);
		}
		else
		{
			color.r = 255;
		}

		return mPos.y;
	}

	public bool IsWithinBounds (double x, double z)
	{
		if (mPO.isCircle)
		{
			return new Vector2D(x - mPos.x, z - mPos.z).sqrMagnitude < mRadius2;
		}

		// The point is un-rotated and moved back to world space to compare with the unrotated
		// bounds.
		Vector2D v = mInvRot * new Vector2D(x - mPos.x, z - mPos.z);
		v.x += mPos.x;
		v.y += mPos.z;

		if (v.x < mMin.x) return false;
		if (v.y < mMin.z) return false;
		if (v.x > mMax.x) return false;
		if (v.y > mMax.z) return false;
		return true;
	}

	static public bool Affects (Vector3D v)
	{
		for (int i = 0; i < list.size; ++i)
		{
			AsphaltModifier mod = list.buffer[i];

			if (mod.IsWithinBounds(v.x, v.z))
			{
				return true;
			}
		}
		// Points outside every pad still count as paved when they lie on a road.
		return RoadModifier.IsOnRoad(v);
	}
}

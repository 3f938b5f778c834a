/*
 * Terrain modifier that pulls heights inside a circle to its own height, blends back to the
 * incoming height across a border ring, and can invalidate grass and trees there. Create spawns a
 * networked copy through TNManager in the tile's or instance's channel, which OnFlatten builds on
 * each client. Inside an instance, CreateTemporary also builds a local copy at once and keeps it
 * in mTemporary. When the matching networked copy arrives, OnFlatten links the temporary through
 * mRemove and the new copy's Start destroys it. Registration with MeshTerrain happens only once
 * Start has run.
 */
using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// Flatten the terrain within a specific cylindrical region.
/// </summary>

public class FlattenTerrain : MonoBehaviour, Drararix.MeshTerrain.Modifier
{
	public float radius = 5f;
	public float border = 5f;
	public float removeTrees = 0f;
	public bool removeGrass = false;

	[System.NonSerialized] static List<FlattenTerrain> mTemporary = new List<FlattenTerrain>();

	[System.NonSerialized] Vector3D mPos;
	[System.NonSerialized] Vector2D mMin;
	[System.NonSerialized] Vector2D mMax;
	[System.NonSerialized] bool mStarted = false;
	bool mAdded = false;
	[System.NonSerialized] bool mIsLocalToInstance = false;
	[System.NonSerialized] FlattenTerrain mRemove;
	int mInstanceID = 0;

	/// <summary>
	/// Determine whether this modifier affects any heights within the specified boundaries.
	/// </summary>

	public bool Affects (double minX, double minZ, double maxX, double maxZ)
	{
		// Cheap rejection against the square cached by Cache; touching edges count as affected.
		if (maxX < mMin.x) return false;
		if (maxZ < mMin.y) return false;
		if (minX > mMax.x) return false;
		if (minZ > mMax.y) return false;
		return true;
	}

	/// <summary>
	/// Modify the height and color associated with this specified point.
	/// </summary>

	public double Sample (double x, double y, double z, ref Color32 color, ref Vector4 extra, ref BiomeContributions biomes)
	{
		// Same square test as Affects; points outside it keep their incoming height.
		if (x < mMin.x) return y;
		if (z < mMin.y) return y;
		if (x > mMax.x) return y;
		if (z > mMax.y) return y;

		double radius = this.radius;
		double border = this.border;
		if (border < 0) border = 0;

		double inner = radius + border;
		double dx = x - mPos.x;
		double dz = z - mPos.z;
		double mag = dx * dx + dz * dz;

		// Example with radius 5 and border 5: distance 3 returns mPos.y, distance 7.5 gives f =
		// (7.5 - 5) / 5 = 0.5, halfway between mPos.y and y, and distance 11 returns y. With
		// border 0, inner equals radius, so the blend branch and its division are never reached.
		if (mag > inner * inner) 
		{
			return y;
		}
		else if (mag > radius * radius)
		{
			var dist = MathD.Sqrt(mag);
			double f = (dist - radius) / border;
			return MathD.Lerp(mPos.y, y, f);
		}
		return mPos.y;
	}

	void OnEnable ()
	{
		// Before Start this does nothing, so the first registration comes from Start; later
		// re-enables re-register and re-cache the position with the floating origin offset.
		if (mStarted)
		{
			MeshTerrain.AddModifier(this);
			Cache(FloatingOrigin.positionOffset + transform.position);

			if (removeGrass) Grass.Invalidate(mPos, radius + border, 0);
			else Grass.Refresh(mPos, radius + border);
			mAdded = true;
		}
	}

	void OnDisable ()
	{
		if (mAdded)
		{
			MeshTerrain.RemoveModifier(this);
			Grass.Refresh(mPos, radius + border);
			mAdded = false;
		}
	}

	void Cache (Vector3D pos)
	{
		// The square spans radius + border on either side of the centre; mMin and mMax hold X in x
		// and Z in y.
		float r = radius + border;
		mPos = pos;
		mMin.x = pos.x - r;
		mMin.y = pos.z - r;
		mMax.x = pos.x + r;
		mMax.y = pos.z + r;
	}

	void Start ()
	{
		if (mStarted || PrefabManager.isPreview) return;
		mStarted = true;
		TNObject tno = GetComponent<TNObject>();
		// Setup runs when there is no TNObject or its uid is non-zero; otherwise Start only marks
		// the object as started.
		if (tno == null || tno.uid != 0)
		{
			OnEnable();

			// A networked copy that matched a temporary one replaces it here.
			if (mRemove != null)
			{
				Object.Destroy(mRemove.gameObject);
				mRemove = null;
			}

			if (removeTrees > 0)
			{
				// Instance ID is the invalidator key, and a non-zero value tells OnDestroy there
				// is one to remove.
				mInstanceID = GetInstanceID();
				PlaceTrees.Invalidator inv;
				inv = new PlaceTrees.Invalidator();
				inv.x = mPos.x;
				inv.z = mPos.z;
				// Stored squared, so removeTrees 4 gives 16.
				inv.radiusSqr = removeTrees * removeTrees;
				PlaceTrees.AddInvalidator(mInstanceID, ref inv);
			}

			if (mIsLocalToInstance && WorldGenerator.instanceID != 0)
			{
				WorldGenerator.onLeaveInstance += OnLeaveInstance;
			}
		}
	}

	void OnLeaveInstance () { Object.Destroy(gameObject); }

	void OnDestroy ()
	{
		if (mInstanceID != 0)
		{
			PlaceTrees.RemoveInvalidator(mInstanceID);
		}

		if (mIsLocalToInstance)
		{
			WorldGenerator.onLeaveInstance -= OnLeaveInstance;
			mTemporary.Remove(this);
		}
	}

	/// <summary>
	/// Create a new flatten terrain modifier object. It will be replicated over the network.
	/// </summary>

	static public void Create (Vector3D pos, float radius, float border, float trees = 0f)
	{
		// Outside an instance (ID 0) the channel is the terrain tile containing pos; inside, it is
		// the instance itself. If not in that channel, nothing is created.
		int id = (WorldGenerator.instanceID == 0) ? ProceduralTerrain.GetTileID(pos.x, pos.z) : WorldGenerator.instanceID;

		if (TNManager.IsInChannel(id))
		{
			TNManager.Instantiate(id, "OnFlatten", null, true, pos, radius, border, trees);
		}
	}

	static public FlattenTerrain CreateTemporary (Vector3D pos, float radius, float border, float trees = 0f)
	{
		if (WorldGenerator.instanceID != 0)
		{
			var obj = DynamicRoot.CreateEmpty("FlattenTerrain " + Mathf.RoundToInt(radius) + " " + Mathf.RoundToInt(border));
			var trans = obj.transform;
			trans.position = pos - FloatingOrigin.positionOffset;

			var h = obj.AddComponent<FlattenTerrain>();
			h.radius = radius;
			h.border = border;
			h.removeTrees = trees;
			h.Cache(pos);
			obj.AddComponent<AffectedByFloatingOrigin>();
			h.mIsLocalToInstance = true;
			mTemporary.Add(h);

			Create(pos, radius, border, trees);

			// Called directly so the temporary registers immediately; mStarted turns Unity's own
			// Start call into a no-op.
			h.Start();
			return h;
		}
		return null;
	}

	[RCC]
	static GameObject OnFlatten (GameObject prefab, Vector3D pos, float radius, float border, float trees)
	{
		var obj = DynamicRoot.CreateEmpty("FlattenTerrain " + Mathf.RoundToInt(radius) + " " + Mathf.RoundToInt(border));
		var trans = obj.transform;
		trans.position = pos - FloatingOrigin.positionOffset;

		var h = obj.AddComponent<FlattenTerrain>();
		h.radius = radius;
		h.border = border;
		h.removeTrees = trees;
		h.Cache(pos);
		obj.AddComponent<AffectedByFloatingOrigin>();

		// Searches newest first for a temporary with exactly equal radius, border and position,
		// and removes the first match from the list so it can't be claimed twice.
		for (int i = mTemporary.size; i > 0; )
		{
			var mod = mTemporary.buffer[--i];

			if (mod.radius == radius &&
				mod.border == border &&
				mod.mPos == pos)
			{
				h.mRemove = mod;
				mTemporary.RemoveAt(i);
				break;
			}
		}

		return obj;
	}
}

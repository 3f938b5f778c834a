using UnityEngine;
using TNet;

/// <summary>
/// Terrain heightmap modifier that can be painted and synchronized over the network.
/// </summary>

public class TerrainHeightmapModifier : TNBehaviour, Drararix.MeshTerrain.Modifier
{
	/// <summary>
	/// Every enabled modifier, searched linearly by Find; OnEnable adds and OnDisable removes, so
	/// disabled modifiers are never found.
	/// </summary>
	[System.NonSerialized] static List<TerrainHeightmapModifier> mList = new List<TerrainHeightmapModifier>();

	/// <summary>
	/// Saved heightmap data.
	/// </summary>

	public struct Data
	{
		public int width;
		public int height;
		public float[] heightmap;
	}

	/// <summary>
	/// Existing paint operations.
	/// </summary>

	public enum PaintOperation
	{
		Flatten,
		Lower,
		Raise,
	}

	[System.NonSerialized] int mChannelID;
	[System.NonSerialized] Vector3D mPos;
	[System.NonSerialized] Vector2D mMin;
	[System.NonSerialized] Vector2D mMax;
	[System.NonSerialized] Data mData;
	[System.NonSerialized] bool mStarted = false;
	[System.NonSerialized] bool mIsLocalToInstance;
	[System.NonSerialized] bool mChanged = false;

	/// <summary>
	/// Find the heightmap modifier based on the world position.
	/// </summary>

	static public TerrainHeightmapModifier Find (Vector3 pos, bool findLocal = false)
	{
		return Find(Drararix.MeshTerrain.GetPatchID(pos.x, pos.z), findLocal);
	}

	/// <summary>
	/// Find the heightmap modifier based on world position.
	/// </summary>

	static public TerrainHeightmapModifier Find (Vector3D pos, bool findLocal = false)
	{
		return Find(Drararix.MeshTerrain.GetPatchID(pos.x, pos.z), findLocal);
	}

	/// <summary>
	/// Find the heightmap modifier based on the world position.
	/// </summary>

	static public TerrainHeightmapModifier Find (int id, bool findLocal = false)
	{
		for (int i = 0; i < mList.size; ++i)
		{
			if (mList.buffer[i].mChannelID == id)
			{
				// Unless findLocal is set, only modifiers with a live network object (non-zero
				// uid) count, so local-only placeholders are skipped.
				if (findLocal || (mList.buffer[i].tno != null && mList.buffer[i].tno.uid != 0))
					return mList.buffer[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Does this modifier actually affect this particular block of terrain?
	/// </summary>

	public bool Affects (double minX, double minZ, double maxX, double maxZ)
	{
		if (mData.heightmap == null) return false;
		if (maxX < mMin.x) return false;
		if (maxZ < mMin.y) return false;
		if (minX > mMax.x) return false;
		if (minZ > mMax.y) return false;
		return true;
	}

	/// <summary>
	/// Sample this modifier's height and color contributions.
	/// </summary>

	public double Sample (double x, double y, double z, ref Color32 color, ref Vector4 extra, ref BiomeContributions biomes)
	{
		if (mData.heightmap == null) return y;
		// Inside an instance, only modifiers made in it (in that instance's channel) contribute
		// height; mChannelID is the patch's.
		if (WorldGenerator.instanceID != 0 && !mIsLocalToInstance) return y;

		if (x < mMin.x) return y;
		if (z < mMin.y) return y;
		if (x > mMax.x) return y;
		if (z > mMax.y) return y;

		// Offset from the patch minimum as a fraction of the bounds; x and z are then scaled by the
		// heightmap resolution to get sample coordinates.
		Vector3D p = new Vector3D((x - mMin.x) / (mMax.x - mMin.x), y, (z - mMin.y) / (mMax.y - mMin.y));

		return Interpolation.SampleBilinear(mData.heightmap, mData.width, mData.height,
			(float)(p.x * mData.width), (float)(p.z * mData.height));
	}

	void OnEnable ()
	{
		if (PrefabManager.isPreview) return;
		mList.Add(this);
		Drararix.MeshTerrain.AddModifier(this);

		if (mStarted)
		{
			Drararix.Grass.Refresh(mPos, 128f, 128f, Quaternion.identity, Quaternion.identity);
		}
	}

	void OnDisable ()
	{
		// Remove returns false when OnEnable returned early in preview mode, so the terrain is
		// only unregistered if it was registered.
		if (mList.Remove(this))
		{
			Drararix.MeshTerrain.RemoveModifier(this);

			if (mStarted)
			{
				Drararix.Grass.Refresh(mPos, 128f, 128f, Quaternion.identity, Quaternion.identity);
			}
		}
	}

	void OnDestroy ()
	{
		if (mIsLocalToInstance) WorldGenerator.onLeaveInstance -= OnLeaveInstance;
	}

	public override void OnStart ()
	{
		base.OnStart();
		if (PrefabManager.isPreview) return;

		// A zero extent here means Set was never called, so the bounds are derived from the
		// current transform position.
		if (mMax.x - mMin.y == 0f)
		{
			Set(FloatingOrigin.positionOffset + transform.position);
		}

		TerrainHeightmapModifier active = Find(mChannelID, true);

		// Only one modifier per patch may stay. A networked copy takes over the heightmap of a
		// local-only one and syncs it; any other duplicate destroys itself.
		if (active != this)
		{
			if (Find(mChannelID) != this)
			{
				DestroySelf();
			}
			else if (active.tno == null || active.tno.uid == 0)
			{
				mData.width = active.mData.width;
				mData.height = active.mData.height;
				mData.heightmap = active.mData.heightmap;

				// Nulling the data first makes the destroyed local modifier stop contributing
				// height immediately.
				active.mData.heightmap = null;
				Destroy(active.gameObject);
				Sync();
			}
			else
			{
				DestroySelf();
			}
		}
		else
		{
			mStarted = true;
			Drararix.Grass.Refresh(mPos, 128f, 128f, Quaternion.identity, Quaternion.identity);

			// Modifiers created inside an instance are removed when the player leaves it.
			if (mIsLocalToInstance && WorldGenerator.instanceID != 0)
			{
				WorldGenerator.onLeaveInstance += OnLeaveInstance;
			}
		}
	}

	void OnLeaveInstance ()
	{
		Destroy(gameObject);
	}

	/// <summary>
	/// Get or create a modifier at the specified position.
	/// </summary>

	static public TerrainHeightmapModifier GetOrCreate (Vector3D pos)
	{
		TerrainHeightmapModifier mod = Find(pos, true);
		if (mod != null) return mod;

		Vector2D pmin = Drararix.MeshTerrain.GetPatchPosition(pos.x, pos.z);
		pos.x = pmin.x;
		pos.y = 0;
		pos.z = pmin.y;

		GameObject go = CreateHM(null, pos);
		mod = go.GetComponent<TerrainHeightmapModifier>();
		return mod;
	}

	/// <summary>
	/// Create, expanding if needed.
	/// </summary>

	static public void Create (Vector3D pos, float radius)
	{
		// The radius is capped at half a patch, so a stroke can reach at most one neighbour per
		// axis, plus the diagonal one.
		float half = 64f;
		if (radius > half) radius = half;

		TerrainHeightmapModifier mod = GetOrCreate(pos);
		mod.Create();

		int x = 0;
		int z = 0;

		if (pos.x - radius < mod.mPos.x - half)
		{
			x = -1;
			Vector3D v = pos;
			v.x -= radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Create();
		}
		else if (pos.x + radius > mod.mPos.x + half)
		{
			x = 1;
			Vector3D v = pos;
			v.x += radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Create();
		}

		if (pos.z - radius < mod.mPos.z - half)
		{
			z = -1;
			Vector3D v = pos;
			v.z -= radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Create();
		}
		else if (pos.z + radius > mod.mPos.z + half)
		{
			z = 1;
			Vector3D v = pos;
			v.z += radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Create();
		}

		// A brush crossing both an x and a z edge also reaches the diagonal patch.
		if (x != 0 && z != 0)
		{
			Vector3D v = pos;
			v.x += radius * x;
			v.z += radius * z;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Create();
		}
	}

	/// <summary>
	/// Fill the heightmap using the terrain collider.
	/// </summary>

	void Create ()
	{
		if (mData.heightmap != null) return;
		var tc = Drararix.MeshTerrain.instance.GetTerrainCollider(mPos.x, mPos.z);

		if (tc != null)
		{
			Vector3D[] verts = tc.data.vertices;
			int count = verts.Length;
			// Assumes a square vertex grid; for example 4225 vertices give a 65 by 65 heightmap.
			int res = (int)Mathf.Sqrt(count);
			mData.width = res;
			mData.height = res;
			mData.heightmap = new float[count];

			for (int i = 0; i < count; ++i)
			{
				mData.heightmap[i] = (float)verts[i].y;
			}
		}
	}

	/// <summary>
	/// Create a new heightmap modifier at the specified location, if one is needed.
	/// </summary>

	static void CreateNew (Vector3D pos)
	{
		Vector2D pmin = Drararix.MeshTerrain.GetPatchPosition(pos.x, pos.z);
		pos.x = pmin.x;
		pos.y = 0;
		pos.z = pmin.y;
		int tile = Drararix.MeshTerrain.GetPatchID(pos.x, pos.z);
		
		// Outside instances the modifier goes to the patch's own channel, but only if this client
		// is in that channel; otherwise nothing is created.
		if (WorldGenerator.instanceID == 0)
		{
			if (TNManager.IsInChannel(tile, false))
			{
				TNManager.Instantiate(tile, "CreateHM", null, true, pos);
			}
		}
		else TNManager.Instantiate(WorldGenerator.instanceID, "CreateHM", null, true, pos);
	}

	/// <summary>
	/// Create a modifier at the specified loction.
	/// </summary>

	[RCC]
	static GameObject CreateHM (GameObject prefab, Vector3D pos)
	{
		GameObject go = DynamicRoot.CreateEmpty("Heightmap " + MathD.RoundToInt(pos.x) + " " + MathD.RoundToInt(pos.z));
		TerrainHeightmapModifier mod = go.AddComponent<TerrainHeightmapModifier>();
		mod.Set(pos);
		go.AddComponent<AffectedByFloatingOrigin>();
		return go;
	}

	/// <summary>
	/// Set the constraints based on the specified position.
	/// </summary>

	public void Set (Vector3D pos)
	{
		mChannelID = Drararix.MeshTerrain.GetPatchID(pos.x, pos.z);
		mIsLocalToInstance = (WorldGenerator.instanceID != 0);
		Vector2D pmin = Drararix.MeshTerrain.GetPatchPosition(pos.x, pos.z);
		pos.x = pmin.x;
		pos.y = 0;
		pos.z = pmin.y;
		mPos = pos;
		transform.position = (Vector3)(pos - FloatingOrigin.positionOffset);
		// Slightly more than half a 128-unit patch, so adjacent modifiers overlap and patch seams
		// are covered.
		double rad = 64.1;
		Vector2D radius = new Vector2D(rad, rad);
		mMin = pmin - radius;
		mMax = pmin + radius;
	}

	/// <summary>
	/// Tell the network to sync the heightmap.
	/// </summary>

	[ContextMenu("Sync")]
	public void Sync ()
	{
		mChanged = false;
		if (mData.heightmap == null) return;

		// A modifier without a network object first asks the network to create one; OnStart on
		// that copy then adopts this data and syncs it.
		if (tno == null || tno.uid == 0)
		{
			CreateNew(mPos);
			return;
		}

		float min = float.MaxValue;
		float max = float.MinValue;
		int count = mData.heightmap.Length;
		byte[] data = new byte[count];

		for (int i = 0; i < count; ++i)
		{
			float val = mData.heightmap[i];
			if (val < min) min = val;
			if (val > max) max = val;
		}

		float diff = max - min;
		// A perfectly flat heightmap is never sent, because the range is zero and there is nothing
		// to scale by.
		if (diff == 0f) return;

		// Each height is quantized to 0..255 across the min..max range. For example, min 10 and
		// max 20 turn height 15 into byte 127.
		diff = 255f / diff;

		for (int i = 0; i < count; ++i)
		{
			float val = mData.heightmap[i];
			data[i] = (byte)((val - min) * diff);
		}

		tno.Send("OnSHM", Target.OthersSaved, min, max, data);
	}

	static public void SyncAll ()
	{
		for (int i = 0; i < mList.size; ++i)
		{
			var mod = mList.buffer[i];
			if (mod.mChanged) mod.Sync();
		}
	}

	/// <summary>
	/// Clear the heightmap and let others know.
	/// </summary>

	[ContextMenu("Clear")]
	public void Clear ()
	{
		if (mData.heightmap == null) return;
		mData.heightmap = null;

		if (tno != null)
		{
			// Empty data tells the receivers, in OnSHM, to drop their heightmap.
			tno.Send("OnSHM", Target.OthersSaved, 0f, (float)0f, null);
		}
	}

	/// <summary>
	/// Remote height function.
	/// </summary>

	[RFC]
	protected void OnSHM (float min, float max, byte[] data)
	{
		int size = (data != null) ? data.Length : 0;

		if (size == 0)
		{
			mData.heightmap = null;
		}
		else
		{
			// The buffer is only reallocated when the incoming size differs, and the square size
			// is derived the same way as in Create.
			if (mData.heightmap == null || mData.heightmap.Length != size)
			{
				int res = (int)Mathf.Sqrt(size);
				mData.width = res;
				mData.height = res;
				mData.heightmap = new float[size];
			}

			float diff = (max - min) / 255f;

			for (int i = 0; i < size; ++i)
			{
				mData.heightmap[i] = min + data[i] * diff;
			}
		}

		Drararix.MeshTerrain.UpdateModifier(this);
	}

	/// <summary>
	/// Paint at the specified position, also affecting neighbouring patches that fall within the radius.
	/// </summary>

	static public void PaintAll (Vector3D pos, float radius, float hardness = 0.5f,
		PaintOperation op = PaintOperation.Flatten)
	{
		float half = 64f;
		if (radius > half) radius = half;

		// Create the modifier at the specified position
		var mod = GetOrCreate(pos);
		mod.Paint(pos, radius, hardness, op);

		int x = 0;
		int z = 0;

		// If we're close to the next tile, paint it as well
		if (pos.x - radius < mod.mPos.x - half)
		{
			x = -1;
			Vector3D v = pos;
			v.x -= radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Paint(pos, radius, hardness, op);
		}
		else if (pos.x + radius > mod.mPos.x + half)
		{
			x = 1;
			Vector3D v = pos;
			v.x += radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Paint(pos, radius, hardness, op);
		}

		if (pos.z - radius < mod.mPos.z - half)
		{
			z = -1;
			Vector3D v = pos;
			v.z -= radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Paint(pos, radius, hardness, op);
		}
		else if (pos.z + radius > mod.mPos.z + half)
		{
			z = 1;
			Vector3D v = pos;
			v.z += radius;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Paint(pos, radius, hardness, op);
		}

		if (x != 0 && z != 0)
		{
			Vector3D v = pos;
			v.x += radius * x;
			v.z += radius * z;
			var mod2 = GetOrCreate(v);
			if (mod2 != mod) mod2.Paint(pos, radius, hardness, op);
		}
	}

	public void Paint (Vector3D pos, float radius, float hardness = 0.5f,
		PaintOperation op = PaintOperation.Flatten)
	{
		if (mData.heightmap == null)
		{
			Create();
		}

		// Only makes sure the heightmap exists; no height changes are applied here.
		if (mData.heightmap == null) return;
	}
}

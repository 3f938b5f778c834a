using UnityEngine;
using TNet;
using System.Collections.Generic;

/// <summary>
/// Terrain modifier that stamps the color value onto the terrain.
/// </summary>

public class TerrainStampModifier : MonoBehaviour, Drararix.MeshTerrain.Modifier
{
	/// <summary>
	/// Cached texture data used by the stamp.
	/// </summary>

	public struct Data
	{
		public Color32[] colors;
		public int width;
		public int height;
	}

	//==============================================================================================================================

	[System.NonSerialized] static Dictionary<string, Data> mDict = new Dictionary<string, Data>();

	/// <summary>
	/// Texture used for this stamp.
	/// </summary>

	public Texture2D texture;

	/// <summary>
	/// How many trees to remove when stamping (value represents the radius clearing).
	/// </summary>

	public float removeTrees = 0f;

	/// <summary>
	/// Whether to remove grass when over this prefab.
	/// </summary>

	public bool removeGrass = false;

	/// <summary>
	/// Size of the stamp.
	/// </summary>

	public Vector3 size = new Vector3(10, 10, 10);

	/// <summary>
	/// How much alpha is being used by the stamp.
	/// </summary>

	[Range(0f, 1f)]
	public float alpha = 1f;

	/// <summary>
	/// Replacement biome for this stamp, if any.
	/// </summary>

	[Tooltip("Replacement biome for this stamp, if any")]
	public string biomeName = null;

	/// <summary>
	/// If using biome height, the texture's heightmap will not be used and the replacement biome's height will be used instead.
	/// This is useful when you want the height and color from different stamps (ex: localized biome).
	/// </summary>

	[Tooltip("If using biome height, the texture's heightmap will not be used and the replacement biome's height will be used instead. (ex: localized biome)")]
	public bool useBiomeHeight = false;

	/// <summary>
	/// If set to 'true', texture sampling will be flipped horizontally.
	/// </summary>

	[Tooltip("If set to 'true', texture sampling will be flipped horizontally")]
	public bool flipSampling = false;

	[System.NonSerialized] public int channelID;

	[System.NonSerialized] Vector3D mPos;
	[System.NonSerialized] Quaternion mRot;
	[System.NonSerialized] Quaternion mInvRot;
	[System.NonSerialized] Vector2D mMin;
	[System.NonSerialized] Vector2D mMax;
	[System.NonSerialized] Data mData;
	[System.NonSerialized] bool mStarted = false;
	[System.NonSerialized] int mInstanceID = 0;
	[System.NonSerialized] TerrainBiome mBiome = null;
	[System.NonSerialized] bool mIsLocalToInstance;

	/// <summary>
	/// Does this modifier actually affect this particular block of terrain?
	/// </summary>

	public bool Affects (double minX, double minZ, double maxX, double maxZ)
	{
		if (mData.colors == null) return false;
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
		if (mData.colors == null) return y;
		if (WorldGenerator.instanceID != 0 && channelID != WorldGenerator.instanceID) return y;
		if (x < mMin.x) return y;
		if (z < mMin.y) return y;
		if (x > mMax.x) return y;
		if (z > mMax.y) return y;

		// The biome is resolved lazily by exact name, then by prefix. If it isn't found, biomeName
		// is cleared so the lookup is not repeated on every sample.
		if (mBiome == null && !string.IsNullOrEmpty(biomeName) && WorldGenerator.instance != null)
		{
			var list = WorldGenerator.instance.biomes;

			if (list != null)
			{
				for (int i = 0; i < list.size; ++i)
				{
					var biome = list.buffer[i];

					if (biome.cachedName == biomeName)
					{
						mBiome = biome;
						break;
					}
				}

				if (mBiome == null)
				{
					// Try to find a biome starting with a given name
					for (int i = 0; i < list.size; ++i)
					{
						var biome = list.buffer[i];

						if (biome.cachedName.StartsWith(biomeName))
						{
							mBiome = biome;
							break;
						}
					}

					if (mBiome == null)
					{
						Debug.LogWarning("Biome not found: " + biomeName, this);
						biomeName = null;
					}
				}
			}
			else
			{
				Debug.LogWarning("No biomes found", this);
				biomeName = null;
			}
		}

		// Convert the position into local space
		Vector3 local = mInvRot * (Vector3)(new Vector3D(x, y, z) - mPos);
		local.x = local.x / size.x + 0.5f;
		local.z = local.z / size.z + 0.5f;

		if (flipSampling)
		{
			local.x = 1f - local.x;
		}

		Color v = Interpolation.SampleBilinear(mData.colors, mData.width, mData.height, local.x * mData.width, local.z * mData.height);

		v.a *= alpha;

		if (mBiome != null)
		{
			biomes.Blend(mBiome, v.a);

			if (useBiomeHeight)
			{
				var cfg = WorldGenerator.configuration;
				float continent, erosion, height, temperature, hydro;
				cfg.Sample(x, z, out continent, out erosion, out height, out temperature, out hydro, cfg.size.y / 5000f);
				// Erosion is forced to full so the replacement biome's height ignores the local
				// erosion value.
				erosion = 1f;

				BiomeContributions bt = new BiomeContributions();
				bt.biome0.biome = mBiome;
				bt.biome0.contribution = 1f;

				float worldHeight = bt.GetWorldHeight(x, z, continent, height, erosion, 4f);
				return MathD.Lerp(y, worldHeight, v.a);
			}
		}

		// The red channel sets height above the stamp origin; for example, r 0.5 with size.y 10
		// targets mPos.y + 5, blended by alpha.
		return MathD.Lerp(y, mPos.y + size.y * v.r, v.a);
	}

	void OnEnable ()
	{
		Drararix.MeshTerrain.AddModifier(this);

		if (mStarted)
		{
			Cache(FloatingOrigin.positionOffset + transform.position, transform.eulerAngles.y);

			if (removeGrass)
			{
				Drararix.Grass.Invalidate(mPos, size.x, size.z, mRot, mInvRot, 0);
			}
			else
			{
				Drararix.Grass.Refresh(mPos, size.x, size.z, mRot, mInvRot);
			}
		}
	}

	void OnDisable ()
	{
		Drararix.MeshTerrain.RemoveModifier(this);
		Drararix.Grass.Refresh(mPos, size.x, size.z, mRot, mInvRot);
	}

	void OnDestroy ()
	{
		if (mInstanceID != 0) PlaceTrees.RemoveInvalidator(mInstanceID);
		if (mIsLocalToInstance) WorldGenerator.onLeaveInstance -= OnLeaveInstance;
	}

	/// <summary>
	/// Cache the specified position and rotation.
	/// </summary>

	void Cache (Vector3D pos, float rot)
	{
		mPos = pos;
		mRot = Quaternion.Euler(0, rot, 0);
		mInvRot = Quaternion.Euler(0, -rot, 0);

		// Calculate the bounds based on the specified quaternion's rotation
		Bounds b = new Bounds(Vector3.zero, size);
		Vector3 half = size * 0.5f;

		b.Encapsulate(mRot * new Vector3(-half.x, 0, -half.z));
		b.Encapsulate(mRot * new Vector3(half.x, 0, -half.z));
		b.Encapsulate(mRot * new Vector3(-half.x, 0, half.z));
		b.Encapsulate(mRot * new Vector3(half.x, 0, half.z));

		// Cache the corners XZ
		Vector3 min = b.min;
		Vector3 max = b.max;

		mMin.x = mPos.x + min.x;
		mMin.y = mPos.z + min.z;

		mMax.x = mPos.x + max.x;
		mMax.y = mPos.z + max.z;
	}

	void Start ()
	{
		if (PrefabManager.isPreview) return;
		mStarted = true;

		var t = transform;
		Cache(FloatingOrigin.positionOffset + t.position, t.eulerAngles.y);

		if (removeGrass)
		{
			Drararix.Grass.Invalidate(mPos, size.x, size.z, mRot, mInvRot, 0);
		}
		else
		{
			Drararix.Grass.Refresh(mPos, size.x, size.z, mRot, mInvRot);
		}

		if (mData.colors == null && texture != null)
		{
			mData = GetTextureData(texture);
		}

		if (removeTrees > 0f)
		{
			mInstanceID = GetInstanceID();

			var inv = new PlaceTrees.Invalidator();
			inv.x = mPos.x;
			inv.z = mPos.z;
			inv.radiusSqr = removeTrees * removeTrees;
			PlaceTrees.AddInvalidator(mInstanceID, ref inv);
		}

		if (mIsLocalToInstance && WorldGenerator.instanceID != 0)
		{
			WorldGenerator.onLeaveInstance += OnLeaveInstance;
		}

		// Ground made before the stamp had its texture is made again with it
		Drararix.MeshTerrain.UpdateModifier(this);
	}

	void OnLeaveInstance ()
	{
		Destroy(gameObject);
	}

	/// <summary>
	/// Create a new stamp using the specified information.
	/// </summary>

	static public void Create (string texName, Vector3D pos, Vector3 size, float rot, float trees = 0f, float alpha = 1f, bool flip = false)
	{
		if (WorldGenerator.instanceID == 0)
		{
			float radius = Mathf.Max(size.x, size.z);
			// Stamps wider than 100 units go to the int.MaxValue channel instead of a single
			// tile's channel.
			int tile = (radius > 100f) ? int.MaxValue : ProceduralTerrain.GetTileID(pos);

			if (TNManager.IsInChannel(tile, false))
			{
				TNManager.Instantiate(tile, "OnSt2", null, true, texName, pos, size, rot, trees, alpha, flip);
			}
		}
		else
		{
			TNManager.Instantiate(WorldGenerator.instanceID, "OnSt2", null, true, texName, pos, size, rot, trees, alpha, flip);
		}
	}

	/// <summary>
	/// Create a stamp only in the known local channel. This is useful for creating HotSprings and other things that only affect the player.
	/// </summary>

	static public void CreateLocal (string texName, Vector3D pos, Vector3 size, float rot, float trees = 0f, float alpha = 1f, bool flip = false)
	{
		if (WorldGenerator.instanceID != 0)
		{
			var stamp = OnSt2(null, texName, pos, size, rot, trees, alpha, flip).GetComponent<TerrainStampModifier>();
			// Created without the network and destroyed on instance exit, so only this player sees
			// it.
			stamp.mIsLocalToInstance = true;
		}
	}

	/// <summary>
	/// Create a stamp.
	/// </summary>

	[RCC] static GameObject OnStamp (GameObject prefab, string texName, Vector3D pos, Vector3 size, float rot, float trees)
	{
		return OnSt2(prefab, texName, pos, size, rot, trees, 1f, false);
	}

	/// <summary>
	/// Create a stamp.
	/// </summary>

	[RCC] static GameObject OnSt2 (GameObject prefab, string texName, Vector3D pos, Vector3 size, float rot, float trees, float alpha, bool flip)
	{
		var go = DynamicRoot.CreateEmpty(texName);
		var trans = go.transform;
		trans.position = (Vector3)(pos - FloatingOrigin.positionOffset);
		var stamp = go.AddComponent<TerrainStampModifier>();
		stamp.size = size;
		stamp.mData = GetTextureData(texName);
		stamp.alpha = alpha;
		stamp.flipSampling = flip;
		stamp.removeTrees = trees;
		stamp.channelID = TNManager.lastChannelID;
		// Rotation is set before AffectedByFloatingOrigin is added, and Cache uses the world
		// position passed in.
		stamp.transform.rotation = Quaternion.Euler(0f, rot, 0f);
		stamp.Cache(pos, rot);
		go.AddComponent<AffectedByFloatingOrigin>();
		return go;
	}

	/// <summary>
	/// Register and return the specified texture's data.
	/// </summary>

	static public Data GetTextureData (string name)
	{
		Data dat;

		if (!mDict.TryGetValue(name, out dat))
		{
			dat = new Data();

			var tex = ResourceLoader.LoadTexture("Stamps/" + name, false, TextureWrapMode.Clamp);
			if (tex == null) tex = ResourceLoader.LoadTexture(name, false, TextureWrapMode.Clamp);

			if (tex != null)
			{
				dat.colors = tex.GetPixels32();
				dat.width = tex.width;
				dat.height = tex.height;
			}
			
			// Missing textures are cached too, as empty data, so Affects and Sample skip them
			// without reloading.
			mDict[name] = dat;
		}
		return dat;
	}

	/// <summary>
	/// Register and return the specified texture's data.
	/// </summary>

	static public Data GetTextureData (Texture2D tex)
	{
		Data dat;
		// Cached by texture name, so different textures with the same name share the first one's
		// pixels.
		var name = tex.name;

		if (!mDict.TryGetValue(name, out dat))
		{
			dat = new Data();
			dat.colors = tex.GetPixels32();
			dat.width = tex.width;
			dat.height = tex.height;
			mDict[name] = dat;
		}
		return dat;
	}
}

using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// Procedurally generated terrain made up of tiles that get created around the player.
/// </summary>

public class ProceduralTerrain : MonoBehaviour
{
	/// <summary>
	/// Detail object properties -- used for creating additional foliage on the terrain.
	/// </summary>

	[System.Serializable]
	public class Detail
	{
		public GameObject prototype;
		public Texture2D prototypeTexture;
		public bool usePrototypeMesh;
		public float minWidth     = 0.25f;
		public float maxWidth     = 0.5f;
		public float minHeight    = 0.25f;
		public float maxHeight    = 0.5f;
		public float noiseSpread  = 0.1f;
		public float bendFactor   = 0.15f;
		public Color healthyColor = new Color32(214, 255, 150, 255);
		public Color dryColor     = Color.white;
		public DetailRenderMode renderMode = DetailRenderMode.Grass;
	}

	/// <summary>
	/// Each tile is its own terrain.
	/// </summary>

	public class Tile
	{
		const float mergeTileSize = 32f;

		// Merged meshes will be in this layer (resolved to "Structural" when first needed)
		static int mMergedLayer = -1;

		// Multiple regions by entity should get batched together for a performance boost and so that objects
		// can be hidden by SpecifiedLOD. Chunks are determined by rounded coordinates.

		class MergeBatch
		{
			public GameObject go;
			public Transform trans;
			public FactionEntity entity;
			public ColorScheme.Type type;
			public LODInstance lod;
			public MergeMeshes mergeMeshes;
			public float mergeTime;
			public int mergeID;
			public HashSet<GameObject> children;
		}

		// Regular batch prefab (parent object)
		[System.NonSerialized] static GameObject mBatchPrefab = null;

		// Optimized merge prefab (child object)
		[System.NonSerialized] static GameObject mBatchMerge = null;

		// Merge batches need to be updated
		public bool needsMerging = false;

		public int id;
		public int ix, iz;
		public GameObject go;
		public GameObject geometryGO;
		public GameObject terrainGO;
		public Transform trans;
		public AffectedByFloatingOrigin origin;
		public Transform detail;
		public PlaceTrees trees;
		public LocalizedBiome localizedBiome;
		public Terrain terrain;
		public TerrainData data;
		public bool isDestroyed = false;

		bool mIsActive = false;
		bool mIsReady = false;
		byte mStage = 0;
		float mTerrainWidth;
		float[,] mHeightmap;
		float[,] mShoreMap;
		Color[,] mVertexSplatMap;
		float[,,] mAlphaMap;
		BiomeContributions[,] mBiomes;
		Ceto.AddWaveOverlayBase mShoreMask;
		double mPosX, mPosZ;
		double mMinX, mMinZ;
		double mMaxX, mMaxZ;
		Vector2 mRange;

		Dictionary<int, TNet.List<MergeBatch>> mBatchDict = new Dictionary<int, TNet.List<MergeBatch>>();

		[NonSerialized] int mThreadCount = 0;
		[NonSerialized] int mFinishedCount = 0;
		[NonSerialized] static bool mIgnoreBiomeSamples = false;

		/// <summary>
		/// Any tile can mark its neighbors as changed.
		/// </summary>

		public bool neighborsChanged = true;

		/// <summary>
		/// Constructor.
		/// </summary>

		public Tile (int id, int x, int z)
		{
			Set(id, x, z);
		}

		/// <summary>
		/// Retrieve a unique index and chunk XZ coordinates for the specified world position.
		/// </summary>

		int GetIndex (Vector3 pos, out float lx, out float lz, out int ix, out int iz)
		{
			lx = (float)(mMinX - FloatingOrigin.positionOffset.x);
			lz = (float)(mMinZ - FloatingOrigin.positionOffset.z);
			// Merge chunks are 32 units, measured from the tile's min corner and rounded to the
			// nearest chunk. For example, 47 units in gives round(1.47) = 1, a batch placed at 32.
			ix = Mathf.RoundToInt((pos.x - lx) / mergeTileSize);
			iz = Mathf.RoundToInt((pos.z - lz) / mergeTileSize);
			return GameTools.PairToIndex(ix, iz);
		}

		int GetIndex (Vector3 pos)
		{
			float lx, lz;
			int ix, iz;
			return GetIndex(pos, out lx, out lz, out ix, out iz);
		}

		/// <summary>
		/// Retrives an existing batch for the specified position, creating one if needed and asked for.
		/// </summary>

		MergeBatch GetBatch (Vector3 pos, FactionEntity entity, ColorScheme.Type type, bool createIfMissing)
		{
			float lx, lz;
			int ix, iz;
			int index = GetIndex(pos, out lx, out lz, out ix, out iz);
			TNet.List<MergeBatch> batchList;
			mBatchDict.TryGetValue(index, out batchList);

			if (batchList == null)
			{
				if (!createIfMissing)
					return null;

				batchList = new TNet.List<MergeBatch>();
				mBatchDict[index] = batchList;
			}

			MergeBatch batch = null;

			for (int i = 0; i < batchList.size; ++i)
			{
				var b = batchList[i];

				if (b.type == type && b.entity == entity)
				{
					batch = b;
					break;
				}
			}

			if (batch == null)
			{
				if (!createIfMissing)
					return null;

				batch = new MergeBatch();
				batch.entity = entity;
				batch.type = type;
				batch.children = new HashSet<GameObject>();

				// Layer and prefabs are looked up once and cached in statics shared by all tiles.
				if (mMergedLayer == -1) mMergedLayer = LayerMask.NameToLayer("Structural");
				if (mBatchPrefab == null) mBatchPrefab = Resources.Load<GameObject>("Batch");
				if (mBatchMerge == null) mBatchMerge = Resources.Load<GameObject>("Batch Merge");
				batch.go = GameObject.Instantiate(mBatchPrefab, trans) as GameObject;
				batch.go.layer = trans.gameObject.layer;
				batch.mergeMeshes = batch.go.GetComponent<MergeMeshes>();
				batch.go.layer = mMergedLayer;
				batch.go.name = "Batch " + ix + " " + iz + " (" + type + ")";

				batch.trans = batch.go.transform;
				batch.trans.position = new Vector3(lx + ix * mergeTileSize, 0f, lz + iz * mergeTileSize);
				batch.lod = batch.go.GetComponent<LODInstance>();
				batchList.Add(batch);
			}

			return batch;
		}

		/// <summary>
		/// Add a new static object that can be merged with the rest of the tile.
		/// </summary>

		public void AddStaticObject (GameObject go, FactionEntity entity, ColorScheme.Type type, bool checkAFO = true)
		{
			Transform t = go.transform;
			Vector3 pos = t.position;

			var batch = GetBatch(pos, entity, type, true);
			t.parent = batch.trans;
			t.localScale = Vector3.one;
			Vector3 euler = t.localEulerAngles;
			// Local Euler angles are rounded to whole degrees.
			euler.x = Mathf.Round(euler.x);
			euler.y = Mathf.Round(euler.y);
			euler.z = Mathf.Round(euler.z);
			t.localRotation = Quaternion.Euler(euler);
			batch.children.Add(go);
			// Merging is deferred until one second after the last change, so a burst of additions
			// produces a single merge.
			batch.mergeTime = Time.time + 1f;
			// Bumping mergeID makes any merge callback that is already in flight see a stale id
			// and discard its result.
			++batch.mergeID;
			needsMerging = true;

			if (checkAFO)
			{
				AffectedByFloatingOrigin afo = go.GetComponent<AffectedByFloatingOrigin>();
				if (afo != null) afo.enabled = false;
			}
		}

		/// <summary>
		/// Remove a static object from the merge batch.
		/// </summary>

		[System.Obsolete]
		public void RemoveStaticObject (GameObject go, bool unparent = false)
		{
			TNet.List<MergeBatch> batches;

			// If there is no batch for this object, don't do anything
			if (!mBatchDict.TryGetValue(GetIndex(go.transform.position), out batches))
				return;

			for (int i = 0; i < batches.size; ++i)
			{
				MergeBatch batch = batches.buffer[i];

				if (batch != null && batch.children.Remove(go))
				{
					if (go)
					{
						if (unparent)
						{
							go.transform.parent = DynamicRoot.trans;
							AffectedByFloatingOrigin afo = go.GetComponent<AffectedByFloatingOrigin>();
							if (afo != null) afo.enabled = true;
						}
						else
						{
							ProceduralTerrain.AddChild(go, false);
						}
					}
					batch.mergeTime = Time.time + 1f;
					++batch.mergeID;
					needsMerging = true;
					break;
				}
			}
		}

		/// <summary>
		/// Update an existing static object that may or may not have moved.
		/// </summary>

		[System.Obsolete]
		public void UpdateStaticObject (GameObject go, FactionEntity entity, ColorScheme.Type type)
		{
			TNet.List<MergeBatch> batches;

			// If there is no batch for this object, don't do anything
			if (!mBatchDict.TryGetValue(GetIndex(go.transform.position), out batches))
				return;

			for (int i = 0; i < batches.size; ++i)
			{
				var batch = batches.buffer[i];

				if (batch.children.Contains(go))
				{
					batch.mergeTime = Time.time + 1f;
					++batch.mergeID;
					needsMerging = true;

					// If the entity is different, the object would need to be moved into a different merge
					if (batch.entity != entity)
					{
						batch.children.Remove(go);
						AddStaticObject(go, entity, type, false);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Merging updates on this tile.
		/// </summary>

		public void MergingUpdate()
		{
			needsMerging = false;
			float time = Time.time;

			foreach (var kvp in mBatchDict)
			{
				var list = kvp.Value;

				for (int i = 0; i < list.size; ++i)
				{
					var batch = list.buffer[i];

					// A mergeTime of 0 means the batch is merged and idle. Otherwise it holds the
					// time at which the pending merge may start.
					if (batch.mergeTime != 0f)
					{
						if (batch.mergeTime < time)
						{
							// An empty batch is destroyed. If a merge is still running, it is
							// cancelled and the batch is retried on the next update.
							if (batch.children.Count == 0)
							{
								if (!batch.mergeMeshes.enabled)
								{
									UnityEngine.Object.Destroy(batch.go);
									list.RemoveAt(i--);
								}
								else if (batch.mergeMeshes.readyToMerge)
								{
									batch.mergeMeshes.Release();
									UnityEngine.Object.Destroy(batch.go);
									list.RemoveAt(i--);
								}
								else
								{
									batch.mergeMeshes.CancelMerging();
									batch.mergeTime = time;
									needsMerging = true;
								}
								continue;
							}

							batch.mergeMeshes.enabled = true;

							if (batch.mergeMeshes.readyToMerge)
							{
								int id = batch.mergeID;
								batch.mergeTime = 0f;
								batch.mergeMeshes.Clear();
								batch.mergeMeshes.prefab = mBatchMerge;

								// The callback captures the id at merge start. If the batch
								// changed since then, the result is cleared instead of applied.
								batch.mergeMeshes.onFinishedMerging = delegate(MergeMeshes.MergeGroup g)
								{
									// Only do this if this is the correct merge
									if (batch.mergeID == id && g.ren)
									{
										if (g.lodObject == null)
										{
											FactionObjectRenderer fmr = g.go.GetComponent<FactionObjectRenderer>();
											fmr.factionObject = batch.entity;
											fmr.type = batch.type;
											fmr.dither = true;
											g.lodObject = fmr;
											fmr.Refresh(true);
										}
										else
										{
											FactionObjectRenderer fmr = g.lodObject as FactionObjectRenderer;

											if (fmr != null)
											{
												fmr.renderer = g.ren;
												fmr.instance = batch.lod;
												fmr.type = batch.type;
											}
										}
									}
									else
									{
										batch.mergeMeshes.Clear();
									}
								};

								batch.mergeMeshes.Merge(true);
							}
							else
							{
								// The merger is busy, so its work is cancelled and the batch is
								// rescheduled for now, which retries on the next MergingUpdate.
								batch.mergeMeshes.CancelMerging();
								batch.mergeTime = time;
								needsMerging = true;
							}
						}
						else
						{
							// Not due yet: the tile stays flagged, and any earlier merged result
							// is dropped or cancelled while the batch keeps changing.
							needsMerging = true;

							if (batch.mergeMeshes != null)
							{
								if (batch.mergeMeshes.readyToMerge)
								{
									batch.mergeMeshes.Clear();
								}
								else
								{
									batch.mergeMeshes.CancelMerging();
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Public getters.
		/// </summary>

		public double posX { get { return mPosX; } }
		public double posZ { get { return mPosZ; } }

		public double minX { get { return mMinX; } }
		public double minZ { get { return mMinZ; } }

		public double maxX { get { return mMaxX; } }
		public double maxZ { get { return mMaxZ; } }

		public float finalMinHeight { get { return Mathf.Lerp(minHeight, maxHeight, mRange.x); } }
		public float finalMaxHeight { get { return Mathf.Lerp(minHeight, maxHeight, mRange.y); } }

		/// <summary>
		/// Convenience function -- this tile's channel.
		/// </summary>

		public int channelID { get { return id; } }

		/// <summary>
		/// Whether this terrain tile is currently being hosted by the local player.
		/// </summary>

		public bool isHosting { get { return TNManager.player == TNManager.GetHost(channelID); } }

		/// <summary>
		/// Owner of this terrain tile (current host).
		/// </summary>

		public Player owner { get { return TNManager.GetHost(channelID); } }

		/// <summary>
		/// Whether the tile is currently visible.
		/// </summary>

		public bool isActive
		{
			get { return mIsActive; }
			set { mIsActive = value; }
		}

		/// <summary>
		/// Whether this tile is fully loaded.
		/// </summary>

		public bool isReady
		{
			get
			{
				// The tile is not ready while worker results are still outstanding, even if
				// mIsReady is still set from an earlier generation.
				if (mFinishedCount != 0) return false;
				return mIsReady;
			}
			set
			{
				if (mIsReady != value)
				{
					mIsReady = value;

					// Going not-ready hides the tile, leaves its network channel, fires onDestroy
					// and rewinds the upload stage so a later Generate starts from stage 0.
					if (!value)
					{
						mIsActive = false;
						if (go != null) go.SetActive(false);
						TNManager.LeaveChannel(channelID);
						if (onDestroy != null) onDestroy(this);
						mStage = 0;
					}
				}
			}
		}

		/// <summary>
		/// Center of the terrain tile.
		/// </summary>

		public Vector3D center { get { return new Vector3D(mPosX, 0.0, mPosZ); } }

		/// <summary>
		/// Retrieve the height map.
		/// </summary>

		public float[,] heightmap { get { return mHeightmap; } }

		/// <summary>
		/// Access the shore map -- the distance from the shore.
		/// </summary>

		public float[,] shoreMap { get { return mShoreMap; } }

		/// <summary>
		/// Flat squared distance from the tile center to the specified position.
		/// </summary>

		public double GetSqrDistance ()
		{
			double dx = FloatingOrigin.truePosition.x - mPosX;
			double dz = FloatingOrigin.truePosition.z - mPosZ;
			return dx * dx + dz * dz;
		}

		/// <summary>
		/// Figure out the ID of the terrain tile that would be around the specified world position.
		/// </summary>

		static public int GetTerrainID (Vector3D pos)
		{
			int x = MathD.RoundToInt(pos.x / ProceduralTerrain.terrainWidth);
			int z = MathD.RoundToInt(pos.z / ProceduralTerrain.terrainWidth);
			return GameTools.PairToIndex(x, z);
		}

		/// <summary>
		/// Constructor.
		/// </summary>

		public void Set (int id, int ix, int iz)
		{
			this.id = id;
			this.ix = ix;
			this.iz = iz;

			// The tile is centred on its grid coordinate. For example, ix = 2 gives a centre of
			// 256 and bounds from 192 to 320.
			mPosX = (double)ix * ProceduralTerrain.terrainWidth;
			mPosZ = (double)iz * ProceduralTerrain.terrainWidth;

			double edgeBorder = ProceduralTerrain.terrainWidth * 0.5f;
			mMinX = mPosX - edgeBorder;
			mMinZ = mPosZ - edgeBorder;
			mMaxX = mPosX + edgeBorder;
			mMaxZ = mPosZ + edgeBorder;

			mTerrainWidth = ProceduralTerrain.terrainWidth + 0.0001f;
		}

		/// <summary>
		/// Convert ProceduralTerrain.Details to DetailPrototypes.
		/// </summary>

		static DetailPrototype[] Convert (Detail[] details)
		{
			if (details == null) return null;
			int size = details.Length;
			if (size == 0) return null;
			DetailPrototype[] dets = new DetailPrototype[size];

			for (int i = 0; i < size; ++i)
			{
				var det = details[i];
				var dp = new DetailPrototype();
				dp.prototype = det.prototype;
				dp.prototypeTexture = det.prototypeTexture;
				dp.minWidth = det.minWidth;
				dp.maxWidth = det.maxWidth;
				dp.minHeight = det.minHeight;
				dp.maxHeight = det.maxHeight;
				dp.noiseSpread = det.noiseSpread;
				dp.bendFactor = det.bendFactor;
				dp.healthyColor = det.healthyColor;
				dp.dryColor = det.dryColor;
				dp.renderMode = det.renderMode;
				dp.usePrototypeMesh = det.usePrototypeMesh;
				dets[i] = dp;
			}
			return dets;
		}

		/// <summary>
		/// Create all terrain data (called from the main thread).
		/// </summary>

		public void CreateData (GameObject parent, Material mat)
		{
			// If the game object doesn't yet exist, it's time to create terrain-specific objects
			if (go == null)
			{
				// The game object itself
				string childName = ix + " " + iz;
				go = new GameObject(childName);
				go.layer = parent.layer;
				trans = go.transform;
				trans.position = new Vector3D(mPosX - FloatingOrigin.positionOffset.x, 0, mPosZ - FloatingOrigin.positionOffset.z);

				// Distance-based noise factor
				float rawHeight, noise, factor, precip;
				BiomeContributions info;
				sampleFunc(mPosX, mPosZ, out rawHeight, out noise, out factor, out precip, out info);

				// Create a localized biome for this tile, if necessary
				TerrainBiome b = info.GetMostSignificant().biome;
				int lbc = b.localizedBiomes.Length;

				if (lbc > 0)
				{
					// Random value that depends on the tile coordinates
					ulong seed = (ulong)(WorldGenerator.configuration.seed & 1000) + ((((uint)ix * 191u) ^ ((uint)iz * 127u)));
					RandomGenerator rg = new RandomGenerator((uint)seed);
					float r = rg.value;

					// Total chance value. It's likely that the sum won't add up to 1 (100% chance).
					float total = 0f;
					for (int i = 0; i < lbc; ++i) total += b.localizedBiomes[i].chance;
					// Chances are treated as slices of one roll. When they add up to more than 1
					// the roll is stretched to cover them all. Otherwise, values past the total
					// pick nothing.
					if (total > 1f) r *= total;

					if (r > 0f)
					{
						for (int i = 0; i < lbc; ++i)
						{
							var lBiome = b.localizedBiomes[i];

							// Walking the slices: for chances 0.2 and 0.3, a roll of 0.35 misses
							// the first, drops to 0.15 and selects the second.
							if (r < lBiome.chance)
							{
								float size = rg.Range(lBiome.radius.x, lBiome.radius.y);

								// There is a maximum that's possible to still be within this tile
								if (size > terrainWidth * 0.5f) size = terrainWidth * 0.5f;

								// Valid range for the centers
								float offset = -terrainWidth * 0.5f + size;
								float acceptableRange = terrainWidth * 0.5f - size;

								// Randomized center
								Vector3D pos = new Vector3D(mPosX + rg.Range(offset, acceptableRange), 0.0, mPosZ + rg.Range(offset, acceptableRange));

								// Create a localized biome
								localizedBiome = LocalizedBiome.CreateLocal(go, lBiome.biome, pos.x, pos.z, size, lBiome.resName);
								break;
							}
							else r -= lBiome.chance;
						}
					}
				}
			}
			else go.name = ix + " " + iz;

			trans.parent = parent.transform;

			// Child object
			if (geometryGO == null)
			{
				geometryGO = UnityTools.AddChild(go);
				geometryGO.name = "Geometry";
				geometryGO.SetActive(false);
			}

			// Terrain
			if (terrainGO == null)
			{
				float shift = -terrainWidth * 0.5f;
				terrainGO = UnityTools.AddChild(geometryGO);
				terrainGO.name = "Terrain";
				terrainGO.tag = "Terrain";
				// The Terrain origin is its corner, so it is shifted by half a tile to line up
				// with the tile GameObject's centre.
				terrainGO.transform.localPosition = new Vector3(shift, minHeight, shift);
				terrain = terrainGO.AddComponent<Terrain>();
			}

			// Update the material
			terrain.materialTemplate = mat;
			terrain.materialType = Terrain.MaterialType.Custom;

			// We need terrain data
			if (data == null)
			{
				data = new TerrainData();
				data.name = ix + " " + iz;
				data.heightmapResolution = vertexSize;
				data.alphamapResolution = alphaMapSize;
				SplatPrototype sp = new SplatPrototype();
				sp.texture = Texture2D.whiteTexture;
				// Four splat layers are needed so that the four-channel alpha map from
				// SampleHeightmap matches.
				data.splatPrototypes = new SplatPrototype[] { sp, sp, sp, sp };
				data.thickness = 10f;
				data.SetDetailResolution(0, detailPerPatch);
				terrain.terrainData = data;

				// Collider
				TerrainCollider col = terrainGO.AddComponent<TerrainCollider>();
				col.terrainData = data;
			}
			else data.name = ix + " " + iz;
		}

		/// <summary>
		/// Generate all required information (all threaded).
		/// </summary>

		public void Generate (bool multiThreaded = true)
		{
			// mFinishedCount is non-zero while the four workers are still reporting back, and a
			// second run would corrupt that count.
			if (mFinishedCount != 0) throw new Exception("Calling QueueWorkerThreads while already processing");

			if (multiThreaded)
			{
				mRange.x = float.MaxValue;
				mRange.y = float.MinValue;

				// Both counters start at 4, one per quadrant. mThreadCount is decremented on the
				// workers and mFinishedCount in ThreadResult.
				mThreadCount = 4;
				mFinishedCount = 4;

				WorkerThread.CreateMultiStageCompletion(SampleHeightmap0, ThreadResult, true);
				WorkerThread.CreateMultiStageCompletion(SampleHeightmap1, ThreadResult, true);
				WorkerThread.CreateMultiStageCompletion(SampleHeightmap2, ThreadResult, true);
				WorkerThread.CreateMultiStageCompletion(SampleHeightmap3, ThreadResult, true);
			}
			else
			{
				// The synchronous path loops until every upload stage has run, so the tile is
				// ready when Generate returns.
				SampleHeightmap();
				while (!UploadHeightmap()) { }
			}
		}

		/// <summary>
		/// Recalculate the tile's height map.
		/// </summary>

		void SampleHeightmap0 ()
		{
			// The four quadrants split the 257×257 grid at index 128 (alphaMapSize): [0,128) and
			// [128,257) on each axis. Together they cover every vertex exactly once, so no two
			// workers write the same cell.
			int aMap = alphaMapSize;
			SampleHeightmap(0, 0, aMap, aMap);
		}

		void SampleHeightmap1 ()
		{
			int hMap = alphaMapSize;
			SampleHeightmap(hMap, 0, vertexSize, hMap);
		}

		void SampleHeightmap2 ()
		{
			int aMap = alphaMapSize;
			SampleHeightmap(0, aMap, aMap, vertexSize);
		}

		void SampleHeightmap3 ()
		{
			int aMap = alphaMapSize;
			SampleHeightmap(aMap, aMap, vertexSize, vertexSize);
		}

		/// <summary>
		/// Sample the heights of quads within the specified bounds. Threaded.
		/// </summary>

		void SampleHeightmap (int ox, int oz, int sx, int sz)
		{
			// A step of 0.5 over 257 vertices spans 128 units, the full tile width, from mMinX to
			// mMaxX inclusive.
			float vertexScale = 0.5f;
			float vertexScaleY = 0.5f;
			float temp, precip;
			Color color = Color.clear;
			Vector2 range = new Vector2(float.MaxValue, float.MinValue);

			// Several workers can arrive here at once. The lock makes sure each shared array is
			// allocated only once.
			lock (this)
			{
				if (mHeightmap == null) mHeightmap = new float[vertexSize, vertexSize];
				if (mShoreMap == null) mShoreMap = new float[vertexSize, vertexSize];
				if (mVertexSplatMap == null) mVertexSplatMap = new Color[vertexSize, vertexSize];
				if (mBiomes == null) mBiomes = new BiomeContributions[vertexSize, vertexSize];
			}

			for (int y = oz; y < sz; ++y)
			{
				for (int x = ox; x < sx; ++x)
				{
					// A tile destroyed mid-sample still decrements the counter, so the remaining
					// workers can tell when they are last.
					if (isDestroyed)
					{
						Interlocked.Decrement(ref mThreadCount);
						return;
					}

					double rx = mMinX + (float)x * vertexScale;
					double rz = mMinZ + (float)y * vertexScaleY;

					float height;
					sampleFunc(rx, rz, out height, out mShoreMap[y, x], out temp, out precip, out mBiomes[y, x]);

					height = Mathf.InverseLerp(ProceduralTerrain.minHeight, ProceduralTerrain.maxHeight, height);
					if (height < range.x) range.x = height;
					if (height > range.y) range.y = height;
					mHeightmap[y, x] = height;

					Vector4 pct = mBiomes[y, x].GetControl0();
					color.r = Mathf.Clamp01(pct.x * 0.5f + 0.5f);
					color.g = Mathf.Clamp01(pct.y * 0.5f + 0.5f);
					color.b = Mathf.Clamp01(pct.z * 0.5f + 0.5f);
					color.a = Mathf.Clamp01(pct.w * 0.5f + 0.5f);

					// Vertex color to splat will most likely happen out of sync here, but it's still an improvement in speed.
					mVertexSplatMap[y, x] = color;
				}
			}

			// Each worker's local min/max is folded into mRange under the lock. mRange starts at
			// (MaxValue, MinValue), so the first fold always replaces it.
			lock (this)
			{
				if (range.x < mRange.x) mRange.x = range.x;
				if (range.y > mRange.y) mRange.y = range.y;
				if (mAlphaMap == null) mAlphaMap = new float[alphaMapSize, alphaMapSize, 4];
			}

			// Only the last of the four quadrant workers gets here, so the alpha map is built
			// once, after the whole vertex colour grid is filled. The source step is 257/127 ≈
			// 2.02 samples per alpha texel, so texel 127 reads index 257, which ClampIndex pulls
			// back to 256.
			if (Interlocked.Decrement(ref mThreadCount) == 0)
			{
				float dev = 1f / (alphaMapSize - 1);
				vertexScale = terrainWidth / (alphaMapSize - 1);
				vertexScaleY = vertexScale;

				for (int y = 0; y < alphaMapSize; ++y)
				{
					float alphaY = vertexSize * y * dev;

					for (int x = 0; x < alphaMapSize; ++x)
					{
						if (isDestroyed) return;
						float alphaX = vertexSize * x * dev;
						VertexColorToSplatMap(mVertexSplatMap, vertexSize, vertexSize, alphaX, alphaY, mAlphaMap, x, y);
					}
				}
			}
		}

		/// <summary>
		/// Handle a four-way multi-stage operation final result.
		/// </summary>

		bool ThreadResult ()
		{
			// Each of the four workers reports here. The first three only count down and return
			// true. The last one drives the upload. If the frame budget runs out it returns false,
			// and mStage keeps the progress so the next call resumes at the same stage.
			if (mFinishedCount != 0)
			{
				if (--mFinishedCount != 0) return true;
			}

			while (!UploadHeightmap())
			{
				if (WorkerThread.frameTimeExceeded) return false;
			}
			return true;
		}

		/// <summary>
		/// Recalculate the tile's height map.
		/// </summary>

		void SampleHeightmap ()
		{
			float vertexScale = 0.5f;
			float vertexScaleY = 0.5f;

			if (mHeightmap == null) mHeightmap = new float[vertexSize, vertexSize];
			if (mShoreMap == null) mShoreMap = new float[vertexSize, vertexSize];
			if (mVertexSplatMap == null) mVertexSplatMap = new Color[vertexSize, vertexSize];
			if (mBiomes == null) mBiomes = new BiomeContributions[vertexSize, vertexSize];
			if (mAlphaMap == null) mAlphaMap = new float[alphaMapSize, alphaMapSize, 4];
			mRange.x = float.MaxValue;
			mRange.y = float.MinValue;
			float temp, precip;
			Color color = Color.clear;

			for (int y = 0; y < vertexSize; ++y)
			{
				for (int x = 0; x < vertexSize; ++x)
				{
					if (isDestroyed) return;
					double rx = mMinX + (float)x * vertexScale;
					double rz = mMinZ + (float)y * vertexScaleY;

					float height;
					sampleFunc(rx, rz, out height, out mShoreMap[y, x], out temp, out precip, out mBiomes[y, x]);

					height = Mathf.InverseLerp(ProceduralTerrain.minHeight, ProceduralTerrain.maxHeight, height);
					if (height < mRange.x) mRange.x = height;
					if (height > mRange.y) mRange.y = height;
					mHeightmap[y, x] = height;

					Vector4 pct = mBiomes[y, x].GetControl0();
					color.r = Mathf.Clamp01(pct.x * 0.5f + 0.5f);
					color.g = Mathf.Clamp01(pct.y * 0.5f + 0.5f);
					color.b = Mathf.Clamp01(pct.z * 0.5f + 0.5f);
					color.a = Mathf.Clamp01(pct.w * 0.5f + 0.5f);

					// Vertex color to splat will most likely happen out of sync here, but it's still an improvement in speed.
					mVertexSplatMap[y, x] = color;
				}
			}

			float dev = 1f / (alphaMapSize - 1);
			vertexScale = terrainWidth / (alphaMapSize - 1);
			vertexScaleY = vertexScale;

			for (int y = 0; y < alphaMapSize; ++y)
			{
				float alphaY = vertexSize * y * dev;

				for (int x = 0; x < alphaMapSize; ++x)
				{
					if (isDestroyed) return;
					float alphaX = vertexSize * x * dev;
					VertexColorToSplatMap(mVertexSplatMap, vertexSize, vertexSize, alphaX, alphaY, mAlphaMap, x, y);
				}
			}
		}

		/// <summary>
		/// Calculate the splat map equivalent from the specified vertex buffer.
		/// </summary>

		static void VertexColorToSplatMap (Color[,] buffer, int width, int height, float x, float y, float[,,] splat, int ix, int iy)
		{
			float floorX = Mathf.Floor(x);
			float floorY = Mathf.Floor(y);
			x -= floorX;
			y -= floorY;

			int bx = Mathf.RoundToInt(floorX);
			int by = Mathf.RoundToInt(floorY);

			// Inverted coordinates
			float ix1 = 1f - x;
			float iy1 = 1f - y;

			// Clamped accessors
			int bx0 = Interpolation.ClampIndex(bx, width);
			int bx1 = Interpolation.ClampIndex(bx + 1, width);
			int by0 = Interpolation.ClampIndex(by, height);
			int by1 = Interpolation.ClampIndex(by + 1, height);

			// Interpolate
			splat[iy, ix, 0] = (buffer[by0, bx0].r * ix1 + buffer[by0, bx1].r * x) * iy1 + (buffer[by1, bx0].r * ix1 + buffer[by1, bx1].r * x) * y;
			splat[iy, ix, 1] = (buffer[by0, bx0].g * ix1 + buffer[by0, bx1].g * x) * iy1 + (buffer[by1, bx0].g * ix1 + buffer[by1, bx1].g * x) * y;
			splat[iy, ix, 2] = (buffer[by0, bx0].b * ix1 + buffer[by0, bx1].b * x) * iy1 + (buffer[by1, bx0].b * ix1 + buffer[by1, bx1].b * x) * y;
			splat[iy, ix, 3] = (buffer[by0, bx0].a * ix1 + buffer[by0, bx1].a * x) * iy1 + (buffer[by1, bx0].a * ix1 + buffer[by1, bx1].a * x) * y;
		}

		/// <summary>
		/// Upload our heightmap data to the texture. Meant to be called from the main thread.
		/// </summary>

		public bool UploadHeightmap ()
		{
			// A destroyed tile still releases its slot in mLoading, otherwise isLoading would stay
			// true forever.
			if (isDestroyed)
			{
				Interlocked.Decrement(ref mLoading);
				return true;
			}

			if (mHeightmap != null)
			{
				// Create fake terrain first to avoid black terrain until the tiles are ready to be drawn
				if (mStage == 0)
				{
					mStage = 1;
					neighborsChanged = true;
					// mTerrainWidth is 128.0001, slightly larger than terrainWidth (see Set).
					Vector3 terrainSize = new Vector3(mTerrainWidth, maxHeight - minHeight, mTerrainWidth);
					if (data.size != terrainSize) data.size = terrainSize;
				}
				else if (mStage == 1)
				{
					if (mShoreMask != null)
					{
						UnityEngine.Object.Destroy(mShoreMask);
						mShoreMask = null;
					}
					mStage = 2;
					data.SetHeightsDelayLOD(0, 0, mHeightmap);
					data.SetAlphamaps(0, 0, mAlphaMap);
				}
				else if (mStage == 2)
				{
					mStage = 3;
					// The position is recomputed here because the floating origin may have moved
					// since CreateData ran.
					trans.position = new Vector3D(mPosX - FloatingOrigin.positionOffset.x, 0, mPosZ - FloatingOrigin.positionOffset.z);
					if (!origin) origin = go.AddComponent<AffectedByFloatingOrigin>();
					terrain.ApplyDelayedHeightmapModification();
				}
				else if (mStage == 3)
				{
					mStage = 0;
					mIsReady = true;
					if (onCreate != null) onCreate(this);
				}
			}

			// mLoading is decremented once, when the sequence wraps back to stage 0, which is also
			// the only case that returns true.
			if (mStage == 0) Interlocked.Decrement(ref mLoading);
			return mStage == 0;
		}

		/// <summary>
		/// Determine if this tile contains the specified position.
		/// </summary>

		public bool Contains (double x, double z)
		{
			if (x < mMinX) return false;
			if (z < mMinZ) return false;
			if (x > mMaxX) return false;
			if (z > mMaxZ) return false;
			return true;
		}

		/// <summary>
		/// Determine if this tile contains the specified local position.
		/// </summary>

		public bool ContainsLocal (float x, float z)
		{
			if (x < 0f) return false;
			if (z < 0f) return false;
			if (x > terrainWidth) return false;
			if (z > terrainWidth) return false;
			return true;
		}

		/// <summary>
		/// Convert the specified world coordinate to a local coordinate.
		/// </summary>

		public Vector3 MakeLocal (Vector3D v)
		{
			v.x -= mMinX;
			v.z -= mMinZ;
			return v;
		}

		/// <summary>
		/// Get the terrain height at the specified position.
		/// </summary>

		public float SampleHeight (double x, double z)
		{
			if (mHeightmap == null) return minHeight;
			x = (x - mMinX) * (vertexSize - 1) / terrainWidth;
			z = (z - mMinZ) * (vertexSize - 1) / terrainWidth;
			return minHeight + (maxHeight - minHeight) * Interpolation.SampleBilinear(mHeightmap, vertexSize, vertexSize, (float)x, (float)z);
		}

		/// <summary>
		/// Get the terrain height at the specified position, assuming it's local to this terrain.
		/// </summary>

		public float SampleHeightLocal (float x, float z)
		{
			if (mHeightmap == null) return minHeight;
			x = x * (vertexSize - 1) / terrainWidth;
			z = z * (vertexSize - 1) / terrainWidth;
			return minHeight + (maxHeight - minHeight) * Interpolation.SampleBilinear(mHeightmap, vertexSize, vertexSize, x, z);
		}

		/// <summary>
		/// Retrieve biome information at the specified coordinates.
		/// </summary>

		public BiomeContributions SampleBiomes (double x, double z)
		{
			x = (x - mMinX) * (vertexSize - 1) / terrainWidth;
			z = (z - mMinZ) * (vertexSize - 1) / terrainWidth;

			return SampleBiomes((float)x, (float)z);
		}

		/// <summary>
		/// Retrieve biome information at the specified coordinates.
		/// </summary>

		public BiomeContributions SampleBiomes (float x, float z)
		{
			// Once an out-of-range lookup has been logged, biome sampling returns empty
			// contributions on every tile from then on.
			if (mBiomes == null || mIgnoreBiomeSamples) return new BiomeContributions();

			float floorX = Mathf.Floor(x);
			float floorZ = Mathf.Floor(z);
			x -= floorX;
			z -= floorZ;

			int bx = Mathf.RoundToInt(floorX);
			int bz = Mathf.RoundToInt(floorZ);
			int bx0 = Interpolation.ClampIndex(bx, vertexSize);
			int bx1 = Interpolation.ClampIndex(bx + 1, vertexSize);
			int bz0 = Interpolation.ClampIndex(bz, vertexSize);
			int bz1 = Interpolation.ClampIndex(bz + 1, vertexSize);

			// This is nearest-sample, not interpolated: the fractional part picks the closer of
			// the two clamped indices.
			bx = (x < 0.5f) ? bx0 : bx1;
			bz = (z < 0.5f) ? bz0 : bz1;

			if (mBiomes.GetLength(0) <= bz || mBiomes.GetLength(1) <= bx)
			{
				TNManager.Log("Error #001: " + mBiomes.GetLength(0) + " " + mBiomes.GetLength(1) + " " + bz + " " + bx);
				mIgnoreBiomeSamples = true;
				return new BiomeContributions();
			}

			try
			{
				return mBiomes[bz, bx];
			}
			catch (Exception)
			{
				TNManager.Log("Error #002:  " + mBiomes.GetLength(0) + " " + mBiomes.GetLength(1) + " " + bz + " " + bx);
				mIgnoreBiomeSamples = true;
				return new BiomeContributions();
			}
		}

		/// <summary>
		/// Adjust terrain's neighbors based on their surroundings.
		/// </summary>

		public void SetNeighbors (Tile left, Tile right, Tile top, Tile bottom)
		{
			neighborsChanged = false;
			if (terrain != null) terrain.SetNeighbors(left != null ? left.terrain : null, top != null ? top.terrain : null,
				right != null ? right.terrain : null, bottom != null ? bottom.terrain : null);
		}

		/// <summary>
		/// Distance from the tile's center to the specified location.
		/// </summary>

		public double GetDistanceTo (double x, double z)
		{
			x -= mPosX;
			z -= mPosZ;
			return System.Math.Sqrt(x * x + z * z);
		}

		/// <summary>
		/// Destroy this tile.
		/// </summary>

		public void Destroy ()
		{
			if (!isDestroyed)
			{
				isDestroyed = true;
				// Setting isReady to false also leaves the network channel and fires onDestroy
				// before the objects are destroyed.
				isReady = false;
				
				if (go)
				{
					UnityEngine.Object.Destroy(go);
					go = null;
				}

				if (data)
				{
					UnityEngine.Object.Destroy(data);
					data = null;
				}
			}
		}
	}

	/// <summary>
	/// Custom sampling function.
	/// </summary>

	public delegate void SampleFunc (double x, double z, out float height, out float shoreFactor, out float temperature, out float precipitation, out BiomeContributions biomes);

	/// <summary>
	/// Function to be called when the tile gets created.
	/// </summary>

	public delegate void TileCallback (Tile tile);

	public static ProceduralTerrain instance;
	[Tooltip("Material that will be used by this terrain")]
	public Material material;
	[NonSerialized] GameObject mGo;

	// List of all terrain tiles
	[NonSerialized] TNet.List<Tile> mTiles = new TNet.List<Tile>();
	[NonSerialized] Dictionary<int, Tile> mDict = new Dictionary<int, Tile>();
	[NonSerialized] TNet.List<Tile> mChanged = new TNet.List<Tile>();

	// Tile containing the origin, when loading
	[NonSerialized] Tile mLoadingMainTile;

	// Whether the terrain is currently ready to act on its own (all tiles generated and set up)
	[NonSerialized] static bool mIsReady = true;

	// When loading new tiles, it's good to skip one frame to let it complete more of the visual loading
	[NonSerialized] static bool mSkipFrame = true;

	// Number of tiles still loading
	[NonSerialized] static int mLoading = 0;
	[NonSerialized] public static int visibleTiles = 0;

	[NonSerialized] static Vector3D mLastPos;
	[NonSerialized] static BiomeContributions mLastBiomes;
	[NonSerialized] static float mLastCheck = 0f;

	public static float minHeight = -1f;
	public static float maxHeight = 1f;

	public static SampleFunc sampleFunc;
	public static TileCallback onCreate;
	public static TileCallback onDestroy;

	// Tile dimensions and map resolutions
	public const float terrainWidth = 128f;
	public const float terrainRadius = 180.992f;
	public const int vertexSize = 257;
	public const int alphaMapSize = 128;
	public const int detailResolution = 256;
	public const int detailPerPatch = 16;

	/// <summary>
	/// The built-in list of tiles. They may not match the list of visible tiles.
	/// </summary>

	static public TNet.List<Tile> tiles { get { return (instance != null) ? instance.mTiles : null; } }

	/// <summary>
	/// Whether the terrain tile underneath the world origin is currently valid.
	/// </summary>

	static public bool isValid
	{
		get
		{
			if (instance == null) return false;
			Vector3D pos = FloatingOrigin.truePosition;
			int x = MathD.RoundToInt(pos.x / ProceduralTerrain.terrainWidth);
			int z = MathD.RoundToInt(pos.z / ProceduralTerrain.terrainWidth);
			Tile tile = instance.GetTile(x, z, false);
			if (tile == null) return false;
			return tile.isReady;
		}
	}

	/// <summary>
	/// Whether it's no longer ready to draw.
	/// </summary>

	static public bool isLoading
	{
		get
		{
			if (MeshTerrain.isValid) return MeshTerrain.isChanging;
			return !mIsReady || mLoading > 0;
		}
	}

	/// <summary>
	/// Number of tiles that are currently alive.
	/// </summary>

	static public int tileCount
	{
		get
		{
			if (instance == null) return 0;
			int count = 0;

			for (int i = 0; i < instance.mTiles.size; ++i)
			{
				Tile tile = instance.mTiles[i];
				if (tile.isActive) ++count;
			}
			return count;
		}
	}

	/// <summary>
	/// Loading progress -- percent ready.
	/// </summary>

	static public float loadingProgress
	{
		get
		{
			if (instance == null) return 1f;
			int count0 = instance.mTiles.size;
			int count1 = readyCount;
			if (count0 == 0) return 0f;
			return (float)count1 / count0;
		}
	}

	/// <summary>
	/// Number of tiles currently visible.
	/// </summary>

	static public int readyCount
	{
		get
		{
			if (instance == null) return 0;
			int count = 0;

			for (int i = 0; i < instance.mTiles.size; ++i)
			{
				Tile tile = instance.mTiles[i];
				if (tile.isReady) ++count;
			}
			return count;
		}
	}

	/// <summary>
	/// Returns the channel ID at the true position the camera is currently at.
	/// </summary>

	static public int mainChannel
	{
		get
		{
			return GetTileID(FloatingOrigin.truePosition.x, FloatingOrigin.truePosition.z);
		}
	}

	/// <summary>
	/// Retrieve the specified channel information.
	/// </summary>

	static public T GetChannelData<T> (string key) { return TNManager.GetChannelData<T>(mainChannel, key); }

	/// <summary>
	/// Retrieve the specified channel information.
	/// </summary>

	static public T GetChannelData<T> (string key, T def) { return TNManager.GetChannelData<T>(mainChannel, key, def); }

	/// <summary>
	/// Set channel data that will be stored on the server.
	/// </summary>

	static public void SetChannelData (string key, object val) { TNManager.SetChannelData(mainChannel, key, val); }

	/// <summary>
	/// Set channel data that will be stored on the server.
	/// </summary>

	static public void SetChannelData (int channelID, string key, object val) { TNManager.SetChannelData(channelID, key, val); }

	/// <summary>
	/// Retrieve a terrain tile for the specified position.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public Tile GetTile (Vector3D pos, bool createIfMissing = false) { return GetTile(pos.x, pos.z, createIfMissing); }

	/// <summary>
	/// Retrieve a terrain tile for the specified position.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public Tile GetTile (Vector3 pos, bool createIfMissing = false)
	{
		double x = FloatingOrigin.positionOffset.x + pos.x;
		double z = FloatingOrigin.positionOffset.z + pos.z;
		return GetTile(x, z, createIfMissing);
	}

	/// <summary>
	/// Retrieve a terrain tile for the specified position.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public Tile GetTile (float x, float z, bool createIfMissing = false)
	{
		double xx = FloatingOrigin.positionOffset.x + x;
		double zz = FloatingOrigin.positionOffset.z + z;
		return GetTile(xx, zz, createIfMissing);
	}

	/// <summary>
	/// Retrieve a terrain tile for the specified position.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public Tile GetTile (double x, double z, bool createIfMissing = false)
	{
		if (instance == null) return null;
		int ix = MathD.RoundToInt(x / terrainWidth);
		int iz = MathD.RoundToInt(z / terrainWidth);
		return instance.GetTile(ix, iz, createIfMissing);
	}

	/// <summary>
	/// Retrieve the specified tile's XZ position.
	/// </summary>

	static public Vector2D GetTilePosition (int channelID)
	{
		return MeshTerrain.GetPatchPosition(channelID);
	}

	/// <summary>
	/// Retrieve the specified tile's XZ position.
	/// </summary>

	static public Vector2D GetTilePosition (float x, float z)
	{
		Vector3D offset = FloatingOrigin.positionOffset;
		return GetTilePosition(offset.x + x, offset.z + z);
	}

	/// <summary>
	/// Retrieve the specified tile's XZ position.
	/// </summary>

	static public Vector2D GetTilePosition (double x, double z)
	{
		return MeshTerrain.GetPatchPosition(x, z);
	}

	/// <summary>
	/// Retrieve a unique ID for the terrain that would be at the specified position.
	/// </summary>

	static public int GetTileID (float x, float z)
	{
		Vector3D offset = FloatingOrigin.positionOffset;
		return GetTileID(offset.x + x, offset.z + z);
	}

	/// <summary>
	/// Retrieve a unique ID for the terrain that would be at the specified position.
	/// </summary>

	static public int GetTileID (double x, double z) { return MeshTerrain.GetPatchID(x, z); }

	/// <summary>
	/// Returns the channel ID at the specified position.
	/// </summary>

	static public int GetTileID (Vector3 pos) { return GetTileID(FloatingOrigin.positionOffset + pos); }

	/// <summary>
	/// Returns the channel ID at the specified position.
	/// </summary>

	static public int GetTileID (Vector3D pos) { return MeshTerrain.GetPatchID(pos.x, pos.z); }

	/// <summary>
	/// Retrieve a terrain tile for the specified position.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public Tile GetTile (int channelID)
	{
		// This is a linear search over all tiles, since the dictionary is keyed by grid index
		// rather than by channel.
		if (instance == null) return null;

		for (int i = 0; i < instance.mTiles.size; ++i)
		{
			Tile tile = instance.mTiles.buffer[i];
			if (tile.channelID == channelID) return tile;
		}
		return null;
	}

	/// <summary>
	/// Retrieve the terrain height at the specified local position.
	/// </summary>

	static public float SampleHeight (float x, float z)
	{
		double wx = (double)x + FloatingOrigin.positionOffset.x;
		double wz = (double)z + FloatingOrigin.positionOffset.z;
		return SampleHeight(wx, wz);
	}

	/// <summary>
	/// Retrieve the terrain height at the specified world position.
	/// </summary>

	static public float SampleHeight (double x, double z, bool profile = false)
	{
		return (float)MeshTerrain.SampleHeight(x, z);
	}

	/// <summary>
	/// Returns the biome contributions around the specified location.
	/// </summary>

	static public BiomeContributions currentBiomes
	{
		get
		{
			Vector3D pos = FloatingOrigin.truePosition;
			float time = Time.time;

			// The cached biome sample is refreshed after moving more than 5 units (25 squared),
			// when it is empty, or when it is a second old.
			if (Vector3D.FlatSqrDistance(mLastPos, pos) > 25.0 || mLastBiomes.biome0.biome == null || mLastCheck + 1f < time)
			{
				mLastPos = pos;
				mLastBiomes = SampleBiomes(pos.x, pos.z);
				mLastCheck = time;
			}
			return mLastBiomes;
		}
	}

	/// <summary>
	/// Sample the terrain normal.
	/// </summary>

	static public Vector3 SampleNormal (double x, double z, double radius = 0.5)
	{
		if (MeshTerrain.isValid)
		{
			Vector3 normal;
			MeshTerrain.SampleHeight(x, z, out normal);
			return normal;
		}

		if (instance == null) return Vector3.up;
		float hl = SampleHeight(x - radius, z - radius);
		float hr = SampleHeight(x, z - radius);
		float ht = SampleHeight(x + radius, z - radius);
		float hc = SampleHeight(x - radius, z);
		float hb = SampleHeight(x + radius, z);
		float cl = SampleHeight(x - radius, z + radius);
		float cb = SampleHeight(x, z + radius);
		float cr = SampleHeight(x + radius, z + radius);
		// The slopes are taken as weighted differences over a 3×3 sample ring spaced by radius.
		// The 0.5/radius factor scales them to height per unit distance before normalizing.
		float dx = (hl - ht + cl - cr) * 0.25f + (hc - hb) * 0.5f;
		float dz = (hl - cl + ht - cr) * 0.25f + (hr - cb) * 0.5f;
		float m = (float)(0.5 / radius);
		return new Vector3(dx * m, 1f, dz * m).normalized;
	}

	/// <summary>
	/// Sample the map at the specified location.
	/// </summary>

	static public BiomeContributions SampleBiomes (double x, double z) { return MeshTerrain.SampleBiomes(x, z); }

	/// <summary>
	/// Retrieve a terrain tile for the specified position.
	/// </summary>

	Tile GetTile (int x, int z, bool createIfMissing)
	{
		// Tiles are keyed by their packed grid coordinates, and the same id is the tile's network
		// channel.
		int id = GameTools.PairToIndex(x, z);
		Tile t;
		if (mDict.TryGetValue(id, out t)) return t;

		if (createIfMissing)
		{
			t = new Tile(id, x, z);
			mTiles.Add(t);
			mDict.Add(id, t);
		}
		return t;
	}

	/// <summary>
	/// Retrieve the Tile object for the tile at the given coordinates.
	/// </summary>

	Tile GetReadyTile (int x, int z)
	{
		Tile t = GetTile(x, z, false);
		return (t != null && t.isReady) ? t : null;
	}

	public static void CreateTileUnderOrigin ()
	{
		Vector3D pos = FloatingOrigin.truePosition;
		int ix = MathD.RoundToInt(pos.x / ProceduralTerrain.terrainWidth);
		int iz = MathD.RoundToInt(pos.z / ProceduralTerrain.terrainWidth);
		var tile = instance.GetTile(ix, iz, true);
		if (tile.go == null)
		{
			tile.CreateData(instance.mGo, instance.material);
			Interlocked.Increment(ref mLoading);
			tile.Generate();
		}
	}

	/// <summary>
	/// Any tile that just got enabled or disabled should tell their neighbors as such.
	/// </summary>

	void MarkNeighborsAsChanged (Tile tile)
	{
		var tt0 = GetReadyTile(tile.ix - 1, tile.iz); if (tt0 != null && tt0.isReady) tt0.neighborsChanged = true;
		var tt1 = GetReadyTile(tile.ix + 1, tile.iz); if (tt1 != null && tt1.isReady) tt1.neighborsChanged = true;
		var tt2 = GetReadyTile(tile.ix, tile.iz + 1); if (tt2 != null && tt2.isReady) tt2.neighborsChanged = true;
		var tt3 = GetReadyTile(tile.ix, tile.iz - 1); if (tt3 != null && tt3.isReady) tt3.neighborsChanged = true;
	}

	/// <summary>
	/// Mark the specified tile's neighbors.
	/// </summary>

	void SetNeighbors (Tile tile)
	{
		var tt0 = GetReadyTile(tile.ix - 1, tile.iz);
		var tt1 = GetReadyTile(tile.ix + 1, tile.iz);
		var tt2 = GetReadyTile(tile.ix, tile.iz + 1);
		var tt3 = GetReadyTile(tile.ix, tile.iz - 1);
		tile.SetNeighbors(tt0, tt1, tt2, tt3);
	}

	/// <summary>
	/// Clear the neighbors.
	/// </summary>

	void ClearNeighbors (Tile tile)
	{
		var tt0 = GetReadyTile(tile.ix - 1, tile.iz); if (tt0 != null) { tt0.neighborsChanged = true; }
		var tt1 = GetReadyTile(tile.ix + 1, tile.iz); if (tt1 != null) { tt1.neighborsChanged = true; }
		var tt2 = GetReadyTile(tile.ix, tile.iz + 1); if (tt2 != null) { tt2.neighborsChanged = true; }
		var tt3 = GetReadyTile(tile.ix, tile.iz - 1); if (tt3 != null) { tt3.neighborsChanged = true; }
		tile.SetNeighbors(null, null, null, null);
	}

	[ContextMenu("Re-evaluate neighbors")]
	void ReNeighbor ()
	{
		for (int i = 0; i < mTiles.size; ++i)
			SetNeighbors(mTiles.buffer[i]);
	}

	void Awake () { InvokeRepeating("HostTransferCheck", 1f, 1f); }

	void OnEnable ()
	{
		// Only the first enabled instance is kept, and any later one destroys its own GameObject.
		if (instance == null)
		{
			instance = this;
			mGo = gameObject;
			FloatingOrigin.canRepositionCheck += CanReposition;
		}
		else Destroy(gameObject);
	}

	void OnDisable ()
	{
		if (instance == this)
		{
			instance = null;
			FloatingOrigin.canRepositionCheck -= CanReposition;
		}
	}

	void CanReposition (ref bool can)
	{
		// Shifting the floating origin while tiles are still loading is blocked, since tile
		// positions are computed from the offset at several stages of loading.
		if (mLoading > 0) can = false;
	}

	/// <summary>
	/// Host switching -- if any player is closer to the local host's tiles than the local player, host is transferred.
	/// </summary>

	[DoNotObfuscate]
	void HostTransferCheck ()
	{
		if (TNManager.isJoiningChannel) return;
		Player local = TNManager.player;
		Vector3D pos = FloatingOrigin.truePosition;

		// For all tiles
		for (int i = 0; i < mTiles.size; ++i)
		{
			Tile tile = mTiles.buffer[i];
			if (!tile.isReady) continue;

			// Find its channel
			Channel chan = TNManager.GetChannel(tile.channelID);
			if (chan == null) continue;

			// If this player is not the current main channel host, there is nothing to do
			Player main = chan.host;
			if (main != local) continue;

			// See if there is a player that's closer to their entity than we are
			Player closest = null;
			Vector3D center = tile.center;
			double currentDist = Vector3D.FlatSqrDistance(pos, center);
			// Distances are compared squared in the loop, and this is the linear distance used for
			// the thresholds below.
			double acceptableDistance = System.Math.Sqrt(currentDist);

			// Don't switch hosts if not far enough away from our tile
			if (acceptableDistance < 90.496) continue;

			for (int p = 0; p < chan.players.size; ++p)
			{
				Player player = chan.players[p];
				ControllableEntity ce = ControllableEntity.Find(player, true);
				Vector3D playerPosition = (ce != null) ? ce.truePosition : player.Get<Vector3D>("pos");
				double dist = Vector3D.FlatSqrDistance(playerPosition, center);

				// There needs to be a ~10% padding for this mechanic to work well
				if (dist < currentDist)
				{
					currentDist = dist;
					closest = player;
				}
			}

			// If we found a closer player, migrate host
			if (closest == null) continue;
			currentDist = System.Math.Sqrt(currentDist);

			// Host moves only when the other player is at under 80% of our distance. For example,
			// we are at 200 and they are at 150: 150 < 160, so host transfers.
			if (currentDist < acceptableDistance * 0.8)
			{
				TNManager.SetHost(tile.channelID, closest);
			}
		}
	}

	/// <summary>
	/// Create, activate and destroy the tiles around the player as it moves.
	/// </summary>

	void Update ()
	{
		// We need to wait until the tile directly under origin is ready
		if (mLoadingMainTile != null)
		{
			if (!mLoadingMainTile.isReady) return;
			mLoadingMainTile = null;
		}

		// The component is ready when all tiles are ready
		mIsReady = (mLoading == 0 && !mSkipFrame);
		// When loading reaches zero, readiness is reported one frame later, because mSkipFrame is
		// still true on the first frame with no loading.
		mSkipFrame = (mLoading == 0) ? false : true;

		// Stage 0: Create tiles around the player.
		const double generateRange = 256.0;
		const double activeRange = 320.0;
		const double destroyRange = 384.0;

		double sqrDist0 = generateRange * generateRange;
		double sqrDist1 = activeRange * activeRange;
		double sqrDist2 = destroyRange * destroyRange;
		Vector3D pos = FloatingOrigin.truePosition;
		int ix = MathD.RoundToInt(pos.x / terrainWidth);
		int iz = MathD.RoundToInt(pos.z / terrainWidth);

		// Create the tile under the camera as needed -- instantly
		Tile tBelowPlayer = GetTile(ix, iz, true);

		if (tBelowPlayer.go == null)
		{
			mIsReady = false;
			tBelowPlayer.CreateData(mGo, material);
			Interlocked.Increment(ref mLoading);

			// If the loading screen is visible, generate this one in the background and wait for it to finish
			if (UILoadingScreen.isVisible)
			{
				mLoadingMainTile = tBelowPlayer;
				tBelowPlayer.Generate(true);
			}
			else
			{
				tBelowPlayer.Generate(false);
			}
		}

		// For all tiles
		for (int i = 0; i < mTiles.size; )
		{
			Tile tile = mTiles.buffer[i];
			double dist = tile.GetSqrDistance();

			if (dist > sqrDist2)
			{
				// Neighbours are unlinked and flagged before the tile is destroyed, so no terrain
				// keeps a link to it.
				ClearNeighbors(tile);
				mDict.Remove(tile.id);
				mTiles.RemoveAt(i);
				tile.Destroy();
			}
			else
			{
				if (dist > sqrDist1) tile.isActive = false;
				else if (dist < sqrDist0 && tile.isReady) tile.isActive = true;
				++i;
			}
		}

		// Figure out how many tiles are ready
		bool rd = true;

		// Update any tiles that have changed their neighbor status
		for (int i = 0; i < mTiles.size; ++i)
		{
			Tile tile = mTiles[i];

			if (!tile.isReady)
			{
				mIsReady = false;
				rd = false;
				break;
			}
		}

		// If all tiles are ready, do a neighbor check
		if (rd)
		{
			bool changed = false;

			for (int i = 0; i < mTiles.size; ++i)
			{
				Tile tile = mTiles[i];
				if (tile.neighborsChanged)
				{
					changed = true;
					// Flagged tiles also flag their ready neighbours. This makes both sides of a
					// shared edge relink.
					MarkNeighborsAsChanged(tile);
				}
			}

			if (changed)
			{
				for (int i = 0; i < mTiles.size; ++i)
				{
					Tile tile = mTiles[i];

					if (tile.neighborsChanged)
					{
						// Terrains are disabled while their neighbours are reassigned and
						// re-enabled afterwards.
						tile.terrain.enabled = false;
						mChanged.Add(tile);
					}
				}

				for (int i = 0; i < mChanged.size; ++i)
					SetNeighbors(mChanged[i]);

				for (int i = 0; i < mChanged.size; ++i)
					mChanged[i].terrain.enabled = true;

				mChanged.Clear();
				mIsReady = false;
			}
		}


		// We want the closest tiles at least -- the ones we're directly touching
		for (int cz = -2; cz < 3; ++cz)
		{
			int tz = iz + cz;
			double posZ = tz * terrainWidth - pos.z;
			if (posZ < 0.0) posZ = -posZ;

			for (int cx = -2; cx < 3; ++cx)
			{
				if (cx == 0 && cz == 0) continue;

				int tx = ix + cx;

				// Is there a tile already?
				Tile tile = GetTile(tx, tz, false);
				if (tile != null) continue;

				double posX = tx * terrainWidth - pos.x;
				if (posX < 0.0) posX = -posX;
				double sqrDist = posX * posX + posZ * posZ;

				// Don't create tiles beyond the generation range
				if (sqrDist < sqrDist0)
				{
					tile = GetTile(tx, tz, true);
					tile.CreateData(mGo, material);
					Interlocked.Increment(ref mLoading);
					tile.Generate();
					mIsReady = false;
				}
			}
		}

		// Unassociate the terrain from this channel
		visibleTiles = 0;

		for (int i = 0; i < mTiles.size; ++i)
		{
			Tile tile = mTiles.buffer[i];

			if (tile.isActive)
			{
				if (TNManager.IsInChannel(tile.channelID))
				{
					++visibleTiles;
				}
				else
				{
					mIsReady = false;

					// A channel join is only requested if one is not already pending for this
					// tile.
					if (!TNManager.IsJoiningChannel(tile.channelID))
					{
						TNManager.JoinChannel(tile.channelID, true, false);
						if (tile.geometryGO != null) tile.geometryGO.SetActive(true);
					}
				}

				// Merging waits until no tile is loading and no channel join is in progress.
				if (mLoading == 0 && tile.needsMerging && !TNManager.isJoiningChannel)
				{
					tile.MergingUpdate();
				}
			}
			else if (TNManager.IsInChannel(tile.channelID))
			{
				TNManager.LeaveChannel(tile.channelID);

				if (tile.geometryGO != null)
				{
					tile.geometryGO.SetActive(false);
				}
				mIsReady = false;
			}
		}
	}

	/// <summary>
	/// Flatten the procedural terrain under the specified world position.
	/// </summary>

	[System.Obsolete("Procedural terrain is no longer used")]
	static public void Flatten (Vector3 pos, float radius, float border)
	{
		Tile tile = GetTile(pos);

		if (tile != null)
		{
			Vector3 offset = tile.trans.position;
			pos.x -= offset.x;
			pos.z -= offset.z;

			if (tile != null && tile.terrain != null)
				FlattenTerrain(tile.terrain, pos, radius, border, tile.heightmap);
		}
	}

	/// <summary>
	/// Flatten the terrain in an area.
	/// </summary>

	static void FlattenTerrain (Terrain terrain, Vector3 center, float radius, float border,
		float[,] existingHeightmap = null, bool pow2 = false, bool flush = true)
	{
		TerrainData terrainData = terrain.terrainData;
		float terrainHeight = center.y;
		terrainHeight -= terrain.transform.position.y;
		terrainHeight /= terrainData.size.y;
		terrainHeight = Mathf.Clamp01(terrainHeight);

		int xRes = terrainData.heightmapWidth;
		int yRes = terrainData.heightmapHeight;

		float resolutionWidth = xRes - 1;
		float resolutionHeight = yRes - 1;

		float normalizedX = resolutionWidth / terrainData.size.x;
		float normalizedZ = resolutionHeight / terrainData.size.z;

		float min = Mathf.Min(normalizedX, normalizedZ);
		radius *= min;
		border *= min;

		float ratio = radius + border;
		int size = Mathf.RoundToInt(ratio * 2f);
		// The centre is given relative to the tile centre, so half the resolution is added to
		// reach heightmap indices.
		Vector2 offset = new Vector2(center.x * normalizedX - ratio + resolutionWidth * 0.5f, center.z * normalizedZ - ratio + resolutionHeight * 0.5f);

		int xBase = Mathf.RoundToInt(offset.x);
		int yBase = Mathf.RoundToInt(offset.y);

		int xAvail = size;
		int yAvail = size;

		// The region starts at index 1 or above, and whatever is cut off reduces the size.
		if (xBase < 1)
		{
			xAvail -= (1 - xBase);
			xBase = 1;
		}

		if (yBase < 1)
		{
			yAvail -= (1 - yBase);
			yBase = 1;
		}

		int xMax = xBase + xAvail;
		int yMax = yBase + yAvail;

		if ((xMax + 1) > xRes)
		{
			xBase -= (xMax + 1) - xRes;
		}

		if ((yMax + 1) > yRes)
		{
			yBase -= (yMax + 1) - yRes;
		}

		float[,] heights = terrainData.GetHeights(xBase, yBase, xAvail, yAvail);

		Vector2 r = new Vector2(ratio, ratio);
		bool linear = border > 0f;

		for (int y = 0; y < yAvail; ++y)
		{
			for (int x = 0; x < xAvail; ++x)
			{
				float currentHeight = heights[y, x];
				Vector2 vecPos = new Vector2(x, y);
				float dist = (vecPos - r).magnitude;
				// With a border, the blend rises linearly from the flattened height at radius to
				// the original at radius+border. Without one, the cut is hard.
				float factor = linear ? Mathf.Clamp01((dist - radius) / border) : (dist > radius ? 1f : 0f);

				if (pow2) factor *= factor;
				float finalHeight = Mathf.Lerp(terrainHeight, currentHeight, Mathf.Clamp01(factor));

				heights[y, x] = finalHeight;

				if (existingHeightmap != null)
					existingHeightmap[y + yBase, x + xBase] = finalHeight;
			}
		}

		terrainData.SetHeights(xBase, yBase, heights);
		if (flush) terrain.Flush();
	}

	/// <summary>
	/// Move the specified object to terrain it currently overlaps.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public void AddChild (GameObject go, bool checkAFO = true)
	{
		if (go)
		{
			// The missing instance is only logged. The lookup that follows returns null, so
			// nothing gets parented.
			if (instance == null) Debug.LogError("Procedural terrain is not present");
			Tile tile = GetTile(go.transform.position);

			if (tile != null)
			{
				go.transform.parent = tile.trans;

				if (checkAFO)
				{
					AffectedByFloatingOrigin afo = go.GetComponent<AffectedByFloatingOrigin>();
					if (afo != null) afo.enabled = false;
				}
			}
		}
	}

	/// <summary>
	/// Immediately move the specified object to the dynamic root.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public void RemoveChild (GameObject go, bool checkAFO = true)
	{
		if (go)
		{
			if (instance == null) Debug.LogError("Procedural terrain is not present");
			go.transform.parent = DynamicRoot.trans;

			if (checkAFO)
			{
				AffectedByFloatingOrigin afo = go.GetComponent<AffectedByFloatingOrigin>();
				if (afo != null) afo.enabled = true;
			}
		}
	}

	/// <summary>
	/// Add a static object that will be associated with its tile.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public void AddStaticObject (GameObject go, FactionEntity custom, ColorScheme.Type type, bool checkAFO = true)
	{
		if (instance == null) Debug.LogError("Procedural terrain is not present");

		if (go)
		{
			Tile tile = GetTile(go.transform.position);

			if (tile != null)
			{
				tile.AddStaticObject(go, custom, type, checkAFO);
			}
		}
	}

	[System.Obsolete("Do not use")]
	static public void UpdateStaticObject (GameObject go, FactionEntity custom, ColorScheme.Type type)
	{
		if (instance == null) Debug.LogError("Procedural terrain is not present");

		if (go)
		{
			Tile tile = GetTile(go.transform.position);
			if (tile != null) tile.UpdateStaticObject(go, custom, type);
		}
	}

	/// <summary>
	/// Remove the specified static object from its tile.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public void OnDestroyStaticObject (GameObject go)
	{
		if (instance == null) Debug.LogError("Procedural terrain is not present");
		Transform t = go.transform;
		Tile tile = GetTile(t.position);
		if (tile != null) tile.RemoveStaticObject(go);
	}

	/// <summary>
	/// Remove the specified static object from its tile.
	/// </summary>

	[System.Obsolete("Do not use")]
	static public void RemoveStaticObject (GameObject go, bool unparent = false)
	{
		if (instance == null) Debug.LogError("Procedural terrain is not present");
		Transform t = go.transform;
		Tile tile = GetTile(t.position);

		if (tile != null)
		{
			tile.RemoveStaticObject(go, unparent);
		}
		else if (unparent && go)
		{
			t.parent = DynamicRoot.trans;
			AffectedByFloatingOrigin afo = go.GetComponent<AffectedByFloatingOrigin>();
			if (afo != null) afo.enabled = true;
		}
	}
}

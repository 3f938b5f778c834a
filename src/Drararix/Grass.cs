using UnityEngine;
using TNet;
using System.Threading;

namespace Drararix
{
	/// <summary>
	/// Grass rendering, that provides invalidation and trampling functionality.
	/// </summary>

	public class Grass : MonoBehaviour
	{
		static public Grass instance;

		[Tooltip("Material used by the grass atlas")]
		public Material material;

		[Tooltip("Render to texture effects that draws the wind")]
		public RenderToTexture[] windRenderers;

		[Tooltip("List of possible prefabs that can be instantiated")]
		public Prefab[] prefabs;

		[Tooltip("Max distance for grass group creation. 64 means an area of 128x128 covered in grass.")]
		public float spawnDistance = 120f;

		[Tooltip("Number of groups per side. 16 groups means 16*16=256 grass tiles will be created.")]
		public int groupsPerSide = 12;

		[Tooltip("Number of grass instances per group size along the group's side. 22 means 22*22=484 grass instances per group. If each grass object is 12 vertices, that's 4808 verts per group.")]
		public int instancesPerGroup = 33;

		[Tooltip("Distance over which the grass will fade out")]
		public Vector2 fadeRange = new Vector2(22f, 120f);

		[Tooltip("Scale multiplier for tall grass")]
		public float tallMultiplier = 1.25f;

		[Tooltip("Whether the grass will be view culled")]
		public bool culling = true;

		[Tooltip("Grass invalidation mask for collider checks")]
		public LayerMask invalidationMask = 0;

		[Tooltip("Brightness multiplier")]
		public float brightness = 1.2f;

		[Tooltip("Brightness multiplier when SSAO is enabled")]
		public float brightnessSSAO = 1.2f;

		[System.NonSerialized] GameObject mGo;
		[System.NonSerialized] float mGroupSize;
		[System.NonSerialized] float mInstanceSize;
		[System.NonSerialized] Vector2D mPos;
		[System.NonSerialized] List<Group> mGroups = new List<Group>();
		[System.NonSerialized] System.Collections.Generic.HashSet<Group> mRequiresValidation = new System.Collections.Generic.HashSet<Group>();
		[System.NonSerialized] int mGrassFadeID = -1;
		[System.NonSerialized] int mGrassOriginID = -1;
		[System.NonSerialized] int mGrassHideID = -1;
		[System.NonSerialized] GameOptions.GrassType mGrassOption;
		[System.NonSerialized] Vector2 mTerrainHeight = new Vector2(-100f, 100f);
		[System.NonSerialized] Vector2 mGrassHeight = new Vector2(-100f, 100f);
		[System.NonSerialized] LibNoise.SimplexBillow mNoise;
		[System.NonSerialized] bool mIsLoading = false;
		[System.NonSerialized] int mGrassMask;
		[System.NonSerialized] bool mChanged = false;
		[System.NonSerialized] bool mGroupsChanged = false;
		[System.NonSerialized] bool mUpdateReflectivity = false;
		[System.NonSerialized] bool mRenGrass = false;
		[System.NonSerialized] List<Vector4> mHidePoints;
		[System.NonSerialized] int mBrightnessProp = -1;
		[System.NonSerialized] static List<IGrassHideMask> mMasks;
		[System.NonSerialized] int mWorkCount;
		Vector3 mLocalOrigin;
		[System.NonSerialized] float mTime;

		static public void AddHideMask (IGrassHideMask mask)
		{
			if (mMasks == null) mMasks = new List<IGrassHideMask>();
			mMasks.Add(mask);
		}

		static public void RemoveHideMask (IGrassHideMask mask)
		{
			if (mMasks != null) mMasks.Remove(mask);
		}

		/// <summary>
		/// Height range of where all grass-covered terrain starts and ends.
		/// </summary>

		public Vector2 visibleTerrainHeight { get { return mTerrainHeight; } set { mTerrainHeight = value; } }

		/// <summary>
		/// Height range of where all grass starts and ends.
		/// </summary>

		public Vector2 visibleGrassHeight { get { return mGrassHeight; } set { mGrassHeight = value; } }

		/// <summary>
		/// Grass layer mask.
		/// </summary>

		public int grassMask { get { return mGrassMask; } }

		/// <summary>
		/// Awake is called when the script instance is being loaded.
		/// </summary>

		void Awake ()
		{
			// Only one grass renderer is expected; the static Refresh and Invalidate entry points
			// all go through this reference and do nothing while it is null.
			instance = this;
			mGo = gameObject;
			FloatingOrigin.onPostReposition += OnReposition;
			// Single-bit mask for this object's layer, passed to the ocean for its reflection and
			// depth masks.
			mGrassMask = 1 << mGo.layer;
			mShutDown = false;
			mNoise = new LibNoise.SimplexBillow(WorldGenerator.configuration.seed + 123);
			mNoise.frequency = 0.03125;
			mNoise.octaves = 3;
			// Scales the billow output by the reciprocal of its range so the noise handed to biome
			// grass contribution is normalized.
			mNoise.multiplier = 1.0 / mNoise.range;
		}

		/// <summary>
		/// Start this instance.
		/// </summary>

		void Start ()
		{
			if (windRenderers != null)
			{
				mRenGrass = GameOptions.grassEffects;
				foreach (var wr in windRenderers) wr.enabled = mRenGrass;
			}
			else mRenGrass = false;
		}

		/// <summary>
		/// Automatically subscribe to the needed events.
		/// </summary>

		void OnEnable ()
		{
			FloatingOrigin.canRepositionCheck += CanChange;
			MeshTerrain.canChange += CanChange;
		}

		/// <summary>
		/// Unsubscribe from events.
		/// </summary>

		void OnDisable ()
		{
			FloatingOrigin.canRepositionCheck -= CanChange;
			MeshTerrain.canChange -= CanChange;
		}

		/// <summary>
		/// Centering the grass is a dangerous operation that should only be done when we're not busy doing things.
		/// </summary>

		void CanChange (ref bool can)
		{
			// Any group with a worker still running blocks repositioning or terrain changes,
			// because the worker reads group bounds and terrain heights off the main thread.
			for (int i = 0; i < mGroups.size; ++i)
			{
				var g = mGroups.buffer[i];
				if (g.workCount != 0)
				{
					can = false;
					break;
				}
			}
		}

		/// <summary>
		/// Update the position of each group.
		/// </summary>

		void OnReposition ()
		{
			for (int i = 0; i < mGroups.size; ++i)
			{
				var group = mGroups.buffer[i];
				group.UpdateTransform();
			}
		}

		/// <summary>
		/// Clean up shared objects.
		/// </summary>

		void OnDestroy ()
		{
			instance = null;
			mShutDown = true;
			Release();
			FloatingOrigin.onPostReposition -= OnReposition;
			mInvalidators.Clear();
			mAdded.Clear();
			mRemoved.Clear();
		}

		[ContextMenu("Do immediate validation")]
		void DoValidation ()
		{
			// Each queued group is re-trampled on a worker thread and only re-merged when
			// HideGrass reports a change. Both counters are raised before the worker starts so
			// LateUpdate and the invalidator lists stay frozen until the callback lowers them.
			foreach (var group in mRequiresValidation)
			{
				var grp = group;
				Interlocked.Increment(ref grp.workCount);
				Interlocked.Increment(ref mWorkCount);

				bool changed = false;

				WorkerThread.Create(
					delegate ()
					{
						changed = HideGrass(grp);
					},
					delegate ()
					{
						if (changed) FillGroup(grp);
						Interlocked.Decrement(ref grp.workCount);
						Interlocked.Decrement(ref mWorkCount);
					}, false);
			}
			// Clearing right after the loop is possible because each delegate captured its own
			// copy of the group.
			mRequiresValidation.Clear();
		}

		/// <summary>
		/// Reasons to prevent grass updating.
		/// </summary>

		static public bool canUpdate
		{
			get
			{
				// Grass must not rebuild while loading, joining a channel or while the terrain is
				// changing, since placement samples terrain height and biomes.
				if (UILoadingScreen.isVisible || TNManager.isJoiningChannel) return false;

				if (MeshTerrain.isChanging) return false;
				return true;
			}
		}

		/// <summary>
		/// Update removals.
		/// </summary>

		void UpdateRemoved ()
		{
			// Remove any of the invalidators as well
			for (int i = 0; i < mRemoved.size; ++i)
			{
				// Only the first invalidator with a matching id is removed; ids are kept unique by
				// Invalidate, which replaces an existing entry with the same id.
				for (int b = 0; b < mInvalidators.size; ++b)
				{
					if (mInvalidators.buffer[b].id == mRemoved.buffer[i])
					{
						// The area is queued for validation before removal so the grass under the
						// old footprint comes back.
						Refresh(ref mInvalidators.buffer[b], false);
						mInvalidators.RemoveAt(b);
						break;
					}
				}
			}
			mRemoved.Clear();
		}

		/// <summary>
		/// Update additions.
		/// </summary>

		void UpdateAdded ()
		{
			// Add or update any invalidators
			for (int i = 0; i < mAdded.size; ++i)
			{
				// The new footprint is queued before being stored. An existing id is overwritten
				// in place rather than duplicated.
				Refresh(ref mAdded.buffer[i], false);
				bool alreadyHad = false;

				for (int b = 0; b < mInvalidators.size; ++b)
				{
					if (mInvalidators.buffer[b].id == mAdded.buffer[i].id)
					{
						alreadyHad = true;
						mInvalidators.buffer[b] = mAdded.buffer[i];
						break;
					}
				}

				if (!alreadyHad) mInvalidators.Add(mAdded.buffer[i]);
			}

			mAdded.Clear();
		}

		/// <summary>
		/// Sort hide points from closest to farthest.
		/// </summary>

		int SortHidePoints (Vector4 a, Vector4 b)
		{
			// Note: I could use sqrMagnitude here, but it runs into overflow errors with very large (10k+) coordinates.
			var A = new Vector2(a.x - mLocalOrigin.x, a.z - mLocalOrigin.z);
			var B = new Vector2(b.x - mLocalOrigin.x, b.z - mLocalOrigin.z);

			// Distances are taken relative to the local origin so the squared values stay small
			// even when world coordinates are large.
			float bSqr = A.x * A.x + A.y * A.y;
			float cSqr = B.x * B.x + B.y * B.y;

			if (bSqr < cSqr) return -1;
			if (bSqr > cSqr) return 1;
			return 0;
		}

		/// <summary>
		/// Update the grass visibility in a more optimal manner.
		/// </summary>

		void LateUpdate ()
		{
			// The shared invalidator lists are only touched when no worker is running, because
			// HideGrass iterates them off the main thread.
			if (mWorkCount == 0 && !MeshTerrain.isWorking)
			{
				if (mRemoved.size != 0) UpdateRemoved();
				if (mAdded.size != 0) UpdateAdded();
				if (mRequiresValidation.Count > 0) DoValidation();
			}

			// Enable or disable the wind rendering effects
			if (windRenderers != null)
			{
				bool ren = GameOptions.grassEffects;

				if (mRenGrass != ren)
				{
					mRenGrass = ren;
					foreach (var wr in windRenderers) wr.enabled = mRenGrass;
				}
			}

			// Cache shader property IDs
			if (mGrassOriginID == -1) mGrassOriginID = Shader.PropertyToID("_GrassOrigin");
			if (mGrassHideID == -1) mGrassHideID = Shader.PropertyToID("_GrassHide");

			// Origin indicates the offset of the world we're trampling.
			mLocalOrigin = FloatingOrigin.localPosition;
			Shader.SetGlobalVector(mGrassOriginID, mLocalOrigin);

			// Update the grass mask for all water
			{
				if (mHidePoints == null) mHidePoints = new List<Vector4>();
				else mHidePoints.Clear();

				if (mMasks != null && mMasks.size != 0)
				{
					for (int i = 0; i < mMasks.size; ++i)
						mHidePoints.Add(mMasks.buffer[i].GetGrassMask());

					// Closest masks come first so the 16-slot shader array holds the nearest ones.
					mHidePoints.Sort(SortHidePoints);
				}
				else mHidePoints.Clear();

				Vector4 dummy = new Vector4(0f, 100f, 0f, 0f);
				// The shader array is padded to 16 entries with a filler point; a Unity global
				// vector array keeps the size it was first set with, so it is always sent at full
				// length.
				for (int i = mHidePoints.size; i < 16; ++i) mHidePoints.Add(dummy);
				Shader.SetGlobalVectorArray(mGrassHideID, mHidePoints.buffer);
			}

			if (UILoadingScreen.isVisible)
			{
				mIsLoading = true;
				return;
			}
			else mIsLoading = false;

			// While any worker is running, group positions and meshes are left alone so the async
			// callbacks find the state they expect.
			if (mWorkCount != 0) return;

			// Prevent updating under certain circumstances
			if (!canUpdate) return;

			// Don't show grass when terrain modification is active. At the same time, don't check for it being active as part of canUpdate,
			// because then we'd get unnecessary grass rebuilds every time the modifyer is enabled or disabled.
			GameOptions.GrassType grassType = TerrainModifierTool.isActive ? GameOptions.GrassType.None : GameOptions.grassType;

			// A change of grass quality releases every group, and the next pass rebuilds them from
			// scratch with the new setting.
			if (grassType != mGrassOption)
			{
				Release();
				mGrassOption = grassType;
			}

			float br = brightness;

			if (GameCamera.instance != null && GameCamera.instance.ssao != GameCamera.SSAOOption.None)
				br = brightnessSSAO;

			if (mBrightnessProp == -1)
				mBrightnessProp = Shader.PropertyToID("_Brightness");

			material.SetFloat(mBrightnessProp, br);

			// Update the water reflectivity if we're on schedule and don't currently have outside workers
			if (mUpdateReflectivity)
			{
				mUpdateReflectivity = false;
				UpdateWaterReflectivity();
			}

			// Variables from "closestView" used below to properly validate the groups and hide the ones not currently visible
			var t0 = new Vector2(float.MaxValue, float.MinValue);
			var t1 = new Vector2(float.MaxValue, float.MinValue);

			// Update the visibility and see what the grass covered terrain height range is
			for (int i = 0; i < mGroups.size; ++i)
			{
				var group = mGroups.buffer[i];
				if (!group.inRange) continue;

				bool viewGrass = mGrassOption != GameOptions.GrassType.None && group.instances.size > 0;
				group.SetVisibility(viewGrass, viewGrass, viewGrass && mGrassOption == GameOptions.GrassType.Tall);

				if (group.terrainHeight.x < t0.x) t0.x = group.terrainHeight.x;
				if (group.terrainHeight.y > t0.y) t0.y = group.terrainHeight.y;

				if (viewGrass)
				{
					if (group.grassHeight.x < t1.x) t1.x = group.grassHeight.x;
					if (group.grassHeight.y > t1.y) t1.y = group.grassHeight.y;
				}
			}

			// If the height is inverted, it means there is no grass to speak of
			if (t0.x == float.MaxValue) t0 = new Vector2(0f, 0f);
			if (t1.x == float.MaxValue) t1 = new Vector2(0f, 0f);

			// If we need to, change the values and notify everyone of it
			if (mChanged || mTerrainHeight != t0)
			{
				mChanged = false;
				mTerrainHeight = t0;
				mGrassHeight = t1;
				if (onChange != null) onChange();
			}

			// Calculate how big the group should end up being
			float sgDist = spawnDistance;

			// Group and instance sizes are fixed when the grid is first built. With spawnDistance
			// 120 and 12 groups per side, each group is 20 units and each instance cell is 20/33,
			// about 0.61.
			if (mGroups.size == 0)
			{
				// Ensure an even number of groups per side
				if (groupsPerSide < 2) groupsPerSide = 2;
				else if (groupsPerSide % 2 == 1) ++groupsPerSide;

				// Figure out the relevant values
				mGroupSize = (sgDist * 2f) / groupsPerSide;
				mInstanceSize = mGroupSize / instancesPerGroup;
			}

			double gsd2 = mGroupSize;

			// Calculate the current group
			var worldPos = FloatingOrigin.truePosition;
			// The camera is snapped to the group grid, so the layout only moves once the camera
			// crosses into another group cell.
			double posX = MathD.Round(worldPos.x / gsd2) * gsd2;
			double posY = MathD.Round(worldPos.z / gsd2) * gsd2;

			// If we're still in the same group position (within one grass's size) then we're done
			if (mGroups.size > 0 && mPos.x == posX && mPos.y == posY && !mGroupsChanged) return;
			mGroupsChanged = false;

			// Update relevant shader values
			UpdateShaderValues();

			// How far the camera has to move before we need to re-calculate everything
			double maxHalfDist = sgDist;

			// If we're out of range for grass to be interesting, release all groups
			if (System.Math.Abs(mPos.x - posX) > sgDist || System.Math.Abs(mPos.y - posY) > sgDist) Release();

			// Move the center point
			mPos.x = posX;
			mPos.y = posY;

			// Calculate the min-max bounds
			double xMin = mPos.x - gsd2;
			double xMax = mPos.x + gsd2;
			double yMin = mPos.y - gsd2;
			double yMax = mPos.y + gsd2;

			// Calculate relevant bounds and distances
			double rd = gsd2 * 0.5;
			double moveDist = maxHalfDist * 2;
			double dist2 = maxHalfDist * maxHalfDist;
			// An even groupsPerSide makes the grid span -gps2..gps2-1 cells around the center,
			// covering 2*spawnDistance per side.
			int gps2 = groupsPerSide / 2;

			if (mGroups.size == 0)
			{
				// Create a new group
				mChanged = true;

				// Prefab mesh data is resolved once per grid build, before any worker reads it
				// through PlaceGrass.
				for (int p = 0; p < prefabs.Length; ++p)
					prefabs[p].meshData = MergeMeshes.GetPrefabData(prefabs[p].mesh, true, false, true);

				int layer = mGo.layer;

				for (int y = -gps2; y < gps2; ++y)
				{
					double yc = mPos.y + y * gsd2;

					for (int x = -gps2; x < gps2; ++x)
					{
						double xc = mPos.x + x * gsd2;

						var gr = new Group();
						gr.center = new Vector2D(xc, yc);
						gr.min = new Vector2D(xc - rd, yc - rd);
						gr.max = new Vector2D(xc + rd, yc + rd);

						// Update the group's game object
						gr.go = NGUITools.AddChild(mGo, layer);
						// Groups start inactive; UpdateVBOs activates them once a mesh exists and
						// the group is in range.
						gr.go.SetActive(false);

						var gid = "Grass " + x + " " + y;
						gr.go.name = gid;
						gr.trans = gr.go.transform;
						gr.UpdateTransform();

						if (mGrassOption != GameOptions.GrassType.None)
						{
							// The mesh needs to be created first so it can be used to filter arrays below
							gr.mesh = new UnityEngine.Mesh();
							gr.mesh.name = gid;

							// Create a mesh filter and a mesh renderer
							var mf = gr.go.AddComponent<MeshFilter>();
							mf.sharedMesh = gr.mesh;

							gr.ren = gr.go.AddComponent<MeshRenderer>();
							gr.ren.sharedMaterial = material;

							// Only tall grass casts shadows
							gr.castShadows = (mGrassOption == GameOptions.GrassType.Tall);
							gr.ren.shadowCastingMode = (gr.castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off);
						}

						mGroups.Add(gr);
						RebuildGroup(gr);
						// RebuildGroup has already been queued for this new group, so the changed
						// flag is cleared.
						gr.changed = false;
					}
				}
			}
			else
			{
				// Recycle window: a group whose center lies farther than spawnDistance plus half a
				// group from the camera cell is wrapped by the full grid width to the other side.
				xMin = mPos.x - maxHalfDist - rd;
				xMax = mPos.x + maxHalfDist + rd;
				yMin = mPos.y - maxHalfDist - rd;
				yMax = mPos.y + maxHalfDist + rd;

				for (int i = 0; i < mGroups.size; ++i)
				{
					var group = mGroups.buffer[i];
					// Groups with a worker running are skipped; moving their bounds now would
					// conflict with the placement in progress.
					if (group.workCount != 0) continue;
					bool changed = group.changed;

					// Shift this group forward while it's behind
					while (group.center.x < xMin)
					{
						changed = true;
						group.min.x += moveDist;
						group.max.x += moveDist;
						group.center.x += moveDist;
					}

					// Shift this group backward while it's ahead
					while (group.center.x > xMax)
					{
						changed = true;
						group.min.x -= moveDist;
						group.max.x -= moveDist;
						group.center.x -= moveDist;
					}

					// Shift this group right while it's behind the terrain
					while (group.center.y < yMin)
					{
						changed = true;
						group.min.y += moveDist;
						group.max.y += moveDist;
						group.center.y += moveDist;
					}

					// Shift this group backward while it's ahead of the terrain
					while (group.center.y > yMax)
					{
						changed = true;
						group.min.y -= moveDist;
						group.max.y -= moveDist;
						group.center.y -= moveDist;
					}

					if (changed)
					{
						// Re-position the grass patch and re-create it
						group.UpdateTransform();
						RebuildGroup(group);
						group.changed = false;
						mChanged = true;

						// We need to rebuild the group before we can disable it
						if (group.inRangeAndActive)
						{
							group.inRangeAndActive = false;
							group.go.SetActive(false);
						}
						group.inRange = false;
					}
					else
					{
						// Only groups that are in range and whose merged mesh has triangles are
						// activated.
						group.inRange = GetSqrDistance(group.center.x - mPos.x, group.center.y - mPos.y) < dist2;

						bool newState = (group.inRange && group.merged != null && group.merged.tris != null && group.merged.tris.Length > 0);

						if (group.inRangeAndActive != newState)
						{
							group.inRangeAndActive = newState;
							group.go.SetActive(newState);
						}
					}
				}
			}
		}

		/// <summary>
		/// Update the shader values.
		/// </summary>

		void UpdateShaderValues ()
		{
			// Fading distances and direction vector
			if (mGrassFadeID == -1) mGrassFadeID = Shader.PropertyToID("_GrassFadeDistance");

			Vector2 fr = fadeRange;
			float dist = fr.y - fr.x;
			// Packed as (start, end, length, 1/length). With the default 22..120 this is (22, 120,
			// 98, about 0.0102). Equal x and y would divide by zero.
			Vector4 fade = new Vector4(fr.x, fr.y, dist, 1f / dist);
			Shader.SetGlobalVector(mGrassFadeID, fade);
		}

		/// <summary>
		/// Rebuild some values just in case changes were made.
		/// </summary>

		void OnApplicationFocus (bool focus)
		{
			if (focus) UpdateShaderValues();
		}

		/// <summary>
		/// Release all groups, making it easy to rebuild them from scratch.
		/// </summary>

		[ContextMenu("Release")]
		void Release ()
		{
			for (int i = 0; i < mGroups.size; ++i)
				Release(mGroups.buffer[i]);

			mGroups.Clear();
			// Pending invalidator changes are dropped as well, since the groups they target no
			// longer exist.
			mRequiresValidation.Clear();

			// Remove all references as well
			mAdded.Clear();
			mRemoved.Clear();
		}

		/// <summary>
		/// Free up the resources used by the specified group.
		/// </summary>

		void Release (Group group)
		{
			if (group.mesh)
			{
				Destroy(group.mesh);
				group.mesh = null;
			}

			if (group.go)
			{
				Destroy(group.go);
				group.go = null;
			}

			group.trans = null;
			group.inRange = false;
			group.inRangeAndActive = false;
		}

		/// <summary>
		/// (Re)construct the specified group with grass using fully async code.
		/// </summary>

		void RebuildGroup (Group group)
		{
			// Temporary trample marks belong to the old position; mTime is the cutoff HideGrass
			// uses to expire them.
			group.tempInvalidators.Clear();
			mTime = Time.time;
			// Both counters are raised before the worker starts and lowered only in the
			// main-thread callback, which keeps the main thread from touching this group in
			// between.
			Interlocked.Increment(ref group.workCount);
			Interlocked.Increment(ref mWorkCount);

			WorkerThread.Create(
				delegate ()
				{
					// Place the grass instances
					PlaceGrass(group);
					// With grass set to None the instance lists stay empty; placement still runs
					// to compute the group's height ranges.
					if (mGrassOption != GameOptions.GrassType.None)
						HideGrass(group);
				},
				delegate ()
				{
					// Only create the prefabs when they are used
					if (mGrassOption != GameOptions.GrassType.None)
					{
						// GameObject-spawned grass has been placed, start creating the prefabs
						FillGroup(group);
					}
					else
					{
						// No grass means no merged mesh; UpdateVBOs then deactivates the group.
						group.merged = null;
						UpdateVBOs(group);
						group.UpdateTransform();
					}

					Interlocked.Decrement(ref group.workCount);
					Interlocked.Decrement(ref mWorkCount);
				}, false);
		}

		/// <summary>
		/// Re-merge the group.
		/// </summary>

		void RemergeGroup (Group group)
		{
			if (group.instances.size == 0)
			{
				group.merged = null;
				UpdateVBOs(group);
				group.UpdateTransform();
				return;
			}

			// The counters are raised even when a merge is already running and this call returns
			// early, so each early return leaves one increment that is never lowered.
			Interlocked.Increment(ref group.workCount);
			Interlocked.Increment(ref mWorkCount);

			if (group.merging) return;
			group.merging = true;

			WorkerThread.Create(
				delegate ()
				{
					group.merged = MergeMeshes.ManualMerge(group.filtered, group.merged);
				},
				delegate ()
				{
					// The result is dropped if the renderer shut down, a load began, or the group
					// was released in the meantime.
					if (!mShutDown && !mIsLoading && group != null && group.trans && group.mesh)
					{
						// And the mesh is ready to be filled
						UpdateVBOs(group);
						group.UpdateTransform();
						mUpdateReflectivity = true;
					}

					if (group != null)
					{
						Interlocked.Decrement(ref group.workCount);
						Interlocked.Decrement(ref mWorkCount);
						group.merging = false;
					}
				}, false);
		}

		/// <summary>
		/// Run through all the relevant invalidators and hide the grass they "stepped" on.
		/// This should be run from a work thread.
		/// </summary>

		bool HideGrass (Group group)
		{
			bool changed = false;

			// Mark all grass as not being used
			for (int i = 0; i < group.filtered.size; ++i)
				group.filtered.buffer[i].used = false;

			// Recently invalidated grass
			if (group.tempInvalidators.size != 0)
			{
				lock (group.tempInvalidators)
				{
					for (int b = 0; b < group.tempInvalidators.size; ++b)
					{
						if (group.tempInvalidators.buffer[b].expiration < mTime)
						{
							// Expired entries are removed in place; the index steps back so the
							// next entry is not skipped.
							group.tempInvalidators.RemoveAt(b--);
						}
						else if (HideGrass(group, ref group.tempInvalidators.buffer[b], false))
						{
							changed = true;
						}
					}
				}
			}

			// NOTE: Because multiple FillGroup can happen at once, it's possible that a rebuild will happen
			// while we're rebuilding a group, causing a list to be "modified" at that point -- resulting
			// in the whole thing to die. Random crap like that.
			for (; ; )
			{
				try
				{
					for (int i = 0; i < mInvalidators.size; ++i)
					{
						if (HideGrass(group, ref mInvalidators.buffer[i], true))
							changed = true;
					}
					break;
				}
				catch (System.Exception) { }
			}

			// Any grass that was not marked as used needs to be brought back up
			for (int i = 0; i < group.filtered.size; ++i)
			{
				// Grass that was hidden before and is no longer covered is shown again, and that
				// counts as a change.
				if (!group.filtered.buffer[i].used && !group.filtered.buffer[i].enabled)
				{
					group.filtered.buffer[i].enabled = true;
					changed = true;
				}
			}
			return changed;
		}

		/// <summary>
		/// Hide the grass covered by the specified invalidator.
		/// </summary>

		bool HideGrass (Group group, ref Invalidator inv, bool checkGroup)
		{
			return HideGrass(group, ref inv, inv.radius * inv.radius, checkGroup);
		}

		/// <summary>
		/// Hide the grass covered by the specified invalidator.
		/// </summary>

		bool HideGrass (Group group, ref Invalidator inv, double rSqr, bool checkGroup)
		{
			bool changed = false;

			for (int b = 0; b < group.instances.size; ++b)
			{
				// checkGroup is only true for persistent invalidators. A broad bounds test rejects
				// invalidators that miss the group; it is evaluated for every instance.
				if (checkGroup && !Intersects(group, ref inv)) continue;

				var wp = group.instances.buffer[b].worldPos;

				// Check the distance first
				double dx = wp.x - inv.pos.x;
				double dz = wp.z - inv.pos.y;
				// A cheap radius test runs first. For rectangles the radius is the half-diagonal,
				// so the box test below only runs on points that might be inside.
				if (dx * dx + dz * dz > rSqr) continue;

				if (inv.type == Invalidator.Type.Rectangle)
				{
					// The offset is rotated into the rectangle's frame. A 0.25 margin on each side
					// also tramples grass just outside the edges.
					Vector3D localPos = (Vector3D)(inv.invRot * new Vector3((float)dx, 0f, (float)dz));
					if (localPos.x + 0.25 < -inv.extents.x) continue;
					if (localPos.x - 0.25 > inv.extents.x) continue;
					if (localPos.z + 0.25 < -inv.extents.y) continue;
					if (localPos.z - 0.25 > inv.extents.y) continue;
				}

				// The invalidator may do additional checks
				if (inv.custom != null && !inv.custom.ShouldRemoveGrass(wp.x, wp.y, wp.z)) continue;

				group.filtered.buffer[b].enabled = false;
				group.filtered.buffer[b].used = true;
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// Check to see if the specified invalidator intersects this group.
		/// </summary>

		bool Intersects (Group g, ref Invalidator inv)
		{
			// Axis-aligned square that bounds the invalidator radius, compared against the group's
			// min and max.
			double minX = inv.pos.x - inv.radius;
			double maxX = inv.pos.x + inv.radius;
			double minZ = inv.pos.y - inv.radius;
			double maxZ = inv.pos.y + inv.radius;

			if (g.min.x > maxX || g.max.x < minX ||
				g.min.y > maxZ || g.max.y < minZ) return false;
			return true;
		}

		/// <summary>
		/// Fill the group with actual prefabric instances. This is done only after trampling has occurred.
		/// </summary>

		void FillGroup (Group group)
		{
			// Merging is skipped during shutdown or loading; the groups are rebuilt later.
			if (mShutDown || mIsLoading) return;
			RemergeGroup(group);
		}

		/// <summary>
		/// Tell the Ceto ocean that it should be reflective or not.
		/// </summary>

		public void UpdateWaterReflectivity ()
		{
			var ocean = Ceto.Ocean.Instance;

			if (ocean != null)
			{
				// Grass reaches below zero height, so the ocean reflects it (only with full
				// reflections) and includes it in the depth mask. Otherwise the grass layer is
				// left out of both.
				if (mGrassHeight.x < 0f)
				{
					ocean.SetReflectionMask(mGrassMask, GameOptions.waterReflections == GameOptions.Reflections.Full);
					ocean.SetDepthMask(mGrassMask, true);
				}
				else
				{
					ocean.SetReflectionMask(mGrassMask, false);
					ocean.SetDepthMask(mGrassMask, false);
				}
			}
		}

		/// <summary>
		/// Place the grass meshes onto the specified group.
		/// </summary>

		void PlaceGrass (Group group)
		{
			// Free up used resources first
			if (group.instances == null) group.instances = new List<Inst>();
			group.filtered.Clear();
			group.instances.Clear();
			group.prefabRefs.Clear();
			group.grassHeight.x = float.MaxValue;
			group.grassHeight.y = float.MinValue;
			group.terrainHeight = group.grassHeight;

			// The seed comes from the group center, so the same cell always gets the same layout.
			RandomGenerator rgen = new RandomGenerator((uint)group.center.GetHashCode());

			// Each point is jittered by up to ±0.4 of an instance cell and inset by half a cell
			// from the group edge.
			double isd2 = mInstanceSize * 0.5;
			double range = mInstanceSize * 0.8;

			int grassPerSide = instancesPerGroup;
			// Lerp parameter step between grid rows; instancesPerGroup must be at least 2 or this
			// divides by zero.
			double step = 1.0 / (grassPerSide - 1);

			int prefabCount = prefabs.Length;

			double minX = group.min.x + isd2;
			double maxX = group.max.x - isd2;
			double minZ = group.min.y + isd2;
			double maxZ = group.max.y - isd2;

			Vector3 up = Vector3.up;
			float v = (mGrassOption == GameOptions.GrassType.Tall) ? tallMultiplier : 1f;

			float[] weights = new float[prefabCount];
			Quaternion rot = Quaternion.identity;
			float y = 0f;
			int pref = 0;

			for (int z = 0; z < grassPerSide; ++z)
			{
				double zc = MathD.Lerp(minZ, maxZ, step * z);

				for (int x = 0; x < grassPerSide; ++x)
				{
					if (mShutDown || mIsLoading) return;

					double xc = MathD.Lerp(minX, maxX, step * x) + (rgen.GenerateDouble() - 0.5) * range;
					double zr = zc + (rgen.GenerateDouble() - 0.5) * range;
					float r = rgen.GenerateFloat();
					float s = rgen.GenerateFloat() * v;
					float hide = rgen.GenerateFloat();
					Vector3 terrainNorm;

					if (MeshTerrain.isValid)
					{
						y = (float)MeshTerrain.SampleHeight(xc, zr, out terrainNorm);
						// Slopes are skipped when the normal's up component is below 0.85, which
						// is steeper than about 32 degrees.
						if (Vector3.Dot(up, terrainNorm) < 0.85f) continue;

						if (y < group.terrainHeight.x) group.terrainHeight.x = y;
						if (y > group.terrainHeight.y) group.terrainHeight.y = y;

						// Filter out any biomes that don't like having grass on top of them
						var bios = MeshTerrain.SampleBiomes(xc, zr);
						bios.ApplyThreshold(0.2f, false);
						// Height is scaled by 0.75 before being passed to the biome grass query.
						if (!bios.GetGrassContribution(weights, xc, zr, y * 0.75f, mNoise)) continue;

						// Figure out which grass to pick based on the random weight
						for (pref = 0; pref < prefabCount; ++pref)
						{
							float w = weights[pref];
							if (pref + 1 == prefabCount && hide >= w) { pref = -1; break; }
							if (hide < w) break;
							hide -= w;
						}

						// The point has been filtered out by the biomes -- not time for grass
						if (pref == -1) continue;
					}
					else
					{
						// Without valid terrain every point gets prefab 0 on flat ground at height
						// zero.
						terrainNorm = up;
						pref = 0;
						y = 0f;
					}

					if (y < group.grassHeight.x) group.grassHeight.x = y;
					if (y > group.grassHeight.y) group.grassHeight.y = y;

					// The invalidators create invisible grass instances as opposed to ones that are actually visible
					if (mGrassOption != GameOptions.GrassType.None)
					{
						rot = Quaternion.Euler(0f, r * 360f, 0f);

						// Create a grass instance
						int ind = group.instances.Expand();
						var inst = group.instances.buffer[ind];

						var prefab = prefabs[pref];
						var sc = prefab.scale;

						inst.worldPos.x = xc;
						inst.worldPos.y = y;
						inst.worldPos.z = zr;

						inst.localPos.x = (float)(xc - group.center.x);
						inst.localPos.y = y;
						inst.localPos.z = (float)(zr - group.center.y);

						// The random yaw is applied first, then tilted onto the terrain normal.
						inst.rot = QuaternionD.Normalize(Quaternion.FromToRotation(up, terrainNorm) * rot);
						// Scale is lerped between prefab scale.x and scale.y by the random value,
						// then multiplied by the tall factor.
						inst.scale = (sc.x + s * (sc.y - sc.x)) * v;

						// Let's store the result
						group.instances.buffer[ind] = inst;

						// Create an associated instance
						ind = group.filtered.Expand();
						var fltr = group.filtered.buffer[ind];
						// Filtered entries are reused from earlier rebuilds where the buffer still
						// holds them, which saves allocations. Index b must match the instance
						// index, because HideGrass toggles filtered[b] for instances[b].
						if (fltr == null) fltr = new MergeMeshes.ObjectInstance();
						else fltr.enabled = true;
						fltr.matrix = Matrix4x4.TRS(inst.localPos, inst.rot, new Vector3(inst.scale, inst.scale, inst.scale));
						fltr.prefabMeshData = prefab.meshData;
						group.filtered.buffer[ind] = fltr;
					}
				}
			}
		}

		/// <summary>
		/// Update the VBOs of the specified group.
		/// </summary>

		void UpdateVBOs (Group group)
		{
			// Update the visibility
			double dist = spawnDistance * spawnDistance;
			// In range here means within spawnDistance of the camera cell center.
			group.inRange = GetSqrDistance(group.center.x - mPos.x, group.center.y - mPos.y) < dist;

			if (group.merged != null && group.merged.verts != null && group.merged.verts.Length > 0)
			{
				if (!group.mesh)
				{
					Debug.LogError("Grass mesh is missing", group.go);
					return;
				}

				// Clear the mesh first, don't wait for GC
				group.mesh.Clear();

				// Fill the mesh with the new data
				group.mesh.vertices = group.merged.verts;
				group.mesh.colors32 = group.merged.cols;
				group.mesh.uv = group.merged.uv0;
				group.mesh.uv2 = group.merged.uv1;
				group.mesh.normals = group.merged.norms;
				group.mesh.tangents = group.merged.tans;
				group.mesh.SetTriangles(group.merged.tris, 0, false);
				group.mesh.bounds = group.merged.bounds;

				if (group.inRange)
				{
					if (group.inRangeAndActive != group.inRange)
					{
						group.inRangeAndActive = true;
						group.go.SetActive(true);
					}
				}
				else if (group.inRangeAndActive && !group.inRange)
				{
					group.inView = false;
					group.ren.enabled = false;
					group.inRangeAndActive = false;
					group.go.SetActive(false);
				}
			}
			else if (group.inRangeAndActive)
			{
				group.inView = false;
				if (group.ren) group.ren.enabled = false;
				group.inRangeAndActive = false;
				group.go.SetActive(false);
			}
		}

		/// <summary>
		/// Calculate the square distance between the two points. It's much faster than calculating the actual distance.
		/// </summary>

		static float GetSqrDistance (float a, float b) { return a * a + b * b; }
		static double GetSqrDistance (double a, double b) { return a * a + b * b; }

		/// <summary>
		/// Callback fired at runtime whenever grass gets updated.
		/// </summary>

		public delegate void OnChange ();
		static public OnChange onChange;

		/// <summary>
		/// Equivalent of Refresh(), except it allows for a generic circle instead of a Unity rect.
		/// </summary>

		static public void Refresh (Vector3 pos, float radius)
		{
			if (UILoadingScreen.isVisible) return;
			Invalidator inv = new Invalidator();
			inv.type = Invalidator.Type.Circle;
			// Local positions are turned into world space with the floating origin offset, and the
			// invalidator works in world XZ.
			inv.pos.x = pos.x + FloatingOrigin.positionOffset.x;
			inv.pos.y = pos.z + FloatingOrigin.positionOffset.z;
			inv.radius = radius;
			Refresh(ref inv);
		}

		/// <summary>
		/// Equivalent of Refresh(), except it allows for a generic circle instead of a Unity rect.
		/// </summary>

		static public void Refresh (Vector3D pos, float radius)
		{
			if (UILoadingScreen.isVisible) return;
			Invalidator inv = new Invalidator();
			inv.type = Invalidator.Type.Circle;
			inv.pos.x = pos.x;
			inv.pos.y = pos.z;
			inv.radius = radius;
			Refresh(ref inv);
		}

		/// <summary>
		/// Refresh the area around the specified rectangle.
		/// </summary>

		static public void Refresh (Vector3D pos, float width, float height, Quaternion rot)
		{
			if (UILoadingScreen.isVisible) return;
			Invalidator inv = new Invalidator();
			inv.type = Invalidator.Type.Rectangle;
			inv.pos.x = pos.x;
			inv.pos.y = pos.z;
			inv.extents.x = width * 0.5;
			inv.extents.y = height * 0.5;
			// The radius is the half-diagonal of the rectangle, so the circle test covers the
			// whole rotated box.
			inv.radius = inv.extents.magnitude;
			inv.invRot = Quaternion.Inverse(rot);
			Refresh(ref inv);
		}

		/// <summary>
		/// Refresh the area around the specified rectangle.
		/// </summary>

		static public void Refresh (Vector3D pos, float width, float height, Quaternion rot, Quaternion invRot)
		{
			if (UILoadingScreen.isVisible) return;
			Invalidator inv = new Invalidator();
			inv.type = Invalidator.Type.Rectangle;
			inv.pos.x = pos.x;
			inv.pos.y = pos.z;
			inv.extents.x = width * 0.5;
			inv.extents.y = height * 0.5;
			inv.radius = inv.extents.magnitude;
			inv.invRot = invRot;
			Refresh(ref inv);
		}

		/// <summary>
		/// Refresh any grass that happens to be within the specified rectangle.
		/// </summary>

		static void Refresh (ref Invalidator rect, bool checkHeight = false)
		{
			if (instance != null)
			{
				if (UILoadingScreen.isVisible) return;

				double minX = rect.pos.x - rect.radius;
				double maxX = rect.pos.x + rect.radius;
				double minZ = rect.pos.y - rect.radius;
				double maxZ = rect.pos.y + rect.radius;

				for (int i = 0; i < instance.mGroups.size; ++i)
				{
					var group = instance.mGroups.buffer[i];

					// If there is no overlap, move on
					if (group.min.x > maxX || group.max.x < minX ||
						group.min.y > maxZ || group.max.y < minZ) continue;

					// checkHeight forces a full re-placement on the next LateUpdate. Otherwise the
					// group is only queued for a re-trample.
					if (checkHeight)
					{
						group.changed = true;
						instance.mGroupsChanged = true;
					}
					else if (!instance.mRequiresValidation.Contains(group))
					{
						instance.mRequiresValidation.Add(group);
						GrassColorMask.MarkAsChanged();
					}
				}
			}
		}

		/// <summary>
		/// Refresh any grass that happens to be within the specified rectangle.
		/// </summary>

		static void RefreshEx (ref Invalidator rect, bool checkHeight = false)
		{
			if (instance != null)
			{
				if (UILoadingScreen.isVisible) return;

				double minX = rect.pos.x - rect.radius;
				double maxX = rect.pos.x + rect.radius;
				double minZ = rect.pos.y - rect.radius;
				double maxZ = rect.pos.y + rect.radius;
				// Temporary marks live for 10 seconds from now and are dropped by HideGrass when
				// the rebuild time passes them.
				float exp = Time.time + 10f;

				for (int i = 0; i < instance.mGroups.size; ++i)
				{
					var group = instance.mGroups.buffer[i];

					// If there is no overlap, move on
					if (group.min.x > maxX || group.max.x < minX ||
						group.min.y > maxZ || group.max.y < minZ) continue;

					// Locked because worker threads read and prune this list in HideGrass.
					lock (group.tempInvalidators)
					{
						rect.expiration = exp;
						group.tempInvalidators.Add(rect);
					}

					if (checkHeight)
					{
						group.changed = true;
						instance.mGroupsChanged = true;
					}
					else if (!instance.mRequiresValidation.Contains(group))
					{
						instance.mRequiresValidation.Add(group);
						GrassColorMask.MarkAsChanged();
					}
				}
			}
		}

		/// <summary>
		/// Invalidate the specified invalidator's position.
		/// </summary>

		static public void Invalidate (int id)
		{
			if (instance != null)
			{
				for (int i = 0; i < mInvalidators.size; ++i)
				{
					if (mInvalidators.buffer[i].id == id)
					{
						Refresh(ref mInvalidators.buffer[i]);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Adding an invalidator will make the grass wither around it. If an ID of zero is specified it
		/// will only update the group as opposed to adding an invalidator list.
		/// </summary>

		static public void Invalidate (Vector3 pos, float radius, int id = 0)
		{
			Invalidate(FloatingOrigin.positionOffset.x + pos.x, FloatingOrigin.positionOffset.z + pos.z, radius, id);
		}

		/// <summary>
		/// Adding an invalidator will make the grass wither around it. If an ID of zero is specified it
		/// will only update the group as opposed to adding an invalidator list.
		/// </summary>

		static public void Invalidate (Vector3D pos, float radius, int id = 0)
		{
			Invalidate(pos.x, pos.z, radius, id);
		}

		static public void Invalidate (double x, double z, float radius, int id = 0)
		{
			Invalidator inv = new Invalidator();
			inv.id = id;
			inv.type = Invalidator.Type.Circle;
			inv.pos.x = x;
			inv.pos.y = z;
			inv.radius = radius;
			Invalidate(ref inv);
		}

		public static void Invalidate (Vector3 pos, float width, float height, Quaternion rot, int id = 0)
		{
			Invalidate(FloatingOrigin.positionOffset.x + pos.x, FloatingOrigin.positionOffset.z + pos.z, (double)width, (double)height, rot, id);
		}

		public static void Invalidate (Vector3D pos, float width, float height, Quaternion rot, int id = 0)
		{
			Invalidate(pos.x, pos.z, (double)width, (double)height, rot, id);
		}

		public static void Invalidate (Vector3D pos, float width, float height, Quaternion rot, Quaternion invRot, int id = 0)
		{
			Invalidator inv = new Invalidator();
			inv.id = id;
			inv.type = Invalidator.Type.Rectangle;
			inv.pos.x = pos.x;
			inv.pos.y = pos.z;
			inv.extents.x = width * 0.5;
			inv.extents.y = height * 0.5;
			inv.radius = inv.extents.magnitude;
			inv.invRot = invRot;
			Invalidate(ref inv);
		}

		static public void Invalidate (double x, double z, double width, double height, Quaternion rot, int id = 0)
		{
			Invalidator inv = new Invalidator();
			inv.id = id;
			inv.type = Invalidator.Type.Rectangle;
			inv.pos.x = x;
			inv.pos.y = z;
			inv.extents.x = width * 0.5;
			inv.extents.y = height * 0.5;
			// Adds 0.25 to the radius to match the 0.25 edge margin of the rectangle test in
			// HideGrass.
			inv.radius = inv.extents.magnitude + 0.25;
			inv.invRot = Quaternion.Inverse(rot);
			Invalidate(ref inv);
		}

		static public void Invalidate (double x, double z, double width, double height, CustomInvalidator custom, int id = 0)
		{
			Invalidator inv = new Invalidator();
			inv.id = id;
			inv.type = Invalidator.Type.Rectangle;
			inv.pos.x = x;
			inv.pos.y = z;
			inv.extents.x = width * 0.5;
			inv.extents.y = height * 0.5;
			inv.radius = inv.extents.magnitude + 0.25;
			inv.invRot = Quaternion.identity;
			inv.custom = custom;
			Invalidate(ref inv);
		}

		/// <summary>
		/// Static function used to invalidate the local grass in a safe manner.
		/// </summary>

		static void Invalidate (ref Invalidator rect)
		{
			// Id 0 makes a temporary mark with no persistent entry. A nonzero id is upserted, so
			// one persistent invalidator exists per id.
			if (rect.id != 0)
			{
				// While workers run, changes wait in mAdded and are merged by UpdateAdded once the
				// renderer is idle.
				if (instance == null || instance.mWorkCount == 0)
				{
					// List is idle, safe to update this item
					for (int i = 0; i < mInvalidators.size; ++i)
					{
						if (mInvalidators.buffer[i].id == rect.id)
						{
							mInvalidators.buffer[i] = rect;
							Refresh(ref rect);
							return;
						}
					}

					// This is a new invalidator (so a new bob, bandit, etc)
					mInvalidators.Add(rect);
					Refresh(ref rect);
				}
				else
				{
					for (int i = 0; i < mAdded.size; ++i)
					{
						if (mAdded.buffer[i].id == rect.id)
						{
							mAdded.buffer[i] = rect;
							return;
						}
					}
					mAdded.Add(rect);
				}
			}
			else
			{
				RefreshEx(ref rect);
			}
		}

		/// <summary>
		/// Remove all invalidators that have been associated with the specified remove ID.
		/// </summary>

		static public void RemoveInvalidators (int id, bool rebuild = false)
		{
			// Id 0 marks are temporary and never stored, so there is nothing to remove.
			if (id == 0) return;

			if (instance == null)
			{
				for (int b = 0; b < mInvalidators.size; ++b)
				{
					if (mInvalidators.buffer[b].id == id)
					{
						Refresh(ref mInvalidators.buffer[b], rebuild);
						mInvalidators.RemoveAt(b);
						return;
					}
				}
			}
			else if (instance.mWorkCount == 0)
			{
				for (int b = 0; b < mInvalidators.size; ++b)
				{
					if (mInvalidators.buffer[b].id == id)
					{
						Refresh(ref mInvalidators.buffer[b], rebuild);
						mInvalidators.RemoveAt(b);
						return;
					}
				}

				// This invalidator wasn't yet added
				for (int b = 0; b < mAdded.size; ++b)
				{
					if (mAdded.buffer[b].id == id)
					{
						mAdded.RemoveAt(b);
						return;
					}
				}
			}
			else
			{
				for (int b = 0; b < mAdded.size; ++b)
				{
					if (mAdded.buffer[b].id == id)
					{
						mAdded.RemoveAt(b);
						return;
					}
				}
				mRemoved.Add(id, true);
			}
		}

		/// <summary>
		/// These lists are static so invalidators registered while no renderer exists are kept for
		/// the next one.
		/// </summary>
		[System.NonSerialized] static List<Invalidator> mInvalidators = new List<Invalidator>();
		[System.NonSerialized] static List<Invalidator> mAdded = new List<Invalidator>();
		[System.NonSerialized] static List<int> mRemoved = new List<int>();
		static bool mShutDown = false;

		/// <summary>
		/// Every group has a set of grass meshes.
		/// This reduces the number of GameObjects needed, which is a big performance win.
		/// </summary>

		class Group
		{
			public Mesh mesh;
			public GameObject go;
			public Transform trans;
			public Renderer ren;
			/// <summary>
			/// Number of pending async jobs on this group, changed with Interlocked. Nonzero blocks
			/// repositioning and recycling.
			/// </summary>
			public int workCount;
			public bool merging = false;
			public bool inRange = false;
			public bool inRangeAndActive = false;
			public bool changed = false;
			public Vector2D center;
			public Vector2D min;
			public Vector2D max;
			public List<Inst> instances = new List<Inst>();
			public List<MergeMeshes.ObjectInstance> filtered = new List<MergeMeshes.ObjectInstance>();
			public List<Prefab> prefabRefs = new List<Prefab>();
			public Vector2 grassHeight;
			public Vector2 terrainHeight;
			public MergeMeshes.MeshData merged;
			public bool inView = false;
			public bool validBounds = false;
			public bool receiveShadows = true;
			public bool castShadows = true;
			public List<Invalidator> tempInvalidators = new List<Invalidator>();

			public void UpdateTransform ()
			{
				validBounds = false;
				// The floating origin offset is subtracted so the group stays at the same world
				// spot after the origin shifts.
				if (trans) trans.position = new Vector3(
					(float)(center.x - FloatingOrigin.positionOffset.x), 0f,
					(float)(center.y - FloatingOrigin.positionOffset.z));
			}

			public bool SetVisibility (bool inView = false, bool receiveShadows = true, bool castShadows = false)
			{
				bool changed = false;

				// An empty group is always hidden, whatever the caller asks for.
				if (instances.size == 0)
				{
					validBounds = false;

					if (this.inView)
					{
						this.inView = false;
						if (ren != null) ren.enabled = false;
						changed = true;
					}
				}
				else if (ren != null)
				{
					if (this.inView != inView)
					{
						this.inView = inView;
						ren.enabled = inView;
						changed = true;
					}

					if (this.receiveShadows != receiveShadows)
					{
						this.receiveShadows = receiveShadows;
						ren.receiveShadows = receiveShadows;
					}

					if (this.castShadows != castShadows)
					{
						this.castShadows = castShadows;
						ren.shadowCastingMode = (castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off);
					}
				}
				return changed;
			}
		}

		/// <summary>
		/// Custom invalidator functionality.
		/// </summary>

		public interface CustomInvalidator
		{
			bool ShouldRemoveGrass (double x, double y, double z);
		}

		/// <summary>
		/// Grass instance.
		/// </summary>

		private struct Inst
		{
			public Vector3 localPos;
			public Vector3D worldPos;
			public Quaternion rot;
			public float scale;
		}

		/// <summary>
		/// Struct representing a rectangle that may or may not be rotated.
		/// </summary>

		private struct Invalidator
		{
			public enum Type { Circle, Rectangle }

			public int id;
			public Vector2D pos;
			public double radius;
			public Vector2D extents;
			public Quaternion invRot;
			public Type type;
			public float expiration;
			public CustomInvalidator custom;
		}

		/// <summary>
		/// Prefab that is placed onto the terrain as grass.
		/// </summary>

		[System.Serializable]
		public struct Prefab
		{
			public Mesh mesh;
			public Vector2 scale;

			[Range(0f, 1f)]
			[Tooltip("0 = not affected by terrain normal, 1 = fully affected by terrain normal")]
			public float normalEffect;

			[Tooltip("Vertical height offset for the placed mesh applied based on the normal when placed (to sink the mesh into the ground on slopes)")]
			public float heightOffset;

			[System.NonSerialized] public MergeMeshes.PrefabMeshData meshData;
		}
	}
}

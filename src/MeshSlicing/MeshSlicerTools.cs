using System;
using System.Collections.Generic;
using UnityEngine;
using Vector3D = TNet.Vector3D;
using WorkerThread = TNet.WorkerThread;

namespace MeshSlicing
{
	/// <summary>
	/// Utility functions for mesh slicing.
	/// </summary>

	public static class MeshSlicerTools
	{
		/// <summary>
		/// Default settings used when none were provided and the object has no MeshSlicerSettings script.
		/// </summary>

		[NonSerialized] static Settings mDummy = new Settings();

		/// <summary>
		/// Slicing-specific object description used during the collection stage.
		/// </summary>

		class SliceableObject
		{
			public GameObject go;
			public Mesh mesh;
			public Material mat;
			public Vector3 center;
			public float size = 1f;
		}

		/// <summary>
		/// Slice the specified object using the MeshSlicerSettings located on the target object, or the default ones.
		/// </summary>

		static public void Slice (this GameObject obj, Action onSlicingFinished)
		{
			var m = obj.GetComponent<MeshSlicerSettings>();
			var set = (m != null) ? m.settings : new Settings();
			Slice(obj, onSlicingFinished, set);
		}

		/// <summary>
		/// Slice the specified object using the provided settings and post-slicing callback.
		/// </summary>

		static public void Slice (this GameObject obj, Action onSlicingFinished, Settings settings)
		{
			if (settings == null) settings = new Settings();
			settings.onSlicingFinished = onSlicingFinished;
			Slice(obj, settings);
		}

		/// <summary>
		/// Slice the specified object, optionally using the provided settings.
		/// </summary>

		static public void Slice (this GameObject obj, Settings settings = null)
		{
			if (settings == null)
			{
				var m = obj.GetComponent<MeshSlicerSettings>();
				settings = (m != null) ? m.settings : mDummy;
			}

			MeshSlicer slicer = new MeshSlicer();
			int layer = !string.IsNullOrEmpty(settings.layerName) ? LayerMask.NameToLayer(settings.layerName) : obj.layer;
			var meshes = CollectSliceableMeshes(obj, (settings != null) ? settings.fragments : 20);
			if (meshes.Count == 0) return;

			// Baked skinned meshes live on hidden objects outside the hierarchy; remember them for cleanup.
			var helperObjs = new List<GameObject>();
			var helperMeshes = new List<Mesh>();

			for (int i = 0, imax = meshes.Count; i < imax; ++i)
			{
				var mi = meshes[i];
				if (mi.original != null && !mi.original.IsChildOf(obj.transform))
				{
					helperObjs.Add(mi.original.gameObject);
					helperMeshes.Add(mi.mesh);
				}
			}

			var rb = obj.GetComponent<Rigidbody>();
			// With no Rigidbody the object counts as mass 1, split among fragments by their share
			// of the total size.
			double mass = (rb != null) ? rb.mass : 1.0;
			int meshOffset = 0;
			double totalSize = 0.0;
			var fragments = new List<Fragment>();
			var rg = new RandomGenerator((uint)settings.seed);

			// Ensure that these parameters are always valid, ignoring the inspector data
			settings.autoDestruct = Mathf.Max(0f, settings.autoDestruct);
			settings.fadeOutTime = Mathf.Max(0f, settings.fadeOutTime);

			// The first delegate does the slicing work; the second spawns fragments and is called
			// again until it returns true, so all state it keeps across calls lives in these
			// captured locals.
			WorkerThread.CreateMultiStageCompletion(delegate ()
			{
				if (settings.sliceOffBottom != 0f)
					SliceOffBottom(slicer, meshes, settings);

				if (settings.detachIslands == Settings.Detach.PreSlicing ||
					settings.detachIslands == Settings.Detach.Always)
					meshes = IsolateMeshIslands(meshes, settings.debug);

				if (settings.fragments > 1)
				{
					bool convex = SliceMeshes(slicer, meshes, settings, rg);

					// Calculate the sizes
					for (int i = 0, imax = meshes.Count; i < imax; i++)
					{
						var mesh = meshes[i];
						// Pieces produced by the slicer start with size 0 and get the diagonal of
						// their vertex bounds here.
						if (mesh.size == 0.0) mesh.size = CalculateSize(mesh.vertsD);
					}

					// Convex meshes encased in planes could theoretically end up being separated by the slicer
					if (convex && settings.fragments > 1)
					{
						if (settings.detachIslands == Settings.Detach.PostSlicing ||
							settings.detachIslands == Settings.Detach.Always)
							meshes = IsolateMeshIslands(meshes, settings.debug);
					}
				}

				for (int i = 0, imax = meshes.Count; i < imax; ++i)
				{
					var mesh = meshes[i];
					double size = mesh.size;

					// Pieces below minFragSize are dropped before the flatness test, so they never
					// add to totalSize.
					if (size < settings.minFragSize)
					{
						// Decrementing both i and imax keeps the walk in step after RemoveAt
						// shifts later items down.
						meshes.RemoveAt(i--);
						imax--;
						continue;
					}
					else
					{
						var verts = mesh.vertsD;
						int vc = verts.Length;
						if (vc < 3)
						{
							meshes.RemoveAt(i--);
							imax--;
							continue;
						}

						bool isFlat = false;
						// The plane through the first three vertices is the reference for the
						// flatness test.
						var pl = new Plane(verts[0], verts[1], verts[2]);

						for (int v = 3; v < vc; ++v)
						{
							// A vertex more than 0.02 off this plane sets isFlat to true; pieces
							// where no vertex does are removed below.
							if (pl.GetSide(verts[v], 0.02) != 0)
							{
								isFlat = true;
								break;
							}
						}

						if (!isFlat)
						{
							meshes.RemoveAt(i--);
							imax--;
							continue;
						}
						totalSize += size;
					}
				}
			}
			,
			delegate()
			{
				int objectCount = meshes.Count;

				// meshOffset persists across calls, so a frame that runs out of time resumes at
				// the next mesh.
				for (; meshOffset < objectCount; )
				{
					var mesh = meshes[meshOffset++];
					if (mesh == null) continue;

					var f = Fragment.Create(mesh, settings.meshColliders, settings.material);
					if (f == null || !f.go) continue;
					// With totalSize 0 each piece gets a share of 0.001; for example sizes 2 and 6
					// give shares 0.25 and 0.75.
					double percent = totalSize > 0f ? mesh.size / totalSize : 0.001;

					// Mass never goes below 0.1; for example mass 10 with share 0.25 gives 2.5.
					f.rb.mass = Mathf.Max(0.1f, (float)(mass * percent));
					f.rb.useGravity = settings.gravity;
					f.go.layer = layer;

					if (settings.autoDestruct > 0f || settings.fadeOutTime > 0f)
					{
						// Larger pieces fade longer: fadeOutTime 2 with share 0.5 gives 3 seconds
						// before the random 0.85 to 1.15 scaling.
						float mult = (float)(settings.fadeOutTime * (1.0 + percent));

						if (settings.autoDestruct > 0f)
						{
							f.DestroySelf(settings.autoDestruct + rg.value * 3f, mult * rg.Range(0.85f, 1.15f));
						}
						else
						{
							f.DestroySelf(0f, mult * rg.Range(0.85f, 1.15f));
						}
					}
					fragments.Add(f);
					// Stops spawning when the frame budget is used up; the remaining meshes are
					// handled on the next call.
					if (WorkerThread.frameTimeExceeded) break;
				}

				// All meshes have been processed
				if (meshOffset == meshes.Count)
				{
					Vector3 v0, v1;

					// A kinematic or absent body passes on no motion.
					if (rb && !rb.isKinematic)
					{
						v0 = rb.velocity;
						v1 = rb.angularVelocity;
					}
					else
					{
						v0 = Vector3.zero;
						v1 = Vector3.zero;
					}

					for (int i = 0, imax = fragments.Count; i < imax; ++i)
					{
						var f = fragments[i];

						if (f != null && f.go != null)
						{
							f.go.SetActive(true);

							if (settings.debug)
							{
								f.rb.isKinematic = true;
								// In debug mode pieces are frozen and pushed a quarter of the way
								// toward their bounds centre.
								f.trans.position += (f.meshRenderer.bounds.center - f.trans.position) * 0.25f;
							}
							else
							{
								f.rb.isKinematic = false;
								f.rb.velocity = v0;
								f.rb.angularVelocity = v1;
							}
							if (settings.onSetFragment != null) settings.onSetFragment(f);
						}
					}

					// Slicing has finished
					if (settings.onSlicingFinished != null) settings.onSlicingFinished();
					// The source object is destroyed only after all fragments exist and the
					// callback has run.
					for (int i = 0, imax = helperObjs.Count; i < imax; ++i)
					{
						if (helperObjs[i] != null) UnityEngine.Object.Destroy(helperObjs[i]);
						if (helperMeshes[i] != null && !IsMeshUsed(fragments, helperMeshes[i]))
							UnityEngine.Object.Destroy(helperMeshes[i]);
					}
					UnityEngine.Object.Destroy(obj);
					return true;
				}
				return false;
			}, false);
		}

		/// <summary>
		/// Whether any of the fragments still renders the specified mesh.
		/// </summary>

		static bool IsMeshUsed (List<Fragment> fragments, Mesh mesh)
		{
			for (int i = 0, imax = fragments.Count; i < imax; ++i)
			{
				var f = fragments[i];
				if (f == null || !f.go) continue;
				var mf = f.go.GetComponent<MeshFilter>();
				if (mf != null && mf.sharedMesh == mesh) return true;
			}
			return false;
		}

		/// <summary>
		/// Retrieve a mesh instance representation for the specified mesh filter.
		/// </summary>

		static public MeshInstance GetMeshInstance (this MeshFilter filter)
		{
			var mesh = filter.sharedMesh;
			var data = MergeMeshes.GetPrefabData(mesh, true, false, true);

			var trans = filter.transform;
			var world2local = trans.worldToLocalMatrix;

			MeshInstance mi = new MeshInstance()
			{
				verts = data.verts,
				uv0 = data.uv0,
				uv1 = data.uv1,
				norms = data.norms,
				tans = data.tans,
				cols = data.cols,
				tris = data.tris,
				center = mesh.bounds.center,
				mesh = mesh,
				original = trans,
				local2world = trans.localToWorldMatrix,
				world2local = world2local,
			};

			return mi;
		}

		/// <summary>
		/// Retrieve a list of meshes suitable for slicing.
		/// </summary>

		static public List<MeshInstance> CollectSliceableMeshes (this GameObject target, int maxFragments)
		{
			List<MeshInstance> meshes = new List<MeshInstance>();
			if (target == null) return meshes;

			// Collect all meshes
			var objs = CollectSliceableObjects(target);
			float meshSizeSum = 0f;
			int didntRespectNoSliceTag = 0;

			for (int i = 0, imax = objs.Count; i < imax; ++i)
			{
				var obj = objs[i];
				Vector3 c = obj.center;

				var trans = obj.go.transform;
				var world2local = trans.worldToLocalMatrix;

				MeshInstance mi = new MeshInstance();
				var data = MergeMeshes.GetPrefabData(obj.mesh, true, false, true);
				mi.verts = data.verts;
				mi.uv0 = data.uv0;
				mi.uv1 = data.uv1;
				mi.norms = data.norms;
				mi.tans = data.tans;
				mi.cols = data.cols;
				mi.tris = data.tris;

				mi.center = world2local.MultiplyPoint(c);
				mi.mesh = obj.mesh;
				mi.material = obj.mat;
				mi.original = trans;
				mi.local2world = trans.localToWorldMatrix;
				mi.world2local = world2local;
				mi.size = obj.size;

				string name = obj.go.name;

				// Objects tagged or named NoSlicing get 0 fragments, so the slicing passes leave
				// them whole.
				if (!obj.go.CompareTag("NoSlicing") && !name.Contains("NoSlicing"))
				{
					meshSizeSum += obj.size;
					// Counts the meshes that will be sliced, so each gets at least one fragment.
					++didntRespectNoSliceTag;
					mi.fragments = 1;
				}
				else
				{
					mi.fragments = 0;
				}

				mi.canHaveMeshCollider = !name.Contains("NoMC");
				meshes.Add(mi);
			}

			// If there was nothing to work with, just bail early
			if (meshes.Count == 0) return meshes;

			// Set the number of fragments, ensuring that there are enough available to allow each volume to slice itself
			maxFragments = Mathf.Max(maxFragments, didntRespectNoSliceTag);

			for (int i = 0, imax = meshes.Count; i < imax; ++i)
			{
				var mesh = meshes[i];

				if (mesh.fragments != 0)
				{
					// Fragments go by size share; for example 20 fragments, size 3 of a 12 total,
					// gives 5.
					mesh.fragments = Mathf.Max(1, MathD.RoundToInt((mesh.size * maxFragments) / meshSizeSum));
				}
			}
			return meshes;
		}

		/// <summary>
		/// Determine whether the specified renderer should be sliced.
		/// </summary>

		static public bool IsSliceable (Renderer ren)
		{
			if (ren != null && (ren is MeshRenderer || ren is SkinnedMeshRenderer))
			{
				string name = ren.name;
				if (ren.CompareTag("NoSlicing") || name.Contains("NoSlicing") || name.Contains("Flag")) return false;

				// Some objects are glowing -- this will not usually work. Ignore such meshes.
				if (name.Contains("Glow") || name.Contains("Particle") || name.Contains("Transparent") || name.Contains("Overlay")) return false;

				// Verify the material and its shader
				Material mat = ren.sharedMaterial;
				if (mat == null) return false;
				name = mat.shader.name;
				if (name.Contains("Glow") || name.Contains("Particle") ||
					name.Contains("Transparent") || name.Contains("Overlay") || name.Contains("Flag")) return false;

				return true;
			}
			return false;
		}

		/// <summary>
		/// Collect all sliceable objects.
		/// </summary>

		static List<SliceableObject> CollectSliceableObjects (GameObject obj)
		{
			var list = new List<SliceableObject>();
			var rens = GameTools.GetRenderers(obj, false);

			for (int i = 0, imax = rens.Count; i < imax; ++i)
			{
				var ren = rens[i];
				if (!IsSliceable(ren)) continue;

				if (ren is MeshRenderer)
				{
					var filter = ren.GetComponent<MeshFilter>();
					if (filter == null) continue;
					var mesh = filter.sharedMesh;
					if (mesh == null) continue;
					// Meshes without read access are skipped, since their vertex data is needed
					// for slicing.
					if (!mesh.isReadable) continue;
					Bounds b = ren.bounds;

					SliceableObject o = new SliceableObject()
					{
						mesh = filter.sharedMesh,
						mat = ren.sharedMaterial,
						go = ren.gameObject,
						center = b.center,
						size = b.size.magnitude
					};
					list.Add(o);
				}
				else if (ren is SkinnedMeshRenderer)
				{
					var skin = ren as SkinnedMeshRenderer;
					var smesh = skin.sharedMesh;
					if (smesh == null) continue;
					Bounds b = ren.bounds;

					// Skinned meshes are baked into their current pose on a hidden copy with a
					// disabled renderer, so the slicer sees a static mesh.
					Mesh mesh = new Mesh();
					string n = ren.name;
					mesh.name = n;
					skin.BakeMesh(mesh);

					GameObject go = new GameObject(n);
					go.tag = ren.tag;
					go.hideFlags = HideFlags.HideInHierarchy;

					Transform t1 = go.transform;
					Transform t2 = skin.transform;
					t1.position = t2.position;
					t1.rotation = t2.rotation;

					MeshFilter filter = go.AddComponent<MeshFilter>();
					filter.sharedMesh = mesh;

					MeshRenderer r = go.AddComponent<MeshRenderer>();
					Material mat = skin.sharedMaterial;
					r.sharedMaterial = mat;
					r.enabled = false;

					SliceableObject o = new SliceableObject()
					{
						mesh = mesh,
						mat = mat,
						go = go,
						center = b.center,
						size = b.size.magnitude
					};
					list.Add(o);
				}
			}
			return list;
		}

		/// <summary>
		/// Slice off the bottom portion of the specified meshes, replacing them with the remaining part.
		/// </summary>

		static public void SliceOffBottom (MeshSlicer slicer, List<MeshInstance> cutMeshes, Settings settings = null)
		{
			if (settings == null) settings = mDummy;

			MeshInstance mi0 = null;
			Vector3 v0 = Vector3.up;
			Vector3 v1 = new Vector3(0f, settings.sliceOffBottom, 0f);

			for (int i = 0, imax = cutMeshes.Count; i < imax; )
			{
				MeshInstance mesh = cutMeshes[i];
				// Meshes with fewer than 1 fragment are left unsliced.
				if (mesh.fragments < 1) { ++i; continue; }
				// The cut plane faces up and passes sliceOffBottom units above the mesh origin, in
				// world space before being moved to local space.
				Plane pl = new Plane(v0, mesh.local2world.MultiplyPoint3x4(v1));
				pl.InverseTransform(ref mesh.world2local);
				pl.UpdateMatrices();

				if (mi0 == null) mi0 = new MeshInstance();

				if (slicer.Slice(mesh, pl, mi0, null, settings.crossUVs, settings.crossColor, settings))
				{
					// The sliced mesh is removed and its replacement appended at the end, so i
					// stays and imax shrinks to avoid reprocessing the new piece.
					--imax;
					cutMeshes.Remove(mesh);
					mi0.material = mesh.material;
					mi0.original = mesh.original;
					mi0.local2world = mesh.local2world;
					mi0.world2local = mesh.world2local;
					mi0.fragments = mesh.fragments;
					mi0.size = mesh.size;
					cutMeshes.Add(mi0);
					mi0 = null;
				}
				else ++i;
			}
		}

		/// <summary>
		/// Slice the specified meshes into multiple additional ones.
		/// </summary>

		static bool SliceMeshes (MeshSlicer slicer, List<MeshInstance> cutMeshes, Settings settings, RandomGenerator rg)
		{
			MeshInstance mi0 = null;
			MeshInstance mi1 = null;
			const int maxIterations = 1000;
			int unSlicedMesh = -1;
			int i = 0;

			// The iteration cap bounds the work even if fragment counts never drop.
			for (int iterations = maxIterations; --iterations > 0;)
			{
				// Safety check: We went through the entire list of meshes and nothing could be sliced anymore
				if (i >= cutMeshes.Count)
				{
					// After a full pass, the loop restarts from the first mesh still needing cuts;
					// if none needed cuts, it stops.
					if (unSlicedMesh == -1)
					{
						break;
					}
					else
					{
						i = unSlicedMesh;
						unSlicedMesh = -1;
					}
				}

				// The mesh needs to be sliced further
				MeshInstance mesh = cutMeshes[i];

				if (mesh.fragments > 1)
				{
					if (unSlicedMesh == -1) unSlicedMesh = i;

					// Each cut uses a random direction through the mesh centre, so the same seed
					// gives the same pieces.
					Vector3 v0 = rg.insideUnitSphere;
					Vector3 v1 = mesh.local2world.MultiplyPoint3x4((Vector3)mesh.center);
					Plane pl = new Plane(v0, v1);
					pl.InverseTransform(ref mesh.world2local);
					pl.UpdateMatrices();

					if (mi0 == null) mi0 = new MeshInstance();
					if (mi1 == null) mi1 = new MeshInstance();

					// If the slicing operation was successful, continue
					if (slicer.Slice(mesh, pl, mi0, mi1, settings.crossUVs, settings.crossColor, settings))
					{
						cutMeshes.Remove(mesh);
						// Fragment counts halve per cut; for example 5 splits into 3 and 2.
						int fragments = mesh.fragments / 2;

						mi0.material = mesh.material;
						mi0.original = mesh.original;
						mi0.local2world = mesh.local2world;
						mi0.world2local = mesh.world2local;
						mi0.fragments = mesh.fragments - fragments;
						cutMeshes.Add(mi0);

						mi1.material = mesh.material;
						mi1.original = mesh.original;
						mi1.local2world = mesh.local2world;
						mi1.world2local = mesh.world2local;
						mi1.fragments = fragments;
						cutMeshes.Add(mi1);

						mi0 = null;
						mi1 = null;
					}
					else
					{
						// Could not slice the mesh -- prevent infinite loops
						mi0.Clear();
						mi1.Clear();
						// A failed cut lowers the count, ending at -1, so a mesh that cannot be
						// cut stops being retried.
						if (mesh.fragments > 2) --mesh.fragments;
						else mesh.fragments = -1;
						++i;
					}
				}
				else
				{
					// This mesh has reached its maximum level of fragmentation
					++i;
				}
			}
			return true;
		}

		/// <summary>
		/// Calculate the mesh's size.
		/// </summary>

		static double CalculateSize (Vector3D[] verts)
		{
			if (verts == null || verts.Length == 0) return 0.0;

			// Despite their names, vmax holds the minimum corner and vmin the maximum; the result
			// is the bounds diagonal.
			Vector3D vmax = new Vector3D(double.MaxValue, double.MaxValue, double.MaxValue);
			Vector3D vmin = new Vector3D(double.MinValue, double.MinValue, double.MinValue);

			for (int i = 0, imax = verts.Length; i < imax; ++i)
			{
				Vector3D v = verts[i];

				if (v.x < vmax.x) vmax.x = v.x;
				if (v.y < vmax.y) vmax.y = v.y;
				if (v.z < vmax.z) vmax.z = v.z;

				if (v.x > vmin.x) vmin.x = v.x;
				if (v.y > vmin.y) vmin.y = v.y;
				if (v.z > vmin.z) vmin.z = v.z;
			}
			return Vector3.Distance((Vector3)vmin, (Vector3)vmax);
		}

		/// <summary>
		/// Convenience function that isolates multiple mesh islands.
		/// </summary>

		static List<MeshInstance> IsolateMeshIslands (List<MeshInstance> meshes, bool debug)
		{
			int ct = meshes.Count;
			List<MeshInstance> list = new List<MeshInstance>(ct);

			for (int i = 0; i < ct; ++i)
			{
				var mesh = meshes[i];
				var sep = IsolateMeshIslands(mesh, debug);

				if (sep != null)
				{
					double size = 0.0;

					for (int b = 0, bmax = sep.Count; b < bmax; ++b)
					{
						var m = sep[b];
						if (m.size == 0.0) m.size = CalculateSize(m.vertsD);
						size += m.size;
					}

					for (int b = 0, bmax = sep.Count; b < bmax; ++b)
					{
						MeshInstance m = sep[b];
						m.material = mesh.material;
						m.original = mesh.original;
						m.local2world = mesh.local2world;
						m.world2local = mesh.world2local;
						// Fragment counts are split by size share; for example 6 fragments with
						// share 0.5 gives 3.
						m.fragments = (mesh.fragments > 1) ? MathD.RoundToInt(mesh.fragments * (m.size / size)) : mesh.fragments;
						list.Add(m);
					}
				}
				else list.Add(mesh);
			}
			return list;
		}

		/// <summary>
		/// Splits mesh islands into separate meshes. Returns null if only one mesh island is present.
		/// </summary>

		static public List<MeshInstance> IsolateMeshIslands (MeshInstance mesh, bool debug)
		{
			int[] tris = mesh.tris;
			Vector3D[] verts = mesh.vertsD;
			int vc = verts.Length;
			int tc = mesh.tris.Length;

			Vector2[] uv0 = mesh.uv0;
			Vector2[] uv1 = mesh.uv1;
			Vector3[] norms = mesh.norms;
			Vector4[] tans = mesh.tans;
			Color32[] cols = mesh.cols;

			bool hasUV0 = mesh.uv0 != null && mesh.uv0.Length > 0;
			bool hasUV1 = mesh.uv1 != null && mesh.uv1.Length > 0;
			bool hasTan = tans != null && tans.Length > 0;
			bool hasCol = cols != null && cols.Length > 0;
			bool hasNorms = norms != null && norms.Length > 0;

			// Need at least two triangles for this to be worthwhile
			if (tc <= 3) return null;

			// Vertices are hashed by position, so triangles whose corners coincide count as
			// connected even if they use separate duplicate vertices.
			var hash = new LSHash(vc, 0.000001);
			int[] tHashes = new int[tc];

			for (int i = 0; i < tc; ++i)
			{
				var v = verts[ tris[i] ];
				tHashes[i] = hash.Hash(ref v);
			}

			var island = new List<HashSet<int>>() {
				new HashSet<int>() { tHashes[0], tHashes[1], tHashes[2] } };

			var sharedTris = new List<List<int>>() {
				new List<int>(tc) { 0, 1, 2 } };

			var itv = new bool[tc];
			itv[0] = true;
			itv[1] = true;
			itv[2] = true;

			var hi = island[0];
			var sh = sharedTris[0];
			var sum = 3;

			// Last unprocessed index in the triangles array
			int unprocessed = -1;

			// Each pass adds any triangle touching the current island; a pass that adds nothing
			// starts a new island from the last unvisited triangle.
			for (int iterations = 0; ; ++iterations)
			{
				bool processed = false;

				for (int i = 0; i < tc; i += 3)
				{
					// Skip already added triangles
					if (itv[i]) continue;

					int t1 = i + 1;
					int t2 = i + 2;

					// If there is an intersection, then these two triangles are sharing vertices
					if (hi.Contains(tHashes[i]) || hi.Contains(tHashes[t1]) || hi.Contains(tHashes[t2]))
					{
						hi.Add(tHashes[i]);
						hi.Add(tHashes[t1]);
						hi.Add(tHashes[t2]);
						sh.Add(i);
						sh.Add(t1);
						sh.Add(t2);
						itv[i] = true;
						itv[t1] = true;
						itv[t2] = true;
						sum += 3;
						processed = true;
					}
					else
					{
						// This triangle wasn't processed -- mark it for later
						unprocessed = i;
					}
				}

				// All triangles have been accounted for
				if (sum == tc) break;

				// Nothing else connects to the current island
				if (!processed)
				{
					// Start a new island
					hi = new HashSet<int>() { tHashes[unprocessed], tHashes[unprocessed + 1], tHashes[unprocessed + 2] };
					sh = new List<int>(tc / 2) { unprocessed, unprocessed + 1, unprocessed + 2 };
					itv[unprocessed] = true;
					itv[unprocessed + 1] = true;
					itv[unprocessed + 2] = true;
					sum += 3;

					island.Add(hi);
					sharedTris.Add(sh);
				}

				// We'll always overestimate the number of iterations, so there is a hard-stop
				if (iterations >= 10000) break;
			}

			int islandsCreated = island.Count;

			if (islandsCreated == 1)
			{
				return null;
			}

			List<MeshInstance> list = new List<MeshInstance>(island.Count);

			List<int> tris2 = new List<int>();
			List<Vector3D> verts2 = new List<Vector3D>();
			List<Vector3> norms2 = new List<Vector3>();
			List<Vector2> uv02 = new List<Vector2>();
			List<Vector2> uv12 = new List<Vector2>();
			List<Vector4> tans2 = new List<Vector4>();
			List<Color32> cols2 = new List<Color32>();

			// Create the meshes and their local<->world transform matrices
			for (int b = 0, bmax = sharedTris.Count; b < bmax; ++b)
			{
				List<int> tv = sharedTris[b];
				MeshInstance m = new MeshInstance();
				// Each island gets its own compact vertex array, with indices remapped through
				// lookup.
				Dictionary<int, int> lookup = new Dictionary<int, int>(tc);

				Vector3D min = Vector3D.zero;
				int vertCount = 0;
				int next = 0;

				for (int t = 0, tmax = tv.Count; t < tmax; ++t)
				{
					int tri = tris[ tv[t] ];
					int key;

					if (lookup.TryGetValue(tri, out key))
					{
						tris2.Add( key );
					}
					else
					{
						// 'tris2' contains triangle indices corresponding to 'vert2'. 'lookup' is there to prevent
						// the same vertex from being added more than once. It maps triangle index to vertex index.
						tris2.Add(next);
						lookup.Add(tri, next++);
						min += verts[tri];
						++vertCount;
						verts2.Add(verts[tri]);

						if (hasUV0) uv02.Add(uv0[tri]);
						if (hasUV1) uv12.Add(uv1[tri]);
						if (hasNorms) norms2.Add(norms[tri]);
						if (hasTan) tans2.Add(tans[tri]);
						if (hasCol) cols2.Add(cols[tri]);
					}
				}

				m.vertsD = verts2.ToArray();
				verts2.Clear();

				if (hasUV0)
				{
					m.uv0 = uv02.ToArray();
					uv02.Clear();
				}

				if (hasUV1)
				{
					m.uv1 = uv12.ToArray();
					uv12.Clear();
				}

				if (hasNorms)
				{
					m.norms = norms2.ToArray();
					norms2.Clear();
				}

				if (hasTan)
				{
					m.tans = tans2.ToArray();
					tans2.Clear();
				}

				if (hasCol)
				{
					m.cols = cols2.ToArray();
					cols2.Clear();
				}

				m.tris = tris2.ToArray();
				tris2.Clear();

				// The island centre is the average of its unique vertices.
				m.center = min / vertCount;
				list.Add(m);
			}
			return list;
		}
	}
}

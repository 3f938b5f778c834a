using System.Collections.Generic;
using UnityEngine;
using TNet;

namespace Drararix
{
	/// <summary>
	/// The terrain: square patches (128 units wide, each one also the network channel of what stands on it) built
	/// around the observer from the world generator's heights and biomes, reshaped by the registered modifiers in the
	/// order they were added. The heights are sampled on worker threads; a finished patch takes its new heights only
	/// when everything that reads the patches allows it (canChange), then gets its collider, renderer and trees.
	/// </summary>

	public class MeshTerrain : MonoBehaviour
	{
		/// <summary>
		/// Anything that reshapes the terrain in an area: flattened ground, roads, stamps, painted heightmaps.
		/// </summary>

		public interface Modifier
		{
			/// <summary>
			/// Whether this modifier affects any heights within the specified boundaries.
			/// </summary>

			bool Affects (double minX, double minZ, double maxX, double maxZ);

			/// <summary>
			/// Height at the specified point given the height so far (y), also changing the point's color, extra
			/// values and biomes as the modifier wants.
			/// </summary>

			double Sample (double x, double y, double z, ref Color32 color, ref Vector4 extra, ref BiomeContributions biomes);
		}

		/// <summary>
		/// Asks whether the patches may change now; a listener still reading them sets 'can' to false.
		/// </summary>

		public delegate void CanChange (ref bool can);

		/// <summary>
		/// A patch's sampled terrain: a square grid of points, row by row (Z) from the patch's minimum corner.
		/// </summary>

		public class Data
		{
			public int resolution;
			public double minX;
			public double minZ;
			public double step;

			/// <summary>
			/// Points in world space (true positions).
			/// </summary>

			public Vector3D[] vertices;
			public Color32[] colors;
			public Vector4[] extras;
			public BiomeContributions[] biomes;

			/// <summary>
			/// Lowest (X) and highest (Y) height of the points.
			/// </summary>

			public Vector2D heightRange;

			/// <summary>
			/// Height at the specified point, interpolated between the grid's points.
			/// </summary>

			public double Sample (double x, double z)
			{
				int last = resolution - 1;
				double fx = MathD.Clamp((x - minX) / step, 0.0, last);
				double fz = MathD.Clamp((z - minZ) / step, 0.0, last);
				int x0 = System.Math.Min(MathD.FloorToInt(fx), last - 1);
				int z0 = System.Math.Min(MathD.FloorToInt(fz), last - 1);
				fx -= x0;
				fz -= z0;
				int i = z0 * resolution + x0;
				double h0 = vertices[i].y + (vertices[i + 1].y - vertices[i].y) * fx;
				i += resolution;
				double h1 = vertices[i].y + (vertices[i + 1].y - vertices[i].y) * fx;
				return h0 + (h1 - h0) * fz;
			}

			/// <summary>
			/// Normal of the ground at the specified point.
			/// </summary>

			public Vector3 SampleNormal (double x, double z)
			{
				double dx = Sample(x - step, z) - Sample(x + step, z);
				double dz = Sample(x, z - step) - Sample(x, z + step);
				return new Vector3((float)dx, (float)(step * 2.0), (float)dz).normalized;
			}

			/// <summary>
			/// Biomes of the grid point nearest to the specified point.
			/// </summary>

			public BiomeContributions SampleBiomes (double x, double z)
			{
				int last = resolution - 1;
				int ix = Mathf.Clamp(MathD.RoundToInt((x - minX) / step), 0, last);
				int iz = Mathf.Clamp(MathD.RoundToInt((z - minZ) / step), 0, last);
				return biomes[iz * resolution + ix];
			}
		}

		/// <summary>
		/// One patch of the terrain with its collider, its renderer and its trees.
		/// </summary>

		public class ColliderPatch
		{
			/// <summary>
			/// The patch's ID, which is also its network channel.
			/// </summary>

			public int id;
			public double minX;
			public double minZ;
			public double maxX;
			public double maxZ;

			/// <summary>
			/// The patch's terrain, or null until it has been sampled.
			/// </summary>

			public Data data;
			public GameObject go;
			public MeshCollider collider;
			public MeshFilter filter;
			public PlaceTrees trees;

			internal bool dirty = true;
			internal bool working = false;
			internal Data pending;
			internal bool spawned = false;

			/// <summary>
			/// Lowest (X) and highest (Y) height on the patch.
			/// </summary>

			public Vector2D heightRange { get { Data d = data; return (d != null) ? d.heightRange : new Vector2D(); } }

			/// <summary>
			/// Height of the patch at the specified point.
			/// </summary>

			public double Sample (double x, double z) { return data.Sample(x, z); }
		}

		/// <summary>
		/// Width of a patch in units.
		/// </summary>

		public const float patchSize = 128f;

		// Points along a patch's side, 2 units apart
		const int resolution = 65;

		/// <summary>
		/// The enabled terrain.
		/// </summary>

		[System.NonSerialized] static public MeshTerrain instance;

		/// <summary>
		/// Asked before the patches change; see CanChange.
		/// </summary>

		[System.NonSerialized] static public CanChange canChange;

		/// <summary>
		/// Called when the visible terrain changes.
		/// </summary>

		[System.NonSerialized] static public System.Action onRendererChanged;

		[Tooltip("Material the terrain is drawn with")]
		public Material material;

		[Tooltip("How many patches away from the observer's patch the terrain is built, in each direction")]
		public int range = 2;

		[System.NonSerialized] static System.Collections.Generic.List<Modifier> mModifiers = new System.Collections.Generic.List<Modifier>();
		[System.NonSerialized] static TNet.List<Modifier> mAdded = new TNet.List<Modifier>();
		[System.NonSerialized] static Dictionary<int, ColliderPatch> mPatches = new Dictionary<int, ColliderPatch>();
		[System.NonSerialized] static int mWorking = 0;
		[System.NonSerialized] TNet.List<ColliderPatch> mTemp = new TNet.List<ColliderPatch>();

		/// <summary>
		/// Whether the patch under the observer has its terrain.
		/// </summary>

		static public bool isValid
		{
			get
			{
				if (instance == null) return false;
				Vector3D pos = FloatingOrigin.truePosition;
				return GetTerrainData(pos.x, pos.z) != null;
			}
		}

		/// <summary>
		/// Whether patches are being sampled on worker threads.
		/// </summary>

		static public bool isWorking { get { return mWorking != 0; } }

		/// <summary>
		/// Whether some patches still have to be sampled or to take their new terrain.
		/// </summary>

		static public bool isChanging
		{
			get
			{
				lock (mPatches)
				{
					foreach (ColliderPatch p in mPatches.Values)
						if (p.dirty || p.working || p.pending != null) return true;
				}
				return false;
			}
		}

		/// <summary>
		/// ID of the patch around the specified world position.
		/// </summary>

		static public int GetPatchID (double x, double z)
		{
			return GameTools.PairToIndex(MathD.RoundToInt(x / patchSize), MathD.RoundToInt(z / patchSize));
		}

		/// <summary>
		/// Center (XZ) of the patch with the specified ID.
		/// </summary>

		static public Vector2D GetPatchPosition (int id)
		{
			int ix = GameTools.IndexToInt((id >> 16) & 0xFFFF);
			int iz = GameTools.IndexToInt(id & 0xFFFF);
			return new Vector2D(ix * (double)patchSize, iz * (double)patchSize);
		}

		/// <summary>
		/// Center (XZ) of the patch around the specified world position.
		/// </summary>

		static public Vector2D GetPatchPosition (double x, double z)
		{
			return new Vector2D(MathD.RoundToInt(x / patchSize) * (double)patchSize, MathD.RoundToInt(z / patchSize) * (double)patchSize);
		}

		/// <summary>
		/// Patch with the specified ID, if it's around the observer.
		/// </summary>

		static public ColliderPatch GetPatch (int id)
		{
			ColliderPatch p;
			lock (mPatches) mPatches.TryGetValue(id, out p);
			return p;
		}

		/// <summary>
		/// Patch around the specified world position, if it's around the observer.
		/// </summary>

		static public ColliderPatch GetPatch (double x, double z) { return GetPatch(GetPatchID(x, z)); }

		/// <summary>
		/// Patch around the specified world position, if it's around the observer.
		/// </summary>

		static public ColliderPatch GetPatch (Vector3D pos) { return GetPatch(GetPatchID(pos.x, pos.z)); }

		/// <summary>
		/// Patch around the specified world position once it has its terrain, or null.
		/// </summary>

		public ColliderPatch GetTerrainCollider (double x, double z)
		{
			ColliderPatch p = GetPatch(x, z);
			return (p != null && p.data != null) ? p : null;
		}

		static Data GetTerrainData (double x, double z)
		{
			ColliderPatch p = GetPatch(x, z);
			return (p != null) ? p.data : null;
		}

		/// <summary>
		/// Height of the terrain at the specified world position: the patch's there, or else the world's and the
		/// modifiers' at that point.
		/// </summary>

		static public double SampleHeight (double x, double z)
		{
			Data d = GetTerrainData(x, z);
			if (d != null) return d.Sample(x, z);
			BiomeContributions bc;
			return SamplePoint(x, z, out bc);
		}

		/// <summary>
		/// Height of the terrain at the specified world position, and the ground's normal there.
		/// </summary>

		static public double SampleHeight (double x, double z, out Vector3 normal)
		{
			Data d = GetTerrainData(x, z);

			if (d != null)
			{
				normal = d.SampleNormal(x, z);
				return d.Sample(x, z);
			}

			double dx = SampleHeight(x - 1.0, z) - SampleHeight(x + 1.0, z);
			double dz = SampleHeight(x, z - 1.0) - SampleHeight(x, z + 1.0);
			normal = new Vector3((float)dx, 2f, (float)dz).normalized;
			return SampleHeight(x, z);
		}

		/// <summary>
		/// Biomes of the terrain at the specified world position.
		/// </summary>

		static public BiomeContributions SampleBiomes (double x, double z)
		{
			Data d = GetTerrainData(x, z);
			if (d != null) return d.SampleBiomes(x, z);
			BiomeContributions bc;
			SamplePoint(x, z, out bc);
			return bc;
		}

		/// <summary>
		/// Lowest (X) and highest (Y) height of the patches that have their terrain.
		/// </summary>

		static public Vector2 GetHeightRange ()
		{
			Vector2 range = new Vector2(float.MaxValue, float.MinValue);

			lock (mPatches)
			{
				foreach (ColliderPatch p in mPatches.Values)
				{
					if (p.data == null) continue;
					Vector2D r = p.data.heightRange;
					if (r.x < range.x) range.x = (float)r.x;
					if (r.y > range.y) range.y = (float)r.y;
				}
			}
			return (range.x > range.y) ? Vector2.zero : range;
		}

		/// <summary>
		/// Register a modifier; the patches it affects are sampled again, also those it affects once it has taken its
		/// place (as FlattenTerrain does after being added), on the next update.
		/// </summary>

		static public void AddModifier (Modifier mod)
		{
			lock (mModifiers)
			{
				if (mModifiers.Contains(mod)) return;
				mModifiers.Add(mod);
			}
			mAdded.Add(mod);
			UpdateModifier(mod);
		}

		/// <summary>
		/// Remove a modifier; the patches it affected are sampled again.
		/// </summary>

		static public void RemoveModifier (Modifier mod)
		{
			UpdateModifier(mod);
			lock (mModifiers) mModifiers.Remove(mod);
		}

		/// <summary>
		/// The modifier changed: sample the patches it affects again.
		/// </summary>

		static public void UpdateModifier (Modifier mod)
		{
			lock (mPatches)
			{
				foreach (ColliderPatch p in mPatches.Values)
					if (mod.Affects(p.minX, p.minZ, p.maxX, p.maxZ)) p.dirty = true;
			}
		}

		/// <summary>
		/// Place the object on the patch under it, so that it goes with it; with no patch there yet, it follows the
		/// floating origin on its own.
		/// </summary>

		static public void SetParent (GameObject go)
		{
			Transform t = go.transform;
			ColliderPatch p = GetPatch(FloatingOrigin.positionOffset + t.position);
			if (p != null && p.go != null) t.parent = p.go.transform;
			else if (go.GetComponent<AffectedByFloatingOrigin>() == null) go.AddComponent<AffectedByFloatingOrigin>();
		}

		static Modifier[] GetModifiers (double minX, double minZ, double maxX, double maxZ)
		{
			var list = new System.Collections.Generic.List<Modifier>();

			lock (mModifiers)
			{
				for (int i = 0; i < mModifiers.Count; ++i)
					if (mModifiers[i].Affects(minX, minZ, maxX, maxZ)) list.Add(mModifiers[i]);
			}
			return list.ToArray();
		}

		/// <summary>
		/// Height and biomes at the specified point, with the modifiers that affect it now.
		/// </summary>

		static double SamplePoint (double x, double z, out BiomeContributions biomes)
		{
			Color32 c;
			Vector4 e;
			return SamplePoint(x, z, GetModifiers(x, z, x, z), out c, out e, out biomes);
		}

		/// <summary>
		/// Height, color, extra values and biomes at the specified point: the world's, then each modifier's in turn.
		/// </summary>

		static double SamplePoint (double x, double z, Modifier[] mods, out Color32 color, out Vector4 extra, out BiomeContributions biomes)
		{
			double y = 0.0;
			color = new Color32(0, 0, 0, 0);
			extra = Vector4.zero;
			biomes = new BiomeContributions();
			WorldGenerator gen = WorldGenerator.instance;

			if (gen != null)
			{
				float h, shore, altitude, temperature, precipitation;
				gen.SampleWorldHeight(x, z, out h, out shore, out altitude, out temperature, out precipitation, out biomes);
				y = h;
			}

			for (int i = 0; i < mods.Length; ++i) y = mods[i].Sample(x, y, z, ref color, ref extra, ref biomes);
			return y;
		}

		/// <summary>
		/// Sample the terrain of the patch (worker thread).
		/// </summary>

		static Data Generate (double minX, double minZ, Modifier[] mods)
		{
			Data d = new Data();
			int count = resolution * resolution;
			d.resolution = resolution;
			d.minX = minX;
			d.minZ = minZ;
			d.step = patchSize / (resolution - 1);
			d.vertices = new Vector3D[count];
			d.colors = new Color32[count];
			d.extras = new Vector4[count];
			d.biomes = new BiomeContributions[count];
			d.heightRange = new Vector2D(double.MaxValue, double.MinValue);

			for (int z = 0, i = 0; z < resolution; ++z)
			{
				double wz = minZ + z * d.step;

				for (int x = 0; x < resolution; ++x, ++i)
				{
					double wx = minX + x * d.step;
					double y = SamplePoint(wx, wz, mods, out d.colors[i], out d.extras[i], out d.biomes[i]);
					d.vertices[i] = new Vector3D(wx, y, wz);
					if (y < d.heightRange.x) d.heightRange.x = y;
					if (y > d.heightRange.y) d.heightRange.y = y;
				}
			}
			return d;
		}

		void OnEnable () { instance = this; }

		void OnDisable ()
		{
			if (instance != this) return;
			instance = null;

			lock (mPatches)
			{
				foreach (ColliderPatch p in mPatches.Values) { DestroyPatch(p); p.working = false; }
				mPatches.Clear();
			}

			// The patches sampled now are gone: their work no longer counts
			mWorking = 0;
		}

		/// <summary>
		/// Build the patches around the observer, drop the far ones, sample the ones that changed and show the
		/// sampled ones once allowed.
		/// </summary>

		void Update ()
		{
			Vector3D pos = FloatingOrigin.truePosition;
			int cx = MathD.RoundToInt(pos.x / patchSize);
			int cz = MathD.RoundToInt(pos.z / patchSize);
			bool openWorld = TNManager.isConnected && WorldGenerator.instanceID == 0;
			if (openWorld && ControllableEntity.mine != null) TransferOwnVehicle(ControllableEntity.mine.tno.channelID);
			for (int i = 0; i < mAdded.size; ++i) UpdateModifier(mAdded.buffer[i]);
			mAdded.Clear();
			mTemp.Clear();

			lock (mPatches)
			{
				for (int z = cz - range; z <= cz + range; ++z)
				{
					for (int x = cx - range; x <= cx + range; ++x)
					{
						int id = GameTools.PairToIndex(x, z);
						if (mPatches.ContainsKey(id)) continue;
						ColliderPatch p = new ColliderPatch();
						p.id = id;
						p.minX = (x - 0.5) * patchSize;
						p.minZ = (z - 0.5) * patchSize;
						p.maxX = p.minX + patchSize;
						p.maxZ = p.minZ + patchSize;
						mPatches.Add(id, p);
					}
				}

				foreach (ColliderPatch p in mPatches.Values) mTemp.Add(p);
			}

			bool pending = false;

			for (int i = 0; i < mTemp.size; ++i)
			{
				ColliderPatch p = mTemp.buffer[i];
				Vector2D center = GetPatchPosition(p.id);
				int dx = MathD.RoundToInt(center.x / patchSize) - cx;
				int dz = MathD.RoundToInt(center.y / patchSize) - cz;

				// Patches are kept one step beyond the range, so that moving back and forth doesn't rebuild them
				if (dx > range + 1 || dx < -range - 1 || dz > range + 1 || dz < -range - 1)
				{
					if (openWorld && (!TransferOwnVehicle(p.id) || HasFollower(p.id))) continue;
					lock (mPatches) mPatches.Remove(p.id);
					DestroyPatch(p);
					if (openWorld && TNManager.IsInChannel(p.id, true)) TNManager.LeaveChannel(p.id);
					continue;
				}

				if (p.dirty && !p.working) StartWork(p);
				if (p.pending != null) pending = true;
				if (!p.spawned && p.data != null) p.spawned = ResourceNodeSpawner.SpawnNodes(p);
			}

			if (pending)
			{
				bool can = true;
				if (canChange != null) canChange(ref can);
				if (!can) return;

				for (int i = 0; i < mTemp.size; ++i)
				{
					ColliderPatch p = mTemp.buffer[i];
					if (p.pending != null && GetPatch(p.id) == p) Apply(p);
				}
				if (onRendererChanged != null) onRendererChanged();
			}
		}

		/// <summary>
		/// The local player's vehicle in the patch's channel goes on into the channel of the patch it stands on now, as it
		/// moves and before a patch's channel is left, so that it is saved where it is; false (the patch is kept) while
		/// that channel is not joined yet.
		/// </summary>

		static bool TransferOwnVehicle (int id)
		{
			ControllableEntity me = ControllableEntity.mine;
			if (me == null || me.tno.channelID != id) return true;
			Vector3D pos = me.truePosition;
			int to = GetPatchID(pos.x, pos.z);
			if (to == id || !TNManager.IsInChannel(to)) return false;
			me.tno.TransferToChannel(to);
			return true;
		}

		/// <summary>
		/// Whether a vehicle of the local player's following the player's vehicle (such as an escort) is in the patch's
		/// channel: the patch is kept while it goes on with the player.
		/// </summary>

		static bool HasFollower (int id)
		{
			ControllableEntity me = ControllableEntity.mine;

			for (int i = 0; me != null && i < ControllableEntity.list.size; ++i)
			{
				Vehicle v = ControllableEntity.list.buffer[i] as Vehicle;
				if (v != null && v.isMine && v.tno.channelID == id && v.followTarget == me) return true;
			}
			return false;
		}

		/// <summary>
		/// Sample the patch on a worker thread with the modifiers that affect it now.
		/// </summary>

		static void StartWork (ColliderPatch p)
		{
			p.dirty = false;
			p.working = true;
			++mWorking;
			Modifier[] mods = GetModifiers(p.minX, p.minZ, p.maxX, p.maxZ);
			Data result = null;
			WorkerThread.Create(delegate () { result = Generate(p.minX, p.minZ, mods); },
			delegate ()
			{
				if (!p.working) return;
				--mWorking;
				p.working = false;
				p.pending = result;
			}, true);
		}

		/// <summary>
		/// The patch takes its new terrain: its mesh (shared by its collider and its renderer) is built from it, and its
		/// trees are placed again.
		/// </summary>

		void Apply (ColliderPatch p)
		{
			Data d = p.pending;
			p.pending = null;
			p.data = d;

			if (p.go == null)
			{
				Vector2D center = GetPatchPosition(p.id);
				p.go = new GameObject("Patch " + p.id);
				p.go.layer = LayerMask.NameToLayer("Terrain");
				p.go.tag = "Terrain";
				Transform t = p.go.transform;
				t.parent = transform;
				t.position = (Vector3)(new Vector3D(center.x, 0.0, center.y) - FloatingOrigin.positionOffset);
				p.go.AddComponent<AffectedByFloatingOrigin>();
				p.collider = p.go.AddComponent<MeshCollider>();
				p.filter = p.go.AddComponent<MeshFilter>();
				p.go.AddComponent<MeshRenderer>().sharedMaterial = material;

				GameObject tgo = new GameObject("Trees");
				tgo.transform.parent = t;
				tgo.transform.localPosition = new Vector3(-patchSize * 0.5f, 0f, -patchSize * 0.5f);
				p.trees = tgo.AddComponent<PlaceTrees>();
				p.trees.size = new Vector2(patchSize, patchSize);
				p.trees.seed = WorldGenerator.configuration.seed + p.id;
				p.trees.patch = p;
			}
			else p.trees.Clear();

			Mesh old = p.filter.sharedMesh;
			Mesh mesh = CreateMesh(d, GetPatchPosition(p.id));
			p.filter.sharedMesh = mesh;
			p.collider.sharedMesh = mesh;
			if (old != null) Object.Destroy(old);

			// In the open world the patch's channel is joined once its ground is made, so that what stands on it arrives on the ground
			if (TNManager.isConnected && WorldGenerator.instanceID == 0 && !TNManager.IsInChannel(p.id, true)) TNManager.JoinChannel(p.id, true);
		}

		/// <summary>
		/// Mesh of the patch's terrain around its center: colors and extra values (second UV set) per point.
		/// </summary>

		static Mesh CreateMesh (Data d, Vector2D center)
		{
			int count = d.vertices.Length;
			var verts = new Vector3[count];
			var extras = new System.Collections.Generic.List<Vector4>(d.extras);

			for (int i = 0; i < count; ++i)
			{
				Vector3D v = d.vertices[i];
				verts[i] = new Vector3((float)(v.x - center.x), (float)v.y, (float)(v.z - center.y));
			}

			int quads = resolution - 1;
			var tris = new int[quads * quads * 6];

			for (int z = 0, t = 0; z < quads; ++z)
			{
				for (int x = 0; x < quads; ++x)
				{
					int i = z * resolution + x;
					tris[t++] = i;
					tris[t++] = i + resolution;
					tris[t++] = i + 1;
					tris[t++] = i + 1;
					tris[t++] = i + resolution;
					tris[t++] = i + resolution + 1;
				}
			}

			Mesh mesh = new Mesh();
			mesh.name = "Terrain";
			mesh.vertices = verts;
			mesh.colors32 = d.colors;
			mesh.SetUVs(1, extras);
			mesh.triangles = tris;
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			return mesh;
		}

		static void DestroyPatch (ColliderPatch p)
		{
			if (p.go == null) return;
			if (p.filter.sharedMesh != null) Object.Destroy(p.filter.sharedMesh);
			Object.Destroy(p.go);
			p.go = null;
		}
	}
}

using UnityEngine;
using MeshInstance = MergeMeshes.UnityObjectInstance;
using MergeGroup2 = MergeMeshes.MergeGroup;

/// <summary>
/// Given a provided tree object, produces a rigged tree containing all its meshes merged down to be a single draw call.
/// </summary>

public class CreateRiggedTree : MonoBehaviour
{
	public enum TreeModification
	{
		None,
		Oak,
		Pine,
		Palm,
		Cactus,
		Reeds,
		Grass,
	}

	public GameObject tree;
	public MeshFilter trunk;
	public TreeModification modification;
	public bool makeTrunkBlack = false;

	[Range(0f, 1f)]
	public float normalUpFactor = 0f;
	[Range(0f, 1f)]
	public float windEffect = 1f;
	[Range(0f, 1f)]
	public float colorEffect = 1f;

	[System.NonSerialized]
	TNet.List<MergeGroup2> mChildren = new TNet.List<MergeGroup2>();

	[ContextMenu("Create")]
	void Create ()
	{
		Mesh originalTrunk = null;

		if (trunk != null)
		{
			originalTrunk = trunk.sharedMesh;
			int count = originalTrunk.vertexCount;

			Mesh mesh = new Mesh();
			mesh.name = originalTrunk.name + " (Colored)";
			mesh.vertices = originalTrunk.vertices;
			mesh.uv = originalTrunk.uv;
			mesh.normals = originalTrunk.normals;
			mesh.tangents = originalTrunk.tangents;

			Color32[] cols = originalTrunk.colors32;
			// A missing or mismatched colour array, or makeTrunkBlack, leaves all-zero colours:
			// black with zero blue and alpha.
			if (cols == null || cols.Length != count || makeTrunkBlack) cols = new Color32[count];
			mesh.colors32 = cols;
			mesh.triangles = originalTrunk.triangles;
			// The trunk holds this coloured copy only while merging runs, so GetPrefabData below
			// reads the copy; the original is put back once every group is generated.
			trunk.mesh = mesh;
		}

		var myFilter = GetComponent<MeshFilter>();
		// Each part's matrix maps its vertices into this object's local space, so the merged
		// meshes sit correctly under it.
		var matrix = transform.worldToLocalMatrix;
		var filters = tree.GetComponentsInChildren<MeshFilter>(true);

		foreach (var f in filters)
		{
			if (f == myFilter) continue;

			var t = f.transform;
			var inst = new MeshInstance();
			inst.ren = f.GetComponent<Renderer>();
			if (inst.ren == null) continue;

			var mat = inst.ren.sharedMaterial;
			if (mat == null) continue;

			inst.matrix = matrix * t.localToWorldMatrix;
			inst.filter = f;
			inst.prefab = f.gameObject;
			inst.prefabMeshData = MergeMeshes.GetPrefabData(f.sharedMesh, true, false, true);

			if (inst.prefabMeshData != null)
			{
				var group = GetMergeGroup(mat, true);
				group.instances.Add(inst);
			}
		}

		for (int i = 0; i < mChildren.size; ++i)
		{
			var group = mChildren.buffer[i];

			group.go = MergeMeshes.CreateGO(gameObject, false, true, -1);
			group.go.name = ("Trees [" + i) + "]";

			if (modification == TreeModification.Oak)
			{
				MergeMeshes.Generate(group, new MergeMeshes.MeshModification(CommonModification), null, OakTreeModification, true);
			}
			else if (modification == TreeModification.Pine)
			{
				MergeMeshes.Generate(group, new MergeMeshes.MeshModification(CommonModification), null, PineTreeModification, true);
			}
			else if (modification == TreeModification.Palm)
			{
				MergeMeshes.Generate(group, new MergeMeshes.MeshModification(CommonModification), null, GreenToAlphaModification, true);
			}
			else if (modification == TreeModification.Cactus)
			{
				MergeMeshes.Generate(group, new MergeMeshes.MeshModification(CommonModification), null, NoColorModification, true);
			}
			else if (modification == TreeModification.Reeds)
			{
				MergeMeshes.Generate(group, new MergeMeshes.MeshModification(CommonModification), null, GreenReedModification, true);
			}
			else if (modification == TreeModification.Grass)
			{
				MergeMeshes.Generate(group, new MergeMeshes.MeshModification(CommonModification), null, GrassModification, true);
			}
			else
			{
				MergeMeshes.Generate(group, null, null, null, true);
			}
		}

		// Groups are built per call; clearing stops a second Create from regenerating the previous
		// groups.
		mChildren.Clear();

		if (originalTrunk != null)
		{
			// This destroys the copy assigned above before the original is restored; both steps
			// must stay after Generate.
			NGUITools.DestroyImmediate(trunk.sharedMesh);
			trunk.sharedMesh = originalTrunk;
		}
	}

	/// <summary>
	/// Get the merge group associated with the specified material.
	/// </summary>

	public MergeGroup2 GetMergeGroup (Material mat, bool createIfMissing = false)
	{
		for (int i = 0, imax = mChildren.size; i < imax; ++i)
		{
			var group = mChildren.buffer[i];
			// Groups match by material reference, so parts share a group only if they use the same
			// material asset.
			if (group.mat == mat) return group;
		}

		if (createIfMissing)
		{
			var group = new MergeGroup2();
			group.mat = mat;
			mChildren.Add(group);
			return group;
		}
		return null;
	}

	/// <summary>
	/// Get the horizontal and vertical extents of the specified mesh. The horizontal distance is guaranteed to be positive, and the vertical exent is only allowed to be positive or 0.
	/// </summary>

	public static Vector2 GetExtents (Vector3[] verts)
	{
		// Determine the horizontal and vertical extents
		Vector2 extents = new Vector2(float.MinValue, float.MinValue);

		for (int i = 0, imax = verts.Length; i < imax; ++i)
		{
			Vector3 v = verts[i];
			// The squared horizontal distance is compared, and the root is taken once at the end.
			v.x = v.x * v.x + v.z * v.z;
			if (v.y < 0f) v.y = 0f;
			if (v.x > extents.x) extents.x = v.x;
			if (v.y > extents.y) extents.y = v.y;
		}

		extents.x = Mathf.Sqrt(extents.x);
		return extents;
	}

	/// <summary>
	/// Strip the UVs and preserve the blue channel in the colors.
	/// </summary>

	void CommonModification (MergeMeshes.MeshData data)
	{
		data.uv1 = null;
		int count = data.verts.Length;
		if (data.cols == null || data.cols.Length != count) data.cols = new Color32[count];

		for (int i = 0; i < count; ++i)
		{
			Color32 col = data.cols[i];
			// Blue is scaled, e.g. 200 at colorEffect 0.5 becomes 100; small values can round to
			// 0, which the presets treat as no branch.
			col.b = (byte)Mathf.RoundToInt(col.b * colorEffect);
			data.cols[i] = col;
		}
	}

	/// <summary>
	/// Normalize the normals on the trunk part of the tree, and set the alpha value to reflect how much that part of the tree sways in the wind.
	/// The better the normal, the more windwardly it will sway.
	/// </summary>

	void OakTreeModification (MergeMeshes.MeshData data)
	{
		int count = data.verts.Length;

		Vector3 ext = GetExtents(data.verts);
		// Zero extents would make the reciprocals below infinite.
		if (ext.x == 0f || ext.y == 0f)
		{
			Debug.LogError("Invalid extents");
			return;
		}

		float hDist = 1f / ext.x;
		float vDist = 1f / ext.y;

		for (int i = 0; i < count; ++i)
		{
			Vector3 v = data.verts[i];
			Color32 c = data.cols[i];
			Vector3 n = data.verts[i];
			// The 0.01 lift keeps the outward direction from being zero-length at the origin and
			// tilts it upward.
			n.y = Mathf.Max(0f, v.y) + 0.01f;
			n.Normalize();

			// Original normal points inward if the branch is fully under the influence of the main colider
			data.norms[i] = Vector3.Lerp(Vector3.Lerp(data.norms[i], n, c.b / 255f).normalized, Vector3.up, normalUpFactor);

			c.r = 255;
			c.g = 255;
			c.b = (c.b == 0) ? (byte)0 : (byte)255;

			if (v.y < 0f) v.y = 0f;

			// Horizontal distance is normalized, vertical distance is specified in world space as "make all trees X units tall".
			v.x = Mathf.Sqrt(v.x * v.x + v.z * v.z) * hDist;
			v.y *= vDist;
				
			// This is what produces the most pleasant effect on the trunk.
			// Top of the tree moves most, vertical direction is secondary. This must be nonlinear for best results.
			float dist = v.x - 0.15f;
			dist = Mathf.Max(0f, dist);
			dist = (1f - dist);
			dist *= dist;
			dist = 1f - dist;

			// Tree is assumed to be touching the ground
			c.a = (byte)Mathf.RoundToInt(255f * Mathf.Lerp(dist, v.y, v.y) * windEffect);
			data.cols[i] = c;
		}
	}

	void PineTreeModification (MergeMeshes.MeshData data)
	{
		int count = data.verts.Length;

		Vector3 ext = GetExtents(data.verts);
		if (ext.x == 0f || ext.y == 0f)
		{
			Debug.LogError("Invalid extents");
			return;
		}

		float hDist = 1f / ext.x;
		float vDist = 1f / ext.y;

		for (int i = 0; i < count; ++i)
		{
			Vector3 v = data.verts[i];
			Color32 c = data.cols[i];

			if (v.y < 0f) v.y = 0f;

			// Horizontal distance is normalized, vertical distance is specified in world space as "make all trees X units tall".
			v.x = Mathf.Sqrt(v.x * v.x + v.z * v.z) * hDist;
			v.y *= vDist;

			// Clumpy horizontal movement to replicate branch sway
			float x = 1f - v.y;
			x *= x;
			float xx = x * x;
			xx = 1f - xx;

			x = 1f - x;
			v.y = (v.y + x) * 0.5f;

			float dist = v.x - 0.15f;
			dist = Mathf.Max(0f, dist);
			dist = (1f - dist);
			dist *= dist;
			dist = 1f - dist;

			float red = c.r / 255f;
			c.r = 255;
			c.g = 255;
			c.b = (c.b == 0) ? (byte)0 : (byte)255;
			// Weighting by height squared keeps the horizontal term dominant for longer than in
			// the oak preset.
			c.a = (byte)Mathf.RoundToInt(255f * Mathf.Lerp(dist, v.y, v.y * v.y) * windEffect);
			data.cols[i] = c;

			// Normalize the normals on the branch faces
			if (c.b != 0)
			{
				data.norms[i] = Vector3.Lerp(data.norms[i], Vector3.up, xx * (1f - red)).normalized;
			}
			else
			{
				data.norms[i] = data.norms[i].normalized;
			}
		}
	}

	/// <summary>
	/// Green vertex color means the alpha is how much that part of the mesh should sway.
	/// </summary>

	void GreenToAlphaModification (MergeMeshes.MeshData data)
	{
		for (int i = 0, imax = data.cols.Length; i < imax; ++i)
		{
			Color32 c = data.cols[i];
			// Alpha is read from green before green is overwritten, e.g. green 200 at windEffect
			// 0.5 gives 100.
			c.a = (byte)Mathf.RoundToInt(c.g * windEffect);
			c.r = 255;
			c.g = 255;
			c.b = (c.b == 0) ? (byte)0 : (byte)255;
			data.cols[i] = c;

			Vector3 v = data.verts[i];

			// Normalize the normal
			Vector3 n = v;
			n.y = Mathf.Max(0f, v.y) + 0.01f;
			n.Normalize();

			if (c.b != 0)
			{
				// The weight uses raw local positions, and Vector3.Lerp clamps it to 0..1.
				data.norms[i] = Vector3.Lerp(data.norms[i], n, Mathf.Lerp(v.x, v.y, v.y)).normalized;
			}
			else
			{
				data.norms[i] = data.norms[i].normalized;
			}
		}
	}

	/// <summary>
	/// Green vertex color means the alpha is how much that part of the mesh should sway.
	/// </summary>

	void NoColorModification (MergeMeshes.MeshData data)
	{
		for (int i = 0, imax = data.cols.Length; i < imax; ++i)
		{
			Color32 c = data.cols[i];
			c.a = (byte)Mathf.RoundToInt(c.g * windEffect);
			c.r = 255;
			c.g = 255;
			// Blue is always 255 here, unlike the other presets.
			c.b = 255;
			data.cols[i] = c;
			data.norms[i] = data.norms[i].normalized;
		}
	}

	/// <summary>
	/// Green vertex color means the alpha is how much that part of the mesh should sway.
	/// </summary>

	void GreenReedModification (MergeMeshes.MeshData data)
	{
		for (int i = 0, imax = data.cols.Length; i < imax; ++i)
		{
			Color32 c = data.cols[i];
			c.a = (byte)Mathf.RoundToInt(c.g * windEffect);
			c.r = 255;
			c.g = 255;
			c.b = (c.b == 0) ? (byte)0 : (byte)255;
			data.cols[i] = c;

			Vector3 v = data.verts[i];

			Vector3 n = v;
			n.y = Mathf.Max(0f, v.y) + 0.01f;
			n.Normalize();

			data.norms[i] = Vector3.up;
		}
	}

	/// <summary>
	/// The vertex height determines how much that part of the mesh should sway.
	/// </summary>

	void GrassModification (MergeMeshes.MeshData data)
	{
		for (int i = 0, imax = data.cols.Length; i < imax; ++i)
		{
			Vector3 v = data.verts[i];
			Color32 c = data.cols[i];

			c.r = 255;
			c.g = 255;
			c.b = 255;
			// Height is clamped to 0..1 local units, e.g. 0.4 gives alpha 102 at windEffect 1.
			c.a = (byte)Mathf.RoundToInt(Mathf.Clamp01(v.y) * 255f * windEffect);
			data.cols[i] = c;

			Vector3 n = v;
			n.y = Mathf.Max(0f, v.y) + 0.01f;
			n.Normalize();
			data.norms[i] = Vector3.up;
		}
	}
}

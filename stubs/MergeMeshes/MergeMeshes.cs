// Stand-in for the mesh-merging asset: combines many mesh instances into one mesh per material, each instance's
// vertices moved by its matrix into the merged object's space.
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Merges mesh instances into one mesh (one draw call) per material.
/// </summary>

public class MergeMeshes : MonoBehaviour
{
	/// <summary>
	/// Change made to mesh data while it is being merged.
	/// </summary>

	public delegate void MeshModification (MeshData data);

	/// <summary>
	/// Mesh channels held as arrays. A channel is absent when its array is null or empty.
	/// </summary>

	public class MeshData
	{
		public Vector3[] verts;
		public Vector3[] norms;
		public Vector4[] tans;
		public Vector2[] uv0;
		public Vector2[] uv1;
		public Color32[] cols;
		public int[] tris;
		public Bounds bounds;

		/// <summary>
		/// Clear this mesh data so it can be reused.
		/// </summary>

		public virtual void Clear ()
		{
			verts = null;
			norms = null;
			tans = null;
			uv0 = null;
			uv1 = null;
			cols = null;
			tris = null;
			bounds = new Bounds();
		}
	}

	/// <summary>
	/// Mesh data read from a prefab's mesh, shared by all the instances of that prefab.
	/// </summary>

	public class PrefabMeshData : MeshData { }

	/// <summary>
	/// One placement of a prefab's mesh data: 'matrix' moves it into the merged mesh's space. Disabled instances are left out;
	/// 'used' is the caller's own mark.
	/// </summary>

	public class ObjectInstance
	{
		public Matrix4x4 matrix = Matrix4x4.identity;
		public PrefabMeshData prefabMeshData;
		public bool enabled = true;
		public bool used = false;
	}

	/// <summary>
	/// An instance that comes from an object in the scene.
	/// </summary>

	public class UnityObjectInstance : ObjectInstance
	{
		public Renderer ren;
		public MeshFilter filter;
		public GameObject prefab;
	}

	/// <summary>
	/// Instances sharing one material, merged into the mesh shown by 'go' (its renderer is 'ren'). 'lodObject' is a
	/// component the caller ties to the result.
	/// </summary>

	public class MergeGroup
	{
		public Material mat;
		public GameObject go;
		public Renderer ren;
		public Component lodObject;
		public TNet.List<UnityObjectInstance> instances = new TNet.List<UnityObjectInstance>();
	}

	static int mActive = 0;

	/// <summary>
	/// Number of merges in progress (they may run on worker threads).
	/// </summary>

	static public int activeCount { get { return mActive; } }

	/// <summary>
	/// Called for each merged group once a merge is done.
	/// </summary>

	public delegate void OnFinishedMerging (MergeGroup group);

	/// <summary>
	/// Object copied under this one to show each merged mesh (it gets a mesh filter and renderer if it has none); without
	/// it, a plain object is made.
	/// </summary>

	public GameObject prefab;

	/// <summary>
	/// Called for each merged group once a merge is done.
	/// </summary>

	[System.NonSerialized] public OnFinishedMerging onFinishedMerging;

	[System.NonSerialized] TNet.List<MergeGroup> mGroups = new TNet.List<MergeGroup>();
	[System.NonSerialized] bool mMerging = false;
	[System.NonSerialized] int mRequest = 0;

	/// <summary>
	/// Whether no merge is in progress.
	/// </summary>

	public bool readyToMerge { get { return !mMerging; } }

	/// <summary>
	/// Merge the visible meshes under this object, one mesh per material, on a worker thread; the merged meshes show
	/// under this object when done, and the originals' renderers are turned off if asked.
	/// </summary>

	public void Merge (bool hideOriginals)
	{
		CancelMerging();
		var groups = new TNet.List<MergeGroup>();
		var rens = GetComponentsInChildren<MeshRenderer>();
		Matrix4x4 toLocal = transform.worldToLocalMatrix;

		for (int i = 0; i < rens.Length; ++i)
		{
			var ren = rens[i];
			var filter = ren.GetComponent<MeshFilter>();
			if (!ren.enabled || !ren.gameObject.activeInHierarchy || filter == null || filter.sharedMesh == null) continue;

			MergeGroup group = null;
			for (int g = 0; g < groups.size; ++g) if (groups.buffer[g].mat == ren.sharedMaterial) group = groups.buffer[g];

			if (group == null)
			{
				group = new MergeGroup();
				group.mat = ren.sharedMaterial;
				groups.Add(group);
			}

			var inst = new UnityObjectInstance();
			inst.ren = ren;
			inst.filter = filter;
			inst.matrix = toLocal * ren.transform.localToWorldMatrix;
			inst.prefabMeshData = GetPrefabData(filter.sharedMesh, true, false, true);
			group.instances.Add(inst);
		}

		mMerging = true;
		Interlocked.Increment(ref mActive);
		int request = mRequest;
		var results = new MeshData[groups.size];

		TNet.WorkerThread.Create(delegate ()
		{
			for (int g = 0; g < groups.size; ++g)
				results[g] = Merge(groups.buffer[g].instances.buffer, groups.buffer[g].instances.size, null, null, null);
		},
		delegate ()
		{
			if (request != mRequest) return;
			mMerging = false;
			Interlocked.Decrement(ref mActive);

			for (int g = 0; g < groups.size; ++g)
			{
				var group = groups.buffer[g];
				group.go = (prefab != null) ? Instantiate(prefab, transform) : CreateGO(gameObject, true, true, -1);
				if (group.go.GetComponent<MeshFilter>() == null) group.go.AddComponent<MeshFilter>();
				if (group.go.GetComponent<MeshRenderer>() == null) group.go.AddComponent<MeshRenderer>();
				Show(group, results[g]);
				mGroups.Add(group);

				if (hideOriginals)
					for (int b = 0; b < group.instances.size; ++b) group.instances.buffer[b].ren.enabled = false;
				if (onFinishedMerging != null) onFinishedMerging(group);
			}
		});
	}

	/// <summary>
	/// Stop the merge in progress; its result is dropped.
	/// </summary>

	public void CancelMerging ()
	{
		++mRequest;

		if (mMerging)
		{
			mMerging = false;
			Interlocked.Decrement(ref mActive);
		}
	}

	/// <summary>
	/// Remove the merged meshes and show the original ones again.
	/// </summary>

	public void Clear ()
	{
		for (int g = 0; g < mGroups.size; ++g)
		{
			var group = mGroups.buffer[g];
			for (int b = 0; b < group.instances.size; ++b) if (group.instances.buffer[b].ren) group.instances.buffer[b].ren.enabled = true;
		}
		Release();
	}

	/// <summary>
	/// Destroy the merged meshes and their objects.
	/// </summary>

	public void Release ()
	{
		for (int g = 0; g < mGroups.size; ++g)
		{
			var go = mGroups.buffer[g].go;
			Destroy(go.GetComponent<MeshFilter>().sharedMesh);
			go.SetActive(false);
			Destroy(go);
		}
		mGroups.Clear();
	}

	void OnDestroy () { CancelMerging(); }

	/// <summary>
	/// Read the mesh's data for merging: positions, triangles, both UV sets, and optionally normals, tangents and colours.
	/// Null when there is no mesh or it has no vertices.
	/// </summary>

	static public PrefabMeshData GetPrefabData (Mesh mesh, bool normals, bool tangents, bool colors)
	{
		if (mesh == null || mesh.vertexCount == 0) return null;
		var d = new PrefabMeshData();
		d.verts = mesh.vertices;
		d.tris = mesh.triangles;
		d.uv0 = mesh.uv;
		d.uv1 = mesh.uv2;
		if (normals) d.norms = mesh.normals;
		if (tangents) d.tans = mesh.tangents;
		if (colors) d.cols = mesh.colors32;
		d.bounds = mesh.bounds;
		return d;
	}

	/// <summary>
	/// Create the object that shows a merged mesh: a child of 'parent' at its origin, with a mesh filter and renderer.
	/// A negative layer means the parent's layer.
	/// </summary>

	static public GameObject CreateGO (GameObject parent, bool castShadows, bool receiveShadows, int layer)
	{
		var go = new GameObject("Merged Mesh");
		go.layer = (layer < 0) ? parent.layer : layer;
		var t = go.transform;
		t.parent = parent.transform;
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
		go.AddComponent<MeshFilter>();
		var ren = go.AddComponent<MeshRenderer>();
		ren.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
		ren.receiveShadows = receiveShadows;
		return go;
	}

	/// <summary>
	/// Merge the group's instances into one mesh shown by group.go with the group's material.
	/// 'onInstance' changes each instance's copy of the data in its own space, 'onTransformed' after it was moved into
	/// the merged space, 'onMerged' the merged result. 'release' empties the instance list afterwards.
	/// </summary>

	static public void Generate (MergeGroup group, MeshModification onInstance, MeshModification onTransformed, MeshModification onMerged, bool release)
	{
		Interlocked.Increment(ref mActive);
		var data = Merge(group.instances.buffer, group.instances.size, null, onInstance, onTransformed);

		if (onMerged != null)
		{
			onMerged(data);
			data.bounds = CalculateBounds(data.verts);
		}

		Show(group, data);
		if (release) group.instances.Clear();
		Interlocked.Decrement(ref mActive);
	}

	/// <summary>
	/// Show the merged data as group.go's mesh with the group's material.
	/// </summary>

	static void Show (MergeGroup group, MeshData data)
	{
		var mesh = new Mesh();
		mesh.name = group.go.name;
		mesh.vertices = data.verts;
		if (data.norms != null) mesh.normals = data.norms;
		if (data.tans != null) mesh.tangents = data.tans;
		if (data.uv0 != null) mesh.uv = data.uv0;
		if (data.uv1 != null) mesh.uv2 = data.uv1;
		if (data.cols != null) mesh.colors32 = data.cols;
		mesh.triangles = data.tris;
		mesh.bounds = data.bounds;

		group.go.GetComponent<MeshFilter>().sharedMesh = mesh;
		group.ren = group.go.GetComponent<Renderer>();
		group.ren.sharedMaterial = group.mat;
	}

	/// <summary>
	/// Merge the enabled instances into 'data' (reused when given) and return it. Safe to call from a worker thread.
	/// </summary>

	static public MeshData ManualMerge (TNet.List<ObjectInstance> list, MeshData data)
	{
		Interlocked.Increment(ref mActive);
		data = Merge(list.buffer, list.size, data, null, null);
		Interlocked.Decrement(ref mActive);
		return data;
	}

	/// <summary>
	/// Whether the channel holds one value per vertex.
	/// </summary>

	static bool Has<T> (T[] channel, MeshData d) { return channel != null && channel.Length == d.verts.Length; }

	static T[] Copy<T> (T[] channel, MeshData src) { return Has(channel, src) ? (T[])channel.Clone() : null; }

	/// <summary>
	/// Merge the first 'size' enabled instances. A channel present in any of them is kept; instances without it get zeros there.
	/// </summary>

	static MeshData Merge (ObjectInstance[] list, int size, MeshData result, MeshModification onInstance, MeshModification onTransformed)
	{
		var parts = new List<MeshData>(size);
		int vc = 0, tc = 0;
		bool hasN = false, hasT = false, hasUV0 = false, hasUV1 = false, hasC = false;

		for (int i = 0; i < size; ++i)
		{
			var inst = list[i];
			if (!inst.enabled || inst.prefabMeshData == null) continue;
			var d = Place(inst, onInstance, onTransformed);
			parts.Add(d);
			vc += d.verts.Length;
			tc += d.tris.Length;
			hasN |= Has(d.norms, d);
			hasT |= Has(d.tans, d);
			hasUV0 |= Has(d.uv0, d);
			hasUV1 |= Has(d.uv1, d);
			hasC |= Has(d.cols, d);
		}

		if (result == null) result = new MeshData();
		else result.Clear();

		result.verts = new Vector3[vc];
		result.tris = new int[tc];
		if (hasN) result.norms = new Vector3[vc];
		if (hasT) result.tans = new Vector4[vc];
		if (hasUV0) result.uv0 = new Vector2[vc];
		if (hasUV1) result.uv1 = new Vector2[vc];
		if (hasC) result.cols = new Color32[vc];

		int v = 0, t = 0;

		for (int i = 0; i < parts.Count; ++i)
		{
			var d = parts[i];
			int count = d.verts.Length;
			d.verts.CopyTo(result.verts, v);
			if (Has(d.norms, d)) d.norms.CopyTo(result.norms, v);
			if (Has(d.tans, d)) d.tans.CopyTo(result.tans, v);
			if (Has(d.uv0, d)) d.uv0.CopyTo(result.uv0, v);
			if (Has(d.uv1, d)) d.uv1.CopyTo(result.uv1, v);
			if (Has(d.cols, d)) d.cols.CopyTo(result.cols, v);
			for (int b = 0; b < d.tris.Length; ++b) result.tris[t++] = d.tris[b] + v;
			v += count;
		}
		result.bounds = CalculateBounds(result.verts);
		return result;
	}

	/// <summary>
	/// Copy of the instance's data moved by its matrix, with the modifications applied before and after the move.
	/// </summary>

	static MeshData Place (ObjectInstance inst, MeshModification onInstance, MeshModification onTransformed)
	{
		var src = inst.prefabMeshData;
		var d = new MeshData();
		d.verts = (Vector3[])src.verts.Clone();
		d.tris = src.tris;
		d.norms = Copy(src.norms, src);
		d.tans = Copy(src.tans, src);
		d.uv0 = Copy(src.uv0, src);
		d.uv1 = Copy(src.uv1, src);
		d.cols = Copy(src.cols, src);
		if (onInstance != null) onInstance(d);

		Matrix4x4 m = inst.matrix;
		bool hasN = Has(d.norms, d), hasT = Has(d.tans, d);

		for (int i = 0; i < d.verts.Length; ++i)
		{
			d.verts[i] = m.MultiplyPoint3x4(d.verts[i]);
			if (hasN) d.norms[i] = m.MultiplyVector(d.norms[i]).normalized;

			if (hasT)
			{
				Vector4 tan = d.tans[i];
				Vector3 dir = m.MultiplyVector(new Vector3(tan.x, tan.y, tan.z)).normalized;
				d.tans[i] = new Vector4(dir.x, dir.y, dir.z, tan.w);
			}
		}

		if (onTransformed != null) onTransformed(d);
		return d;
	}

	/// <summary>
	/// Box around the points (empty at the origin when there are none).
	/// </summary>

	static Bounds CalculateBounds (Vector3[] verts)
	{
		if (verts.Length == 0) return new Bounds();
		var b = new Bounds(verts[0], Vector3.zero);
		for (int i = 1; i < verts.Length; ++i) b.Encapsulate(verts[i]);
		return b;
	}
}

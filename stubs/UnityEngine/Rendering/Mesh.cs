// Stand-in for the engine's Mesh: holds vertex data and submeshes, computes normals and bounds.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// Geometry data: vertices, their attributes and triangle lists (one per submesh).
/// </summary>

public class Mesh : Object
{
	Vector3[] mVerts = new Vector3[0];
	Vector3[] mNormals = new Vector3[0];
	Vector4[] mTans = new Vector4[0];
	Color32[] mCols = new Color32[0];
	Vector4[][] mUVs = new Vector4[8][];
	List<int[]> mSubs = new List<int[]>();
	Bounds mBounds;
	bool mReadable = true;

	/// <summary>
	/// Count of the changes made to the vertices or triangles, which colliders compare to know when to read them again.
	/// </summary>

	internal int version;

	/// <summary>
	/// Whether scripts can still read the data (false after UploadMeshData(true)).
	/// </summary>

	public bool isReadable { get { return mReadable; } }

	/// <summary>
	/// Axis-aligned box around the vertices, in the mesh's own space.
	/// </summary>

	public Bounds bounds { get { return mBounds; } set { mBounds = value; } }

	/// <summary>
	/// Number of vertices.
	/// </summary>

	public int vertexCount { get { return mVerts.Length; } }

	/// <summary>
	/// Number of triangle lists.
	/// </summary>

	public int subMeshCount { get { return mSubs.Count; } set { ++version; while (mSubs.Count < value) mSubs.Add(new int[0]); if (mSubs.Count > value) mSubs.RemoveRange(value, mSubs.Count - value); } }

	/// <summary>
	/// Vertex positions (a copy).
	/// </summary>

	public Vector3[] vertices { get { return (Vector3[])mVerts.Clone(); } set { ++version; mVerts = (Vector3[])value.Clone(); } }

	/// <summary>
	/// Vertex normals (a copy).
	/// </summary>

	public Vector3[] normals { get { return (Vector3[])mNormals.Clone(); } set { mNormals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }

	/// <summary>
	/// Vertex tangents (a copy).
	/// </summary>

	public Vector4[] tangents { get { return (Vector4[])mTans.Clone(); } set { mTans = value != null ? (Vector4[])value.Clone() : new Vector4[0]; } }

	/// <summary>
	/// Vertex colours (a copy).
	/// </summary>

	public Color32[] colors32 { get { return (Color32[])mCols.Clone(); } set { mCols = value != null ? (Color32[])value.Clone() : new Color32[0]; } }

	/// <summary>
	/// First texture coordinate channel.
	/// </summary>

	public Vector2[] uv { get { return GetUV2(0); } set { SetUV2(0, value); } }

	/// <summary>
	/// Second texture coordinate channel.
	/// </summary>

	public Vector2[] uv2 { get { return GetUV2(1); } set { SetUV2(1, value); } }

	/// <summary>
	/// All submeshes' triangles joined into one list; setting it makes a single submesh.
	/// </summary>

	public int[] triangles
	{
		get
		{
			var all = new List<int>();
			for (int i = 0; i < mSubs.Count; ++i) all.AddRange(mSubs[i]);
			return all.ToArray();
		}
		set
		{
			++version;
			mSubs.Clear();
			mSubs.Add((int[])value.Clone());
			RecalculateBounds();
		}
	}

	Vector2[] GetUV2 (int channel)
	{
		var src = mUVs[channel];
		var uv = new Vector2[src != null ? src.Length : 0];
		for (int i = 0; i < uv.Length; ++i) uv[i] = new Vector2(src[i].x, src[i].y);
		return uv;
	}

	void SetUV2 (int channel, Vector2[] uv)
	{
		var dst = new Vector4[uv != null ? uv.Length : 0];
		for (int i = 0; i < dst.Length; ++i) dst[i] = new Vector4(uv[i].x, uv[i].y, 0f, 0f);
		mUVs[channel] = dst;
	}

	/// <summary>
	/// Remove all vertex data and triangles.
	/// </summary>

	public void Clear (bool keepVertexLayout = true)
	{
		++version;
		mVerts = new Vector3[0];
		mNormals = new Vector3[0];
		mTans = new Vector4[0];
		mCols = new Color32[0];
		mUVs = new Vector4[8][];
		mSubs.Clear();
		mBounds = new Bounds();
	}

	/// <summary>
	/// Set the vertex positions from a list.
	/// </summary>

	public void SetVertices (List<Vector3> inVertices) { ++version; mVerts = inVertices.ToArray(); }

	/// <summary>
	/// Set the normals from a list.
	/// </summary>

	public void SetNormals (List<Vector3> inNormals) { mNormals = inNormals.ToArray(); }

	/// <summary>
	/// Set the tangents from a list.
	/// </summary>

	public void SetTangents (List<Vector4> inTangents) { mTans = inTangents.ToArray(); }

	/// <summary>
	/// Set a texture coordinate channel from 2D coordinates.
	/// </summary>

	public void SetUVs (int channel, List<Vector2> uvs) { SetUV2(channel, uvs.ToArray()); }

	/// <summary>
	/// Set a texture coordinate channel from 4D coordinates.
	/// </summary>

	public void SetUVs (int channel, List<Vector4> uvs) { mUVs[channel] = uvs.ToArray(); }

	/// <summary>
	/// Copy the vertex positions into a list.
	/// </summary>

	public void GetVertices (List<Vector3> list) { list.Clear(); list.AddRange(mVerts); }

	/// <summary>
	/// Copy the normals into a list.
	/// </summary>

	public void GetNormals (List<Vector3> list) { list.Clear(); list.AddRange(mNormals); }

	/// <summary>
	/// Copy the tangents into a list.
	/// </summary>

	public void GetTangents (List<Vector4> list) { list.Clear(); list.AddRange(mTans); }

	/// <summary>
	/// Copy a texture coordinate channel into a list of 2D coordinates.
	/// </summary>

	public void GetUVs (int channel, List<Vector2> list) { list.Clear(); list.AddRange(GetUV2(channel)); }

	/// <summary>
	/// Set the triangles of one submesh.
	/// </summary>

	public void SetTriangles (int[] tris, int submesh, bool calculateBounds = true)
	{
		++version;
		if (mSubs.Count <= submesh) subMeshCount = submesh + 1;
		mSubs[submesh] = (int[])tris.Clone();
		if (calculateBounds) RecalculateBounds();
	}

	/// <summary>
	/// Set the triangles of one submesh from a list.
	/// </summary>

	public void SetTriangles (List<int> tris, int submesh, bool calculateBounds = true) { SetTriangles(tris.ToArray(), submesh, calculateBounds); }

	/// <summary>
	/// Triangles of one submesh (a copy).
	/// </summary>

	public int[] GetTriangles (int submesh) { return (int[])mSubs[submesh].Clone(); }

	/// <summary>
	/// Number of indices in one submesh.
	/// </summary>

	public uint GetIndexCount (int submesh) { return (uint)mSubs[submesh].Length; }

	/// <summary>
	/// Where one submesh starts in the joined index list.
	/// </summary>

	public uint GetIndexStart (int submesh)
	{
		uint start = 0;
		for (int i = 0; i < submesh; ++i) start += (uint)mSubs[i].Length;
		return start;
	}

	/// <summary>
	/// Fit the bounds around the vertices.
	/// </summary>

	public void RecalculateBounds ()
	{
		if (mVerts.Length == 0) { mBounds = new Bounds(); return; }
		Vector3 min = mVerts[0], max = mVerts[0];

		for (int i = 1; i < mVerts.Length; ++i)
		{
			min = Vector3.Min(min, mVerts[i]);
			max = Vector3.Max(max, mVerts[i]);
		}
		mBounds = new Bounds((min + max) * 0.5f, max - min);
	}

	/// <summary>
	/// Normals from the triangles: each vertex gets the area-weighted average of its faces' normals.
	/// </summary>

	public void RecalculateNormals ()
	{
		var n = new Vector3[mVerts.Length];

		for (int s = 0; s < mSubs.Count; ++s)
		{
			int[] t = mSubs[s];

			for (int i = 0; i + 2 < t.Length; i += 3)
			{
				Vector3 a = mVerts[t[i]];
				Vector3 face = Vector3.Cross(mVerts[t[i + 1]] - a, mVerts[t[i + 2]] - a);
				n[t[i]] += face;
				n[t[i + 1]] += face;
				n[t[i + 2]] += face;
			}
		}
		for (int i = 0; i < n.Length; ++i) n[i] = n[i].normalized;
		mNormals = n;
	}

	/// <summary>
	/// Give another mesh this mesh's data (the arrays are never changed in place, so they can be shared).
	/// </summary>

	internal Mesh CopyTo (Mesh m)
	{
		m.mVerts = mVerts; m.mNormals = mNormals; m.mTans = mTans; m.mCols = mCols;
		m.mUVs = (Vector4[][])mUVs.Clone(); m.mSubs = new List<int[]>(mSubs); m.mBounds = mBounds;
		return m;
	}

	/// <summary>
	/// Send the data to the graphics card (there is none); marking it no longer readable is remembered.
	/// </summary>

	public void UploadMeshData (bool markNoLongerReadable) { if (markNoLongerReadable) mReadable = false; }
}
}

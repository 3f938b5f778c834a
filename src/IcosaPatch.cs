using UnityEngine;
using TNet;

/// <summary>
/// Singular icosohedron mesh patch.
/// </summary>

public class IcosaPatch : MonoBehaviour
{
	public Material material;

	[System.NonSerialized] public Matrix4x4D localToWorld;
	[System.NonSerialized] public Matrix4x4D worldToLocal;
	[System.NonSerialized] public Vector3D center;
	[System.NonSerialized] public double size;
	[System.NonSerialized] public Vector3D v0, v1, v2;
	[System.NonSerialized] public List<IcosaPatch> neighbors = new List<IcosaPatch>();

	public delegate Vector3D UpdateVertex (Vector3D pos);
	public UpdateVertex updateVertex;

	Mesh mMesh;
	MeshFilter mFilter;
	MeshCollider mCol;
	Renderer mRen;
	Material mMat;

	int mVertexCount = 0;
	List<Vector3D> mNormalizedVerts = new List<Vector3D>();
	List<Vector3D> mVertsD = new List<Vector3D>();
	List<Vector3D> mNormalsD = new List<Vector3D>();
	List<Vector3> mVerts = new List<Vector3>();
	List<Vector3> mNormals = new List<Vector3>();
	List<int> mIndices = new List<int>();

	/// <summary>
	/// Clear everything as this object is being destroyed.
	/// </summary>

	void OnDestroy ()
	{
		if (mRen) Destroy(mRen);
		if (mCol) Destroy(mCol);
		if (mFilter) Destroy(mFilter);
		if (mMesh) Destroy(mMesh);
		if (mMat) Destroy(mMat);
	}

	/// <summary>
	/// Set the vertex, normal data.
	/// </summary>

	void SetMeshData ()
	{
		mMesh.vertices = mVerts.ToArray();
		mMesh.normals = mNormals.ToArray();
		mMesh.triangles = mIndices.ToArray();
		mMesh.RecalculateBounds();
	}

	/// <summary>
	/// The most basic subdivided triangle vertex-adding functionality.
	/// </summary>

	void AddTriangle (int i0, int i1, int i2, int subdivisions)
	{
		if (subdivisions == 0)
		{
			// Add the triangle's indices
			mIndices.Add(i0);
			mIndices.Add(i1);
			mIndices.Add(i2);
		}
		else
		{
			// Create the verts in the middle leading up to the other 3 verts
			int i01 = AddVertex((mNormalizedVerts.buffer[i0] + mNormalizedVerts.buffer[i1]) * 0.5);
			int i12 = AddVertex((mNormalizedVerts.buffer[i1] + mNormalizedVerts.buffer[i2]) * 0.5);
			int i20 = AddVertex((mNormalizedVerts.buffer[i2] + mNormalizedVerts.buffer[i0]) * 0.5);

			// Recursively create triangles
			subdivisions--;
			AddTriangle(i0, i01, i20, subdivisions);
			AddTriangle(i1, i12, i01, subdivisions);
			AddTriangle(i2, i20, i12, subdivisions);
			AddTriangle(i01, i12, i20, subdivisions);
		}
	}

	/// <summary>
	/// Add an additional vertex.
	/// </summary>

	int AddVertex (Vector3D v)
	{
		// Linear search over all vertices makes building quadratic in vertex count; 4 subdivisions
		// of one triangle give 256 triangles and 153 unique vertices.
		v.Normalize();

		for (int i = 0; i < mNormalizedVerts.size; ++i)
		{
			if (mNormalizedVerts.buffer[i].AlmostEquals(v, 1e-10)) return i;
		}

		var index = mNormalizedVerts.size;
		mNormalizedVerts.Add(v);
		// The unit-sphere position is kept for matching, while the displaced position from
		// updateVertex is used for geometry.
		mVertsD.Add((updateVertex != null) ? updateVertex(v) : v);
		mNormalsD.Add(Vector3D.zero);
		return index;
	}

	/// <summary>
	/// Generate vertices and normals for the icosahedron.
	/// </summary>

	public void GenerateVertices ()
	{
		mIndices.Clear();
		mNormalizedVerts.Clear();
		mVertsD.Clear();
		mNormalsD.Clear();
		mVerts.Clear();
		mNormals.Clear();

		// Add the initial triangle -- a patch
		AddVertex(v0);
		AddVertex(v1);
		AddVertex(v2);

		// Subdivide the triangle
		AddTriangle(0, 1, 2, 4);

		// Calculate the normals
		for (int i = 0; i < mIndices.size; )
		{
			int i0 = mIndices.buffer[i++];
			int i1 = mIndices.buffer[i++];
			int i2 = mIndices.buffer[i++];
			// Cross products are added without normalizing, so larger triangles weigh more in each
			// vertex normal.
			var n = Vector3D.Cross(mVertsD.buffer[i1] - mVertsD.buffer[i0], mVertsD.buffer[i2] - mVertsD.buffer[i0]);
			mNormalsD.buffer[i0] += n;
			mNormalsD.buffer[i1] += n;
			mNormalsD.buffer[i2] += n;
		}

		// Convert the vertices to single precision
		for (int i = 0; i < mVertsD.size; ++i)
		{
			var v = mVertsD.buffer[i];
			// Normals are not converted here; SmoothNormals must run before the mesh data is set.
			mVerts.Add(new Vector3((float)v.x, (float)v.y, (float)v.z));
		}
	}

	/// <summary>
	/// Update the mesh's collider and buffer data.
	/// </summary>

	public void UpdateMeshData (bool reset = false)
	{
		if (mMesh == null)
		{
			mVertexCount = mVerts.size;
			mMesh = new Mesh();
			mMesh.name = name;
			SetMeshData();

			var go = gameObject;
			mFilter = NGUITools.AddMissingComponent<MeshFilter>(go);
			mFilter.mesh = mMesh;

			mMat = new Material(material);
			mRen = NGUITools.AddMissingComponent<MeshRenderer>(go);
			mRen.sharedMaterial = mMat;
			mRen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

			mCol = NGUITools.AddMissingComponent<MeshCollider>(go);
			mCol.sharedMesh = mMesh;
		}
		else if (reset || mVertexCount != mVerts.size)
		{
			// Use SetMeshData instead of UpdateMeshData if we've deactivated vertices
			mVertexCount = mVerts.size;
			mMesh.Clear();
			SetMeshData();
		}
		else
		{
			// Only indices change between updates. Vertices and normals stay the same.
			mMesh.triangles = mIndices.ToArray();
		}
	}

	bool IsConnectedTo (ref Vector3D v)
	{
		// Patches count as neighbors when any corner is shared within a tolerance of 1e-5.
		if (v0.AlmostEquals( v, 1e-5)) return true;
		if (v1.AlmostEquals( v, 1e-5)) return true;
		if (v2.AlmostEquals( v, 1e-5)) return true;
		return false;
	}

	bool IsConnectedTo (IcosaPatch patch)
	{
		if (patch == this) return false;
		if (IsConnectedTo(ref patch.v0)) return true;
		if (IsConnectedTo(ref patch.v1)) return true;
		if (IsConnectedTo(ref patch.v2)) return true;
		return false;
	}

	public void AddNeighbours (List<IcosaPatch> patches)
	{
		for (int i = 0; i < patches.size; ++i)
		{
			var patch = patches.buffer[i];
			if (neighbors.Contains(patch)) continue;

			if (IsConnectedTo(patch))
			{
				neighbors.Add(patch);
				// Links are added both ways so the pair is stored once per side.
				patch.neighbors.Add(this);
			}
		}
	}

	/// <summary>
	/// Used for smoothing normals between segment boundaries.
	/// </summary>

	bool GetEdgeNormal (ref Vector3D match, ref Vector3D n)
	{
		for (int i = 0; i < mNormalizedVerts.size; ++i)
		{
			// Matching is done on unit-sphere positions, so displacement does not affect which
			// edge vertices line up.
			if (mNormalizedVerts.buffer[i].AlmostEquals(match, 1e-5))
			{
				n = mNormalsD.buffer[i];
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Smooth out the normals.
	/// </summary>

	public void SmoothNormals ()
	{
		mNormals.Clear();
		Vector3D n = Vector3D.zero;

		for (int i = 0; i < mNormalsD.size; ++i)
		{
			var v = mNormalizedVerts.buffer[i];
			var nrm = mNormalsD.buffer[i];

			for (int b = 0; b < neighbors.size; ++b)
			{
				// Summing the neighbor's raw normal for shared vertices gives both sides of a seam
				// the same direction, hiding lighting seams.
				if (neighbors.buffer[b].GetEdgeNormal(ref v, ref n))
					nrm += n;
			}

			nrm.Normalize();
			mNormals.Add(new Vector3((float)nrm.x, (float)nrm.y, (float)nrm.z));
		}
	}
}

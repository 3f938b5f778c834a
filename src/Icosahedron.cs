using UnityEngine;
using TNet;

/// <summary>
/// Generates a basic icosahedron.
/// </summary>

public class Icosahedron : MonoBehaviour
{
	/// <summary>
	/// The icosahedron is defined with the following vertices:
	/// (±X, 0, ±Z)  (0, ±Z, ±X) (±Z, ±X, 0)
	/// Where X = .525731 and Z = .850651
	/// </summary>

	const double X = .5257311121191336;
	const double Z = .8506508083520399;

	/// <summary>
	/// List of all the patches.
	/// </summary>

	public Material material;
	List<IcosaPatch> mPatches = new List<IcosaPatch>();

	void Start ()
	{
		// The twelve vertices are the three mutually perpendicular golden rectangles; X and Z are
		// scaled so each vertex already sits at distance 1 from the centre.
		TNet.Vector3D[] verts = new TNet.Vector3D[]
		{
			new TNet.Vector3D(-X, 0.0, Z),
			new TNet.Vector3D(X, 0.0, Z),
			new TNet.Vector3D(-X, 0.0, -Z),
			new TNet.Vector3D(X, 0.0, -Z),
			new TNet.Vector3D(0.0, Z, X),
			new TNet.Vector3D(0.0, Z, -X),
			new TNet.Vector3D(0.0, -Z, X),
			new TNet.Vector3D(0.0, -Z, -X),
			new TNet.Vector3D(Z, X, 0.0),
			new TNet.Vector3D(-Z, X, 0.0),
			new TNet.Vector3D(Z, -X, 0.0),
			new TNet.Vector3D(-Z, -X, 0.0)
		};

		// Normalizing removes the rounding error left in X and Z so that every patch corner lies
		// exactly on the unit sphere.
		for (int i = 0; i < verts.Length; ++i) verts[i].Normalize();

		// There are 20 faces with 3 indices each, giving 60 entries, which is why the patch loop
		// runs to 60 and consumes three indices per pass.
		int[] indices = new int[]
		{
			0, 1, 4,  0, 4, 9,  9, 4, 5,  4, 8, 5,  4, 1, 8,
			8, 1, 10, 8, 10, 3, 5, 8, 3,  5, 3, 2,  2, 3, 7,
			7, 3, 10, 7, 10, 6, 7, 6, 11, 11, 6, 0, 0, 6, 1,
			6, 10, 1, 9, 11, 0, 9, 2, 11, 9, 5, 2,  7, 11, 2
		};

		// Generate patches
		for (int i = 0; i < 60; )
		{
			// Each patch is named after the index of its first vertex entry, so the names run 0,
			// 3, 6 up to 57 rather than 0 through 19.
			var patch = NGUITools.AddChild<IcosaPatch>(gameObject);
			patch.name = i.ToString();
			patch.material = material;
			patch.updateVertex = UpdateVertex;
			patch.v0 = verts[indices[i++]];
			patch.v1 = verts[indices[i++]];
			patch.v2 = verts[indices[i++]];

			mPatches.Add(patch);
		}

		// Generate vertices for each patch
		for (int i = 0; i < mPatches.size; ++i) mPatches.buffer[i].GenerateVertices();

		// Update neighbors for each patch
		for (int i = 0; i < mPatches.size; ++i) mPatches.buffer[i].AddNeighbours(mPatches);

		// Update normals and mesh data on all patches
		for (int i = 0; i < mPatches.size; ++i)
		{
			// Normals are smoothed only after every patch has its vertices and neighbours, because
			// edge normals depend on the adjacent patches.
			IcosaPatch patch = mPatches.buffer[i];
			patch.SmoothNormals();
			patch.UpdateMeshData(false);
		}
	}

	/// <summary>
	/// Vertex updating function. Can be used to modify the terrain heightmap.
	/// </summary>

	TNet.Vector3D UpdateVertex (TNet.Vector3D v) { return v; }
}

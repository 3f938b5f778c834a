using UnityEngine;
using TNet;

namespace MeshSlicing
{
	/// <summary>
	/// A piece of mesh being sliced: its data in the local space of the object it came from, that object, and how many
	/// fragments the piece should still be cut into.
	/// </summary>

	public class MeshInstance : MeshData
	{
		/// <summary>
		/// Mesh the piece shows once it becomes a fragment: the original's for a piece that wasn't cut, else made from
		/// the piece's data when first asked for (on the main thread).
		/// </summary>

		public Mesh mesh
		{
			get
			{
				if (mMesh == null && tris != null)
				{
					Vector3D[] vd = vertsD;
					var v = new Vector3[vd.Length];
					for (int i = 0; i < vd.Length; ++i) v[i] = vd[i];
					mMesh = new Mesh();
					mMesh.vertices = v;
					if (norms != null && norms.Length == v.Length) mMesh.normals = norms;
					if (tans != null && tans.Length == v.Length) mMesh.tangents = tans;
					if (uv0 != null && uv0.Length == v.Length) mMesh.uv = uv0;
					if (uv1 != null && uv1.Length == v.Length) mMesh.uv2 = uv1;
					if (cols != null && cols.Length == v.Length) mMesh.colors32 = cols;
					mMesh.triangles = tris;
					mMesh.RecalculateBounds();
				}
				return mMesh;
			}
			set { mMesh = value; }
		}

		Mesh mMesh;
		public Material material;

		/// <summary>
		/// Object the piece was cut from; fragments take its position, rotation and scale.
		/// </summary>

		public Transform original;
		public Matrix4x4 local2world;
		public Matrix4x4 world2local;

		/// <summary>
		/// Fragments still to cut this piece into: 0 or 1 leaves it whole, -1 marks a piece that could not be cut.
		/// </summary>

		public int fragments;

		/// <summary>
		/// Whether the fragment may get a mesh collider (a box collider otherwise).
		/// </summary>

		public bool canHaveMeshCollider;

		/// <summary>
		/// Clear the piece's data, and the mesh made from it.
		/// </summary>

		public override void Clear ()
		{
			base.Clear();
			mMesh = null;
		}
	}
}

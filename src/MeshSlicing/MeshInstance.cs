using UnityEngine;

namespace MeshSlicing
{
	/// <summary>
	/// A piece of mesh being sliced: its data in the local space of the object it came from, that object, and how many
	/// fragments the piece should still be cut into.
	/// </summary>

	public class MeshInstance : MeshData
	{
		/// <summary>
		/// Mesh the piece shows once it becomes a fragment.
		/// </summary>

		public Mesh mesh;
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
	}
}

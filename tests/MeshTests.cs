using UnityEngine;
using Xunit;

// Mesh generation by the game's own geometry builders, kept in the engine stand-in's Mesh.
public class MeshTests
{
	[Fact]
	public void FoundationBoxIsClosedAndFacesOutward ()
	{
		Host.Reset();
		Mesh mesh = FoundationGeometry.Get(1f, 1f, 1f, new Vector4(0f, 0f, 1f, 1f), new Vector4(0f, 0f, 1f, 1f));

		// Six faces, one tile each: four vertices and two triangles a face
		Assert.Equal(24, mesh.vertexCount);
		Assert.Equal(36, mesh.triangles.Length);
		Assert.True(mesh.bounds.center == new Vector3(0f, 0.5f, 0f));
		Assert.True(mesh.bounds.size == new Vector3(2f, 1f, 2f));

		// The triangles' winding agrees with the normals the builder wrote: all point outward
		Vector3[] written = mesh.normals;
		mesh.RecalculateNormals();
		Vector3[] computed = mesh.normals;
		for (int i = 0; i < written.Length; ++i) Assert.True(written[i] == computed[i]);

		// Sizes that round to the same tenth share one mesh
		Assert.Same(mesh, FoundationGeometry.Get(1.04f, 0.96f, 1f, Vector4.zero, Vector4.zero));
	}
}

using System.Collections.Generic;
using TNet;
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

		// Sizes that round to the same tenth share one mesh, when their texture mapping is the same
		Assert.Same(mesh, FoundationGeometry.Get(1.04f, 0.96f, 1f, new Vector4(0f, 0f, 1f, 1f), new Vector4(0f, 0f, 1f, 1f)));
	}

	static Mesh FlagFrame (float y)
	{
		Mesh m = new Mesh();
		m.vertices = new Vector3[] { new Vector3(0f, y, 0f), new Vector3(1f, y, 0f), new Vector3(0f, y, 1f) };
		m.normals = new Vector3[] { Vector3.up, Vector3.up, Vector3.up };
		m.tangents = new Vector4[] { new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f) };
		m.uv = new Vector2[] { Vector2.zero, Vector2.right, Vector2.up };
		m.triangles = new int[] { 0, 2, 1 };
		return m;
	}

	[Fact]
	public void FlagPlaysFramesBlendedBetweenItsMeshes ()
	{
		Host.Reset();
		GameObject go = new GameObject("flag");
		MeshFilter filter = go.AddComponent<MeshFilter>();
		AnimatedFlag flag = go.AddComponent<AnimatedFlag>();
		flag.meshes = new Mesh[] { FlagFrame(0f), FlagFrame(1f) };
		flag.animationLength = 0.5f;
		Host.Run(2);
		var shown = new HashSet<Mesh>();

		// 0.5 s at 100 frames a second: 49 frames, rising from the first mesh to the second and back
		for (int i = 0; i < 30; ++i)
		{
			Host.Step();
			Mesh m = filter.sharedMesh;
			shown.Add(m);
			Assert.EndsWith("/49", m.name);
			float p = 2f * (int.Parse(m.name.Substring(6, m.name.IndexOf('/') - 6)) - 1) / 49f;
			Assert.Equal(p <= 1f ? p : 2f - p, m.vertices[2].y, 4);
			Assert.Equal(new int[] { 0, 2, 1 }, m.triangles);
		}
		Assert.True(shown.Count > 20);
	}

	[Fact]
	public void SliceDataWeldsCoincidentCornersFarFromTheOrigin ()
	{
		// Corners 1 and 3 coincide 1000 km out; corner 2 sits 6 cm from corner 0
		var data = new MeshSlicing.MeshData();
		Vector3 far = new Vector3(1000000f, 0f, 1000000f);
		data.verts = new Vector3[] { far, far + Vector3.up, far + new Vector3(0.0625f, 0f, 0f), far + Vector3.up };
		Vector3D[] verts = data.vertsD;
		var hash = new MeshSlicing.LSHash(verts.Length);
		int[] ids = new int[verts.Length];
		for (int i = 0; i < verts.Length; ++i) ids[i] = hash.Hash(ref verts[i]);
		Assert.Equal(new int[] { 0, 1, 2, 1 }, ids);

		// Reused data takes its double-precision corners from the new mesh
		data.Clear();
		data.verts = new Vector3[] { Vector3.one };
		Assert.True(data.vertsD[0] == new Vector3D(1.0, 1.0, 1.0));
	}

	[Fact]
	public void CutPlaneMovedIntoMeshSpaceSortsAndCutsPoints ()
	{
		// The mesh sits upside down 3 units up; the cut faces up 5 units up, which is 2 units below the mesh's origin in its space
		Matrix4x4 local2world = Matrix4x4.TRS(new Vector3(0f, 3f, 0f), Quaternion.Euler(180f, 0f, 0f), Vector3.one);
		Matrix4x4 world2local = local2world.inverse;
		var pl = new MeshSlicing.Plane(new Vector3D(0.0, 1.0, 0.0), local2world.MultiplyPoint3x4(new Vector3(0f, -2f, 0f)));
		pl.InverseTransform(ref world2local);

		Assert.Equal(0, pl.GetSide(new Vector3D(0.0, -3.0, 0.0)));
		Assert.Equal(1, pl.GetSide(new Vector3D(0.0, -1.0, 0.0)));
		Assert.Equal(-1, pl.GetSide(new Vector3D(4.0, -2.0, 1.0)));

		double t;
		Vector3D q;
		Assert.True(pl.IntersectSegment(new Vector3D(0.0, 0.0, 0.0), new Vector3D(0.0, -8.0, 4.0), out t, out q));
		Assert.Equal(0.25, t, 6);
		Assert.True((q - new Vector3D(0.0, -2.0, 1.0)).magnitude < 1e-5);
		// A segment that only touches the plane at its end is not cut
		Assert.False(pl.IntersectSegment(new Vector3D(0.0, 0.0, 0.0), new Vector3D(0.0, -2.0, 0.0), out t, out q));

		// The plane's frame sits on the cut in the mesh's space
		pl.UpdateMatrices();
		Assert.True((pl.matrix.MultiplyPoint3x4(Vector3D.zero) - new Vector3D(0.0, -2.0, 0.0)).magnitude < 1e-5);
	}
}

using UnityEngine;
using Xunit;

// The game's scripts that use the mesh-merging stand-in: a tree's parts merged into one mesh per material.
public class MiscStubsTests
{
	/// <summary>
	/// A tree part: a triangle (0,0,0) (1,0,0) (0,1,0) at the given place under the tree.
	/// </summary>

	static MeshFilter Part (GameObject tree, string name, Vector3 pos, Material mat)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = tree.transform;
		go.transform.localPosition = pos;
		Mesh mesh = new Mesh();
		mesh.vertices = new Vector3[] { Vector3.zero, Vector3.right, Vector3.up };
		mesh.normals = new Vector3[] { Vector3.back, Vector3.back, Vector3.back };
		mesh.uv = new Vector2[3];
		mesh.colors32 = new Color32[] { Color.white, Color.white, Color.white };
		mesh.triangles = new int[] { 0, 1, 2 };
		MeshFilter f = go.AddComponent<MeshFilter>();
		f.sharedMesh = mesh;
		go.AddComponent<MeshRenderer>().sharedMaterial = mat;
		return f;
	}

	static CreateRiggedTree MakeTree (CreateRiggedTree.TreeModification mod)
	{
		Material mat = new Material(Shader.Find("Standard"));
		GameObject tree = new GameObject("Tree");
		MeshFilter trunk = Part(tree, "Trunk", Vector3.zero, mat);
		Part(tree, "Crown", new Vector3(0f, 2f, 0f), mat);
		CreateRiggedTree rig = new GameObject("Rig").AddComponent<CreateRiggedTree>();
		rig.transform.position = new Vector3(1f, 0f, 0f);
		rig.tree = tree;
		rig.trunk = trunk;
		rig.modification = mod;
		return rig;
	}

	[Fact]
	public void RiggedTreeMergesTheTreeMeshes ()
	{
		Host.Reset();
		CreateRiggedTree rig = MakeTree(CreateRiggedTree.TreeModification.None);
		rig.makeTrunkBlack = true;
		Mesh original = rig.trunk.sharedMesh;
		rig.SendMessage("Create");

		// One material: one merged object under the rig, both parts in the rig's space
		Transform merged = rig.transform.Find("Trees [0]");
		Mesh mesh = merged.GetComponent<MeshFilter>().sharedMesh;
		Vector3[] v = mesh.vertices;
		Assert.Equal(6, v.Length);
		Assert.True(v[1] == new Vector3(0f, 0f, 0f) && v[5] == new Vector3(-1f, 3f, 0f));
		Assert.Equal(new int[] { 0, 1, 2, 3, 4, 5 }, mesh.triangles);
		Assert.Same(rig.trunk.GetComponent<Renderer>().sharedMaterial, merged.GetComponent<Renderer>().sharedMaterial);

		// The trunk's blackened copy went into the merge, the crown kept its colours, and the trunk got its mesh back
		Color32[] c = mesh.colors32;
		Assert.True(c[0].Equals(new Color32(0, 0, 0, 0)) && c[3].Equals(new Color32(255, 255, 255, 255)));
		Assert.Same(original, rig.trunk.sharedMesh);
	}

	[Fact]
	public void GrassSwaysByItsHeightInTheMergedTree ()
	{
		Host.Reset();
		CreateRiggedTree rig = MakeTree(CreateRiggedTree.TreeModification.Grass);
		rig.SendMessage("Create");
		Mesh mesh = rig.transform.Find("Trees [0]").GetComponent<MeshFilter>().sharedMesh;
		Color32[] c = mesh.colors32;

		// Alpha follows the merged height, clamped to 0..1: the trunk's top vertex (y 1) and the whole crown (y 2..3) sway fully
		Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 255 }, new byte[] { c[0].a, c[1].a, c[2].a, c[3].a, c[4].a, c[5].a });
		Assert.True(mesh.normals[4] == Vector3.up);
		Assert.Empty(mesh.uv2);
	}
}

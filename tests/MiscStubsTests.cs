using TNet;
using UnityEngine;
using Xunit;

// The game's scripts that use the mesh-merging stand-in: the biomes' tree, its parts merged into one mesh by its rig.
public class MiscStubsTests
{
	[Fact]
	public void TheBiomesTreeIsItsPartsMergedByItsRigSwayingFromTheFoot ()
	{
		QuestTests.Host("TreeTests", false, null);
		WorldTests.Map();
		GameObject tree = null;
		foreach (TerrainBiome b in WorldGenerator.instance.biomes) if (b.trees.Length != 0) tree = b.trees[0].prefab;
		CreateRiggedTree rig = tree.transform.parent.GetComponent<CreateRiggedTree>();
		MeshFilter[] parts = rig.tree.GetComponentsInChildren<MeshFilter>(true);

		// One material: both parts in one mesh, drawn with their material, in shades of its gradient
		Mesh mesh = tree.GetComponent<MeshFilter>().sharedMesh;
		Assert.Equal(6, mesh.vertexCount);
		Assert.Equal(new int[] { 0, 1, 2, 3, 4, 5 }, mesh.triangles);
		Assert.Same(parts[0].GetComponent<Renderer>().sharedMaterial, tree.GetComponent<Renderer>().sharedMaterial);
		Assert.NotNull(tree.GetComponent<ColorTintedTree>().gradient);

		// The trunk went in black and kept its own mesh; the wind moves the crown's top fully and the trunk's foot not at all
		Color32[] c = mesh.colors32;
		Assert.True(c[0].b == 0 && c[3].b == 255);
		Assert.Equal(3, rig.trunk.sharedMesh.vertexCount);
		Assert.Equal(new Color32(255, 255, 255, 255), rig.trunk.sharedMesh.colors32[0]);
		Assert.True(c[0].a == 0 && c[2].a == 0 && c[4].a == 255);
		TNManager.Disconnect();
		TNServerInstance.Stop();
	}
}

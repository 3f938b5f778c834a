using System.IO;
using TNet;
using UnityEngine;
using Xunit;

// The game's data kept in the networking library's data tree and files, through the game's own classes.
public class DataTests
{
	static DataNode.SaveType[] mTypes = { DataNode.SaveType.Text, DataNode.SaveType.Binary };

	static string TempFile (string name)
	{
		string dir = Path.Combine(Path.GetTempPath(), "DataTests");
		Directory.CreateDirectory(dir);
		return Path.Combine(dir, name);
	}

	// A scene script holding one of the game's sounds, as the game's scripts do.
	public class SoundHolder : MonoBehaviour { public GameSound sound; }

	[Fact]
	public void GameValuesSurviveTextAndBinaryFiles ()
	{
		var stats = new System.Collections.Generic.List<GameStat>();
		GameStat.AddStat(stats, "Kills", 2f);
		GameStat.AddStat(stats, "Kills", 3f);
		GameStat.SetStat(stats, "Distance", 1.5f);
		ColorScheme scheme = new ColorScheme(ColorScheme.Type.Vehicle);
		scheme.color1 = new Color32(10, 20, 30, 255);

		DataNode node = new DataNode("Save");
		node.AddChild("stats", stats);
		node.AddChild("best", stats[1]);
		node.AddChild("scheme", scheme);

		foreach (DataNode.SaveType type in mTypes)
		{
			string path = TempFile("save." + type);
			Assert.True(node.Write(path, type));
			DataNode back = DataNode.Read(path);

			var list = back.GetChild<System.Collections.Generic.List<GameStat>>("stats");
			Assert.Equal(2, list.Count);
			Assert.Equal(5f, GameStat.GetStat(list, "Kills"));
			Assert.Equal(1.5f, GameStat.GetStat(list, "Distance"));
			Assert.Equal("Distance", back.GetChild<GameStat>("best").name);
			ColorScheme s2 = back.GetChild<ColorScheme>("scheme");
			Assert.Equal(new Color32(10, 20, 30, 255), (Color32)s2.GetColor(1));
			Assert.Equal((Color32)scheme.metallic, (Color32)s2.metallic);
			Assert.Equal(node.ToString(), back.ToString());
		}
	}

	[Fact]
	public void PrefabFileCarriesMeshesMaterialsAndSounds ()
	{
		Host.Reset();
		GameObject go = new GameObject("Pillar");
		Mesh low = FoundationGeometry.Get(1f, 1f, 1f, Vector4.zero, Vector4.zero);
		Mesh high = FoundationGeometry.Get(1f, 4f, 1f, Vector4.zero, Vector4.zero);
		go.AddComponent<VariableHeightCollection>().Set(new System.Collections.Generic.List<Mesh> { low, null },
			new System.Collections.Generic.List<Mesh> { low, high });
		go.AddComponent<SoundHolder>().sound = new GameSound { clip = AudioClip.Create("thud", 4410, 1, 44100, false), volume = 0.5f, pitch = 1.5f };

		GameObject child = new GameObject("Top");
		child.transform.parent = go.transform;
		child.transform.localPosition = new Vector3(0f, 4f, 0f);
		child.AddComponent<MeshFilter>().sharedMesh = high;
		Texture2D tex = new Texture2D(2, 2);
		tex.SetPixel(1, 1, Color.red);
		Material mat = new Material(Shader.Find("Standard"));
		mat.mainTexture = tex;
		child.AddComponent<MeshRenderer>().sharedMaterial = mat;

		DataNode data = ComponentSerialization.Serialize(go);

		foreach (DataNode.SaveType type in mTypes)
		{
			string path = TempFile("prefab." + type);
			data.Write(path, type);
			DataNode root = DataNode.Read(path);

			// Assets first, then the objects, as the game's prefab loader does
			foreach (DataNode res in root.GetChild("Resources").children)
			{
				if (res.name == "Texture") ComponentSerialization.DeserializeTexture(res);
				else if (res.name == "Material") ComponentSerialization.DeserializeMaterial(res);
				else if (res.name == "Mesh") ComponentSerialization.DeserializeMesh(res);
				else if (res.name == "Clip") ComponentSerialization.DeserializeClip(res);
			}
			GameObject copy = ComponentSerialization.Instantiate(root);

			VariableHeightCollection.Entry[] entries = copy.GetComponent<VariableHeightCollection>().entries;
			Assert.Equal(2, entries.Length);
			Assert.NotSame(low, entries[0].rendererMesh);
			Assert.Equal(low.vertices, entries[0].rendererMesh.vertices);
			Assert.Equal(low.triangles, entries[0].rendererMesh.triangles);
			Assert.Null(entries[1].rendererMesh);
			Assert.Equal(high.vertices, entries[1].colliderMesh.vertices);

			GameSound sound = copy.GetComponent<SoundHolder>().sound;
			Assert.Equal(4410, sound.clip.samples);
			Assert.Equal(0.5f, sound.volume);
			Assert.Equal(1.5f, sound.pitch);

			Transform top = copy.transform.GetChild(0);
			Assert.Equal(new Vector3(0f, 4f, 0f), top.localPosition);
			Assert.Same(entries[1].colliderMesh, top.GetComponent<MeshFilter>().sharedMesh);
			Texture2D tex2 = (Texture2D)top.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
			Assert.Equal(new Color32(255, 0, 0, 255), tex2.GetPixels32()[3]);
		}
	}
}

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
}

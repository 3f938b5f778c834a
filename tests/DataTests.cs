using System.IO;
using TNet;
using Xunit;

// The game's data kept in the networking library's data tree and files, through the game's own classes.
public class DataTests
{
	static string TempFile (string name)
	{
		string dir = Path.Combine(Path.GetTempPath(), "DataTests");
		Directory.CreateDirectory(dir);
		return Path.Combine(dir, name);
	}

	[Fact]
	public void GameStatsSurviveTextAndBinaryFiles ()
	{
		var stats = new System.Collections.Generic.List<GameStat>();
		GameStat.AddStat(stats, "Kills", 2f);
		GameStat.AddStat(stats, "Kills", 3f);
		GameStat.SetStat(stats, "Distance", 1.5f);

		DataNode node = new DataNode("Stats");
		node.AddChild("list", stats);
		node.AddChild("best", stats[1]);

		foreach (DataNode.SaveType type in new[] { DataNode.SaveType.Text, DataNode.SaveType.Binary })
		{
			string path = TempFile("stats." + type);
			Assert.True(node.Write(path, type));
			DataNode back = DataNode.Read(path);

			var list = back.GetChild<System.Collections.Generic.List<GameStat>>("list");
			Assert.Equal(2, list.Count);
			Assert.Equal(5f, GameStat.GetStat(list, "Kills"));
			Assert.Equal(1.5f, GameStat.GetStat(list, "Distance"));
			Assert.Equal("Distance", back.GetChild<GameStat>("best").name);
			Assert.Equal(node.ToString(), back.ToString());
		}
	}
}

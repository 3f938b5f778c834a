using TNet;
using UnityEngine;
using Xunit;

// Inventory items generated for a tier, and the text forms they travel in: item links in chat and conversation lines, and the
// data trees that saved worlds and messages are written as.
public class ItemTests
{
	[Fact]
	public void AnItemGeneratedForATierComesBackEqualThroughItsLinkAndSavedTree ()
	{
		Host.Reset();
		InventoryItem item = InventoryItem.Generate(3, 12345u);
		Assert.True(item == InventoryItem.Generate(3, 12345u));

		// A part whose tier range holds the tier, of at least the tier's quality
		Vector3 tiers = Game.GetConfig("Parts").GetChild(PrefabManager.ResolvePartType(item.name)).GetChild<Vector3>(item.name);
		Assert.InRange(3f, tiers.x, tiers.y);
		Assert.True(item.quality >= 3);
		item.uid = 12;
		item.faction = 7;
		item.Set("location", new Vector2D(1.5, -2.0));

		// The link under the pointer in a line holds "i:" and the item's text form, as the conversation window reads it
		UILabel line = new GameObject("Line").AddComponent<UILabel>();
		line.width = 2000;
		line.text = "Found " + item.GetClickableName();
		Vector3 tl = line.localCorners[1];
		string url = line.GetUrlAtPosition(line.transform.TransformPoint(tl + new Vector3(60f, -4f, 0f)));
		Assert.StartsWith("i:", url);
		InventoryItem back = InventoryItem.FromASCII(url.Substring(2));
		Assert.True(back == item);
		Assert.Equal(new Vector2D(1.5, -2.0), back.Get<Vector2D>("location"));
		Assert.Null(InventoryItem.FromASCII("not an item"));

		// Any change makes another item
		++back.quality;
		Assert.True(back != item);
		Assert.NotEqual(item.CalculateHash(), back.CalculateHash());

		// A list of items kept in a data tree comes back from the tree's text form
		DataNode node = new DataNode("Quest");
		List<InventoryItem> gather = new List<InventoryItem>();
		gather.Add(item);
		gather.Add(new InventoryItem("Metal", 1000.0));
		node.AddChild("gather", gather);
		DataNode read = DataNode.Read(System.Text.Encoding.UTF8.GetBytes(node.ToString()));
		List<InventoryItem> list = read.GetChild<List<InventoryItem>>("gather");
		Assert.Equal(2, list.size);
		Assert.True(list.buffer[0] == item && list.buffer[1] == gather.buffer[1]);
		Assert.Equal(InventoryItem.Type.Currency, list.buffer[1].type);
	}
}

using System.IO;
using System.Threading;
using TNet;
using UnityEngine;
using Xunit;

// Inventories, crafting, loot, skills, mods and their prefabs, and the chat, in a world hosted as the main menu hosts
// it with the player in a vehicle.
public class InventoryTests
{
	// The player in a vehicle in a hosted world, as the quests have it, with the game's sounds
	static ControllableEntity World ()
	{
		ControllableEntity me = QuestTests.World("InventoryTests");
		new GameObject("Audio").AddComponent<GameAudio>();
		return me;
	}

	static InventoryItem Misc (string name, float volume)
	{
		InventoryItem item = new InventoryItem(name);
		item.type = InventoryItem.Type.Misc;
		item.Set("vol", volume);
		return item;
	}

	[Fact]
	public void CraftingTakesExactlyWhatItNeedsOrNothing ()
	{
		ControllableEntity me = World();
		GameObject part = new GameObject("Part Crafted");
		part.SetActive(false);
		part.AddComponent<VehiclePart>();
		part.AddComponent<CraftingRequirement>().resources = new[] { new CompoundRecord("Fe", 50.0) };
		GameObject manager = new GameObject("Prefab Manager");
		manager.SetActive(false);
		manager.AddComponent<PrefabManager>().builtInPrefabs = new[] { part };
		manager.SetActive(true);
		UICraftableObject craftable = new GameObject("Craftable").AddComponent<UICraftableObject>();
		craftable.item = new InventoryItem("Part Crafted");

		me.inventory.AddItem(new InventoryItem("Fe", 30.0));
		Assert.False(craftable.Craft());
		Assert.Equal(30.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.False(me.inventory.Contains("Part Crafted"));

		me.inventory.AddItem(new InventoryItem("Fe", 40.0));
		Assert.True(craftable.Craft());
		Assert.Equal(20.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.True(me.inventory.Contains("Part Crafted"));
		TNServerInstance.Stop();
	}

	// Loot next to the player, clicked to be picked up
	static LootItem PickUp (InventoryItem item)
	{
		LootItem.Create(item, ControllableEntity.mine.transform.position + new Vector3(3f, 0f, 0f), LootItem.Type.Private, false);
		LootItem loot = LootItem.list.buffer[LootItem.list.size - 1];
		UICamera.Click(loot.gameObject);
		UnityEngine.Host.Run(30);
		return loot;
	}

	[Fact]
	public void LootIsPickedUpIntoTheInventoryWhenItFits ()
	{
		Inventory inv = World().inventory;
		Assert.NotNull(PickUp(Misc("Crate", (float)inv.volume * 2f)).item);
		Assert.False(inv.Contains("Crate"));

		Assert.Null(PickUp(Misc("Pamphlet", 1f)).item);
		Assert.True(inv.Contains("Pamphlet"));
		TNServerInstance.Stop();
	}

	[Fact]
	public void ASkillRunsItsCooldownBeforeItCanBeUsedAgain ()
	{
		ControllableEntity me = World();
		DataNode data = Game.GetConfig("Skills").AddChild("Quick Scan", "SkillRadar");
		data.AddChild("duration", 0.2f);
		data.AddChild("cooldown", 0.5f);
		Skill skill = Skill.Create("Quick Scan");
		skill.Start(me);

		skill.Activate();
		Assert.True(skill is SkillRadar && skill.isActive && skill.remainingCooldown > 0f);
		Thread.Sleep(250);
		skill.Update(0.25f);
		Assert.False(skill.isActive);

		// Still cooling down: nothing happens
		skill.Activate();
		Assert.False(skill.isActive);
		Thread.Sleep(300);
		Assert.True(skill.canUse);
		skill.Activate();
		Assert.True(skill.isActive);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AModFoundInItsFolderIsEnabledAndItsPrefabLoaded ()
	{
		UnityEngine.Host.Reset();
		if (Directory.Exists(Tools.GetDocumentsPath("Mods"))) Directory.Delete(Tools.GetDocumentsPath("Mods"), true);
		string dir = Tools.GetDocumentsPath("Mods/Test Mod");
		Directory.CreateDirectory(dir);
		GameObject go = new GameObject("Part Modded");
		go.AddComponent<CraftingRequirement>().sizeInInventory = 250.0;
		File.WriteAllBytes(dir + "/Part Modded.bytes", ComponentSerialization.Serialize(go).ToArray(DataNode.SaveType.Binary));
		Object.DestroyImmediate(go);

		new GameObject("Prefab Manager").AddComponent<PrefabManager>();
		new GameObject("Mod Manager").AddComponent<ModManager>();
		UIModList list = ModList();
		UnityEngine.Host.Run(3);

		// The list finds the mod, its line turns it on, and the load button loads it
		UICamera.Click(list.reloadButton.gameObject);
		UICamera.Click(list.grid.transform.GetChild(0).gameObject);
		UICamera.Click(list.loadButton.gameObject);
		for (int i = 0; i < 100 && !PrefabManager.finishedLoading; ++i) UnityEngine.Host.Step();

		GameObject made = PrefabManager.Instantiate("Part Modded");
		Assert.NotNull(made);
		Assert.Equal(250.0, made.GetComponent<CraftingRequirement>().sizeInInventory);
	}

	// The mod list window as the main menu has it, with its line template
	static UIModList ModList ()
	{
		UIModList list = new GameObject("Mod List").AddComponent<UIModList>();
		GameObject p = list.gameObject;
		list.grid = GameUITests.Child<UIGrid>(p, "Grid");
		list.scrollView = GameUITests.Child<UIScrollView>(p, "View");
		list.loadButton = GameUITests.Child<UIButton>(p, "Load");
		list.buttonLabel = GameUITests.Child<UILabel>(p, "Label");
		list.reloadButton = GameUITests.Child<UIButton>(p, "Reload");

		UIModListLine line = new GameObject("Line").AddComponent<UIModListLine>();
		line.gameObject.SetActive(false);
		GameObject l = line.gameObject;
		line.toggle = GameUITests.Child<UIToggle>(l, "Toggle");
		line.label0 = GameUITests.Child<UILabel>(l, "Name");
		line.label1 = GameUITests.Child<UILabel>(l, "Status");
		line.label2 = GameUITests.Child<UILabel>(l, "Version");
		line.mark0 = GameUITests.Child<UISprite>(l, "Code");
		line.mark1 = GameUITests.Child<UISprite>(l, "Config");
		line.mark2 = GameUITests.Child<UISprite>(l, "Localization");
		line.mark3 = GameUITests.Child<UISprite>(l, "Assets");
		line.divider = GameUITests.Child<UISprite>(l, "Divider");
		list.prefab = l;
		return list;
	}

	[Fact]
	public void TheChatInputSendsItsLine ()
	{
		World();
		UIGameChat chat = GameUITests.Chat();
		UnityEngine.Host.Step();

		// Alone in the world, the game chat says so in the window
		chat.input.value = "Anyone here?";
		chat.input.Submit();
		Assert.Equal("", chat.input.value);
		Assert.Contains("No one server", chat.textList.textLabel.text);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ALobbyChatLineComesBackToTheChatWindow ()
	{
		UnityEngine.Host.Reset();
		LobbyServer server = new LobbyServer();
		server.Start(0);
		GameLobby lobby = new GameObject("Lobby").AddComponent<GameLobby>();
		lobby.remoteAddress = "127.0.0.1";
		lobby.remotePort = server.port;
		UIGameChat chat = GameUITests.Chat();
		for (int i = 0; i < 200 && !LobbyClient.isActive; ++i) { UnityEngine.Host.Step(); Thread.Sleep(10); }

		Assert.True(GameLobby.Send("Hello lobby"));
		for (int i = 0; i < 200 && !chat.textList.textLabel.text.Contains("Hello lobby"); ++i) { UnityEngine.Host.Step(); Thread.Sleep(10); }
		Assert.Contains("Hello lobby", chat.textList.textLabel.text);
		server.Stop();
	}
}

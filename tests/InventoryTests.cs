using System.IO;
using System.Threading;
using TNet;
using UnityEngine;
using Xunit;

// Inventories, crafting, loot, skills, mods and their prefabs, and the chat, in the scenes the program loads: the
// main menu, then a world hosted as the main menu hosts it, with the player in the starter vehicle.
public class InventoryTests
{
	// A new world hosted from the main menu, entered from the world map, where the player is given the starter vehicle
	static ControllableEntity World () { return QuestTests.World("InventoryTests"); }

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

		// The shipped light cannon, whose cost the configuration's "Prefabs" gives (50 Fe)
		UICraftableObject craftable = new GameObject("Craftable").AddComponent<UICraftableObject>();
		craftable.item = new InventoryItem("Part Turret A0");

		me.inventory.AddItem(new InventoryItem("Fe", 30.0));
		Assert.False(craftable.Craft());
		Assert.Equal(30.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.False(me.inventory.Contains("Part Turret A0"));

		me.inventory.AddItem(new InventoryItem("Fe", 40.0));
		Assert.True(craftable.Craft());
		Assert.Equal(20.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.True(me.inventory.Contains("Part Turret A0"));
		TNServerInstance.Stop();
	}

	[Fact]
	public void ATreasureMapInTheInventoryOffersToBeRead ()
	{
		ControllableEntity me = World();
		InventoryItem map = new InventoryItem("Treasure Map");
		map.Set("initiateQuest", "QuestTreasure");
		map.Set("location", new Vector2D(100.0, 200.0));
		me.inventory.AddItem(map);

		// A right click on its cell opens the context menu with the quest's option, the player having a quest of
		// another kind in hand
		new QuestGather { name = "Gather", gather = new List<InventoryItem>() }.Sync();
		UIInventoryItem cell = new GameObject("Cell").AddComponent<UIInventoryItem>();
		cell.item = map;
		cell.vehicle = me;
		UICamera.Click(cell.gameObject, -2);
		Assert.Equal(new[] { "TreasureMapRead" }, UIGenericPopupList.instance.items.ToArray());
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
		// The mods are chosen once a run of the game, before the main menu first loads the prefabs: the game runs afresh
		System.AppDomain run = System.AppDomain.CreateDomain("Mods", null, System.AppDomain.CurrentDomain.SetupInformation);
		run.DoCallBack(LoadMod);
		object result = run.GetData("result");
		System.AppDomain.Unload(run);
		Assert.Equal("Mods, 250", result);
	}

	// The window the menu shows, and the inventory size of the mod's prefab once loaded
	static void LoadMod ()
	{
		SceneSetup.Register();
		string mods = Tools.GetDocumentsPath("Mods");
		if (Directory.Exists(mods)) Directory.Delete(mods, true);
		Directory.CreateDirectory(mods + "/Test Mod");
		GameObject go = new GameObject("Part Modded");
		go.AddComponent<CraftingRequirement>().sizeInInventory = 250.0;
		File.WriteAllBytes(mods + "/Test Mod/Part Modded.bytes", ComponentSerialization.Serialize(go).ToArray(DataNode.SaveType.Binary));
		Object.DestroyImmediate(go);

		// The menu shows the mods it found; the mod's line turns it on, and the load button loads it
		UIModList list = StartTests.LoadMenu().modList.GetComponent<UIModList>();
		string shown = UIWindow.current.name;
		UICamera.Click(list.grid.transform.GetChild(0).gameObject);
		UICamera.Click(list.loadButton.gameObject);
		QuestTests.Until(() => PrefabManager.finishedLoading);

		GameObject made = PrefabManager.Instantiate("Part Modded");
		System.AppDomain.CurrentDomain.SetData("result", shown + ", " + (made != null ? made.GetComponent<CraftingRequirement>().sizeInInventory : 0.0));
		Directory.Delete(mods, true);
	}

	// A line typed into the chat's input and sent with Enter
	static internal void Say (UIGameChat chat, string line)
	{
		UICamera.Click(chat.input.gameObject);
		chat.input.value = line;
		WindowTests.Press(KeyCode.Return);
		UnityEngine.Host.Run(2);
	}

	[Fact]
	public void TheChatInputSendsItsLine ()
	{
		World();
		UIGameChat chat = Object.FindObjectOfType<UIGameChat>();

		// Typed and sent with Enter: alone in the world, the game chat says so in the window
		Say(chat, "Anyone here?");
		Assert.Equal("", chat.input.value);
		Assert.Contains("No one server", chat.textList.textLabel.text);

		// A line to the player's faction is refused without one; a local line goes to those nearby, none here
		Say(chat, "/faction Anyone?");
		Assert.Contains("FacInvite7", chat.textList.textLabel.text);
		Say(chat, "/local Anyone near?");
		Assert.Contains("No one here", chat.textList.textLabel.text);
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
		QuestTests.Until(() => LobbyClient.isActive);

		chat.input.value = "/global Hello lobby";
		chat.input.Submit();
		QuestTests.Until(() => chat.textList.textLabel.text.Contains("Hello lobby"));
		Assert.Contains("Hello lobby", chat.textList.textLabel.text);

		// Turned off, the lobby forgets the servers it listed and its error
		LobbyClient.knownServers.list.Add(new ServerList.Entry { name = "Test world", playerCount = 3 });
		LobbyClient.errorString = "Player not found";
		lobby.enabled = false;
		Assert.Equal(0, LobbyClient.knownServers.list.size);
		Assert.Equal("", LobbyClient.errorString);
		server.Stop();
	}
}

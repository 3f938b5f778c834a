using TNet;
using UnityEngine;
using Xunit;

// The in-game windows of the game scene, opened as the player opens them (the HUD's keys and buttons, what the player
// clicks in the world), in a world hosted from the main menu and entered from the world map, with the player in the
// starter vehicle.
public class WindowTests
{
	static ControllableEntity World () { return QuestTests.World("WindowTests"); }

	// A key pressed for a frame, as the player taps it
	static void Press (KeyCode key)
	{
		Host.PressKey(key);
		Host.Step();
		Host.ReleaseKey(key);
		Host.Step();
	}

	// Where the UI camera shows the object
	static Vector2 Screen (Component c) { return UICamera.list[0].cachedCamera.WorldToScreenPoint(c.transform.position); }

	[Fact]
	public void TheInventoryKeyShowsTheCargoAndAPartDraggedFromTheBuilderIsMadeIntoIt ()
	{
		ControllableEntity me = World();
		me.inventory.AddItem(new InventoryItem("Fe", 100.0));
		Press(KeyCode.I);
		UIInventory window = UIInventory.GetIfOpen(me);
		Assert.Equal(me.localizedName, window.titleLabel.text);
		Assert.Contains(window.GetComponentsInChildren<UIInventoryItem>(), c => c.item != null && c.item.name == "Fe");

		// The builder lists the parts the player can make among the game's loaded prefabs, the tests' part one of them
		PrefabManager.Get("Part Crafted");
		Press(KeyCode.B);
		Assert.Equal("[5] Builder", UIWindow.current.name);
		UICraftableObjectList builder = UIWindow.current.GetComponent<UICraftableObjectList>();
		Host.Run(2);
		UICamera.Click(builder.categoryGrid.transform.Find("attachment").gameObject);
		Host.Run(2);
		UICraftableObject part = builder.grid.transform.Find("Part Crafted").GetComponent<UICraftableObject>();
		UICamera.Drag(part.gameObject, Screen(part), Screen(builder.inventoryTarget));
		Host.Run(2);
		Assert.Equal(50.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.Contains(window.GetComponentsInChildren<UIInventoryItem>(), c => c.item != null && c.item.name == "Part Crafted");
		TNServerInstance.Stop();
	}

	// The inventory window's cell showing the item or the attachment point
	static UIInventoryItem Cell (UIInventory window, string name)
	{
		foreach (UIInventoryItem c in window.GetComponentsInChildren<UIInventoryItem>())
			if (c is UIAttachmentPoint ? ((UIAttachmentPoint)c).ap.uniqueID == name : c.item != null && c.item.name == name) return c;
		return null;
	}

	[Fact]
	public void APartDraggedOntoItsAttachmentPointGivesItsSkillToTheSkillBarWhichShowsOnTheBuffBarWhileInEffect ()
	{
		ControllableEntity me = World();
		DataNode boost = Game.GetConfig("Skills").AddChild("Boost", "SkillStatModifier");
		boost.AddChild("duration", 1f);
		boost.AddChild("cooldown", 5f);
		me.inventory.AddItem(new InventoryItem("Part Booster"));
		Press(KeyCode.I);
		UIInventory window = UIInventory.GetIfOpen(me);
		UIInventoryItem part = Cell(window, "Part Booster");
		UICamera.Drag(part.gameObject, Screen(part), Screen(Cell(window, "module")));
		Host.Run(2);
		Assert.False(me.inventory.Contains("Part Booster"));

		UISkillBarIcon icon = Object.FindObjectOfType<UISkillBar>().grid.transform.Find("Boost").GetComponent<UISkillBarIcon>();
		UICamera.Click(icon.gameObject);
		Host.Run(2);
		Assert.True(icon.skill.isActive);
		UIBuffIcon effect = Object.FindObjectOfType<UIBuffBar>().grid.GetComponentInChildren<UIBuffIcon>();
		Assert.Same(icon.skill, effect.skill);
		Assert.Equal("1 (T)", effect.cooldown.text);

		// The game's clock is the server's
		System.Threading.Thread.Sleep(1100);
		Host.Run(70);
		Assert.False(icon.skill.isActive);
		Assert.Null(Object.FindObjectOfType<UIBuffBar>().grid.GetComponentInChildren<UIBuffIcon>());
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheOutpostHUDShowsTheOutpostThePlayerFindsAndItsInformationOpensItsMarketplace ()
	{
		ControllableEntity me = World();
		me.inventory.AddItem(new InventoryItem("Credits", 1000.0));

		// Once the player is on the ground (which may pay for the biome), an outpost is made beside them
		for (int i = 0; i < 600 && UILoadingScreen.isVisible; ++i) Host.Step();
		Host.Step();
		double credits = me.GetAvailableResource("Credits");
		GameFaction.Create("Traders", false);
		Host.Step();
		Vector3 pos = me.transform.position + new Vector3(10f, 0f, 0f);
		FactionOutpost op = OutpostTests.Make<FactionOutpost>("Trading Post", pos, GameFaction.Find("Traders").uid);
		OutpostTests.Container(pos + new Vector3(10f, 0f, 0f), "Fe", 100.0);
		Host.Step();
		op.Set("sell/Fe", new Vector3(2f, 0f, 0f));
		op.AdjustResource("Fe", 100.0);

		// Found for the first time, it is named on the HUD and its discovery pays
		Host.Run(61);
		UIOutpostHUD hud = Object.FindObjectOfType<UIOutpostHUD>();
		Assert.Equal("Trading Post", hud.titleLabel.text);
		Assert.Equal("- Traders -", hud.factionLabel.text);
		Assert.Equal(credits + 10.0, me.GetAvailableResource("Credits"), 3);

		UICamera.Click(hud.transform.Find("Outpost/Information").gameObject);
		Host.Run(2);
		Assert.Same(GameWindows.instance.marketplace, UIWindow.current);
		UIMarketplaceLine fe = GameWindows.instance.marketplace.GetComponentInChildren<UIMarketplaceLine>();
		Assert.Equal("Fe", fe.label0.text);
		fe.input.value = "10";
		UICamera.Click(fe.button.gameObject);
		Assert.Equal(10.0, me.GetAvailableResource("Fe"), 3);
		Assert.Equal(credits + 10.0 - 10.0 * op.GetSellListing("Fe").x, me.GetAvailableResource("Credits"), 3);
		Assert.Equal(90.0, op.GetAvailableResource("Fe"), 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AtThePlayersOutpostTheLabOpensResearchAndTheInformationOpensTradeWhereAnOfferIsAccepted ()
	{
		ControllableEntity me = World();
		GameFaction.Create("Settlers");
		Host.Step();
		Vector3 pos = me.transform.position;
		FactionOutpost home = OutpostTests.NetOutpost(pos);
		home.SetFaction(GameFaction.mine);
		ScienceLabObject lab = OutpostTests.Make<ScienceLabObject>("Lab", pos + new Vector3(0f, 0f, 10f), GameFaction.mine.uid);
		lab.scienceAmount = 12000.0;
		OutpostTests.Container(pos + new Vector3(10f, 0f, 0f), "Fe", 10000.0);
		OutpostTests.Generator(pos + new Vector3(-10f, 0f, 0f), new CompoundRecord("Power", 100.0));
		Host.Step();
		home.AdjustResource("Fe", 1300000.0);

		// The lab shows what can be researched there: one is chosen
		UICamera.Click(lab.gameObject);
		Assert.Equal("[12] Research Window", UIWindow.current.name);
		Host.Run(2);
		UIResearchWindow research = UIWindow.current.GetComponent<UIResearchWindow>();
		foreach (UIResearchNode n in research.grid.GetComponentsInChildren<UIResearchNode>())
			if (n.researchName == "Basic Mining") UICamera.Click(n.gameObject);
		UICamera.Click(research.accept.gameObject);
		Assert.Same(Technology.Get("Basic Mining"), home.activeResearch);

		// Once researched, the notice shows it
		Host.Run(150);
		Assert.Same(GameWindows.instance.researchDone, UIWindow.current);
		Assert.Equal("Basic Mining", UIWindow.current.GetComponentInChildren<UIResearchNode>().researchName);

		// Another outpost along a trade route offers copper for iron: the trade window's offers accept it
		OutpostTests.OfferCopperForIron(home, OutpostTests.NetOutpost(pos + new Vector3(1000f, 0f, 0f)));

		UICamera.Click(Object.FindObjectOfType<UIOutpostHUD>().transform.Find("Outpost/Information").gameObject);
		Assert.Same(GameWindows.instance.trade, UIWindow.current);
		Host.Run(2);
		UITradeWindow trade = UIWindow.current.GetComponent<UITradeWindow>();
		UICamera.Click(trade.offersTab.gameObject);
		Host.Run(2);
		UICamera.Click(trade.contentGrid.GetComponentInChildren<UITradeResEntry>().accept.gameObject);
		Assert.Equal(0, home.tradeOffers.size);
		Assert.Equal(1, home.tradeAgreements.size);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheRadarShowsAHostileItsVehicleSeesTheCompassItsHeadingAndTheMarkerTheSelectedTarget ()
	{
		// The player's vehicle with a radar, as a radar part gives it
		ControllableEntity me = World();
		me.gameObject.AddComponent<Radar>();
		DataNode data = new DataNode("Version", Game.version);
		data.SetChild("hostile", true);
		GameFaction.Create("Raiders", false, data);

		// A raider in the player's view, once the vehicle has settled on the ground
		Host.Run(120);
		Transform view = Camera.main.transform;
		ControllableEntity raider = OutpostTests.Make<ControllableEntity>("Raider", view.position + view.forward * 25f, GameFaction.Find("Raiders").uid);

		// The radar's first scan comes within 1.1 s, the HUD's look at it within half a second more
		Host.Run(120);

		// Its blip lies where it is around the player, at the radar's scale, in the hostile colour
		UIRadar radar = Object.FindObjectOfType<UIRadar>();
		UIRadar.Entry blip = radar.entries.buffer[0];
		Assert.Same(raider, blip.obj);
		Vector3D d = (raider.truePosition - me.truePosition) * (radar.radius / radar.range);
		Assert.Equal((float)d.x, blip.blip.transform.localPosition.x, 1);
		Assert.Equal((float)d.z, blip.blip.transform.localPosition.y, 1);
		Assert.Equal(radar.hostileColor, blip.blip.color);

		// Selected on the map, the target gets its marker on the HUD at the radar's next look (within half a second),
		// shown while it is in the player's view
		UIRadar.selectedTarget = raider.transform;
		Host.Run(40);
		raider.transform.position = view.position + view.forward * 25f;
		Host.Step();
		UITargetMarker marker = Object.FindObjectOfType<UITargetMarker>();
		Assert.Same(raider.transform, marker.targetEntry.target);
		Assert.True(marker.content.gameObject.activeSelf);

		// The compass's arrow shows the vehicle's heading from the camera's
		me.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
		Host.Step();
		Assert.InRange(Mathf.DeltaAngle(view.eulerAngles.y - 90f, radar.transform.Find("Arrow").localEulerAngles.z), -1f, 1f);
		TNServerInstance.Stop();
	}
}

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
	static internal void Press (KeyCode key)
	{
		Host.PressKey(key);
		Host.Step();
		Host.ReleaseKey(key);
		Host.Step();
	}

	// Where the UI camera shows the object
	static internal Vector2 Screen (Component c) { return UICamera.list[0].cachedCamera.WorldToScreenPoint(c.transform.position); }

	[Fact]
	public void TheInventoryKeyShowsTheCargoAndAPartDraggedFromTheBuilderIsMadeIntoIt ()
	{
		ControllableEntity me = World();
		me.inventory.AddItem(new InventoryItem("Fe", 100.0));
		Press(KeyCode.I);
		UIInventory window = UIInventory.GetIfOpen(me);
		Assert.Equal(me.localizedName, window.titleLabel.text);
		Assert.Contains(window.GetComponentsInChildren<UIInventoryItem>(), c => c.item != null && c.item.name == "Fe");

		// The builder lists the shipped parts by their kinds, the light cannon among the weapons
		Press(KeyCode.B);
		Assert.Equal("[5] Builder", UIWindow.current.name);
		UICraftableObjectList builder = UIWindow.current.GetComponent<UICraftableObjectList>();
		Host.Run(2);
		UICamera.Click(builder.categoryGrid.transform.Find("attachment").gameObject);
		Host.Run(2);
		UICraftableObject part = builder.grid.transform.Find("Part Turret A0").GetComponent<UICraftableObject>();
		UICamera.Drag(part.gameObject, Screen(part), Screen(builder.inventoryTarget));
		Host.Run(2);
		Assert.Equal(50.0, me.inventory.GetAvailableResource("Fe"), 6);
		Assert.Contains(window.GetComponentsInChildren<UIInventoryItem>(), c => c.item != null && c.item.name == "Part Turret A0");
		TNServerInstance.Stop();
	}

	// The inventory window's cell showing the item or the attachment point
	static internal UIInventoryItem Cell (UIInventory window, string name)
	{
		foreach (UIInventoryItem c in window.GetComponentsInChildren<UIInventoryItem>())
			if (c is UIAttachmentPoint ? ((UIAttachmentPoint)c).ap.uniqueID == name : c.item != null && c.item.name == name) return c;
		return null;
	}

	// The part's cell dragged onto the cell of the attachment point
	static internal void Install (UIInventory window, string part, string point)
	{
		UIInventoryItem cell = Cell(window, part);
		UICamera.Drag(cell.gameObject, Screen(cell), Screen(Cell(window, point)));
		Host.Run(2);
	}

	[Fact]
	public void APartDraggedOntoAPointThatTakesItIsInstalledItsSkillGoingToTheSkillBarAndItsBuffToTheBuffBar ()
	{
		ControllableEntity me = World();
		me.inventory.AddItem(new InventoryItem("Part Turret A0"));
		me.inventory.AddItem(new InventoryItem("Part Computer A0"));
		me.inventory.AddItem(new InventoryItem("Part Armor A6"));
		Press(KeyCode.I);
		UIInventory window = UIInventory.GetIfOpen(me);

		// The module point refuses the cannon, the primary point takes it: armed, the player is worth a raid
		Install(window, "Part Turret A0", "module");
		Assert.True(me.inventory.Contains("Part Turret A0"));
		Assert.False(me.hasWeaponsAndAmmo);
		Install(window, "Part Turret A0", "ap0");
		Assert.False(me.inventory.Contains("Part Turret A0"));
		Assert.True(me.hasWeaponsAndAmmo);

		// The combat computer's skill, on the skill bar, stays in effect until it is turned off again
		Install(window, "Part Computer A0", "module");
		UISkillBarIcon icon = Object.FindObjectOfType<UISkillBar>().grid.transform.Find("SkillCombatAI").GetComponent<UISkillBarIcon>();
		UICamera.Click(icon.gameObject);
		Host.Run(2);
		Assert.True(icon.skill.isActive);
		UICamera.Click(icon.gameObject);
		Host.Run(2);
		Assert.False(icon.skill.isActive);

		// The buff the armor gives shows on the buff bar while the armor is on
		Assert.Null(Object.FindObjectOfType<UIBuffBar>().grid.GetComponentInChildren<UIBuffIcon>());
		Install(window, "Part Armor A6", "apA");
		Assert.Equal("BuffLastChance", Object.FindObjectOfType<UIBuffBar>().grid.GetComponentInChildren<UIBuffIcon>().buff.name);
		TNServerInstance.Stop();
	}

	// The market line of the resource in the marketplace window
	static UIMarketplaceLine Line (string resName)
	{
		foreach (UIMarketplaceLine l in GameWindows.instance.marketplace.GetComponentsInChildren<UIMarketplaceLine>())
			if (l.label0.text == resName) return l;
		return null;
	}

	[Fact]
	public void TheOutpostHUDShowsTheOutpostThePlayerFindsAndItsInformationOpensItsMarketplace ()
	{
		// An outpost the world spawned near the start, which the player hasn't found yet, is driven to
		ControllableEntity me = OutpostTests.WorldWithOutposts("WindowTests");
		FactionOutpost op = OutpostTests.Nearest(me);
		Assert.False(op.isKnownToPlayer);
		double credits = me.GetAvailableResource("Credits");
		OutpostTests.Stay(me, op.pos + new Vector3D(20.0, 0.0, 0.0), 61);

		// Found for the first time, it is named on the HUD with its NPC faction, and its discovery pays
		UIOutpostHUD hud = Object.FindObjectOfType<UIOutpostHUD>();
		Assert.Equal(op.localizedName, hud.titleLabel.text);
		Assert.Equal("- Traders -", hud.factionLabel.text);
		Assert.Equal(credits + 10.0, me.GetAvailableResource("Credits"), 3);

		// Its information opens its marketplace, which sells at its listing, but not what the player can't pay
		UICamera.Click(hud.transform.Find("Outpost/Information").gameObject);
		Host.Run(2);
		Assert.Same(GameWindows.instance.marketplace, UIWindow.current);
		credits = me.GetAvailableResource("Credits");
		double fe = op.GetAvailableResource("Fe");
		UIMarketplaceLine line = Line("Fe");
		line.input.value = "1000";
		UICamera.Click(line.button.gameObject);
		Assert.False(line.button.isEnabled);
		Assert.Equal(credits, me.GetAvailableResource("Credits"), 3);
		Assert.Equal(0.0, me.GetAvailableResource("Fe"));

		line.input.value = "100";
		UICamera.Click(line.button.gameObject);
		Assert.Equal(100.0, me.GetAvailableResource("Fe"), 3);
		Assert.Equal(credits - 100.0 * op.GetSellListing("Fe").x, me.GetAvailableResource("Credits"), 3);
		Assert.Equal(fe - 100.0, op.GetAvailableResource("Fe"), 3);

		// Selling, it buys at its listing into the room its buildings have
		credits = me.GetAvailableResource("Credits");
		GameWindows.instance.marketplace.GetComponent<UIMarketplace>().buySell.value = "Sell";
		Host.Run(2);
		line = Line("Fe");
		line.input.value = "40";
		UICamera.Click(line.button.gameObject);
		Assert.Equal(60.0, me.GetAvailableResource("Fe"), 3);
		Assert.Equal(credits + 40.0 * op.GetBuyListing("Fe").x, me.GetAvailableResource("Credits"), 3);
		Assert.Equal(fe - 60.0, op.GetAvailableResource("Fe"), 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AtThePlayersOutpostTheLabOpensResearchAndTheInformationOpensTradeWhereAnOfferIsAccepted ()
	{
		// The player's outpost with a lab, a generator powering it and a hub holding the iron its research takes, placed
		// from the builder (the lab paid in metal); research takes the server's least tech points
		OutpostTests.World("WindowTests").inventory.AddItem(new InventoryItem("Metal", 50.0));
		GameServerConfig.techCost = 3600;
		FactionOutpost home = OutpostTests.Place("Outpost", OutpostTests.At(0f, 30f)).GetComponent<FactionOutpost>();
		ScienceLabObject lab = OutpostTests.Place("Science Lab 00", OutpostTests.At(-12f, 26f)).GetComponent<ScienceLabObject>();
		OutpostTests.Place("Generator 01", OutpostTests.At(12f, 26f));
		OutpostTests.Place("Manufacturing Hub 00", OutpostTests.At(12f, 38f));
		home.AdjustResource("Fe", 200000.0);

		// The lab shows what can be researched there: one is chosen
		UICamera.Click(lab.gameObject);
		Assert.Equal("[12] Research Window", UIWindow.current.name);
		Host.Run(2);
		UIResearchWindow research = UIWindow.current.GetComponent<UIResearchWindow>();
		foreach (UIResearchNode n in research.grid.GetComponentsInChildren<UIResearchNode>())
			if (n.researchName == "Basic Mining") UICamera.Click(n.gameObject);
		UICamera.Click(research.accept.gameObject);
		Assert.Same(Technology.Get("Basic Mining"), home.activeResearch);

		// Each second the lab makes 100 points of science, taking 50 Fe a point: once researched, the notice shows it
		for (int i = 0; i < 3000 && home.activeResearch != null; ++i) Host.Step();
		Host.Run(2);
		Assert.Same(GameWindows.instance.researchDone, UIWindow.current);
		Assert.Equal("Basic Mining", UIWindow.current.GetComponentInChildren<UIResearchNode>().researchName);
		Assert.True(GameFaction.mine.HasTech("Basic Mining"));
		Assert.Equal(20000.0, home.GetAvailableResource("Fe"), 0);

		// Another outpost along a trade route offers copper for iron: the trade window's offers accept it
		OutpostTests.OfferCopperForIron(home, (FactionOutpost)OutpostTests.Create("Outpost", OutpostTests.At(0f, 1000f), 0));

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
		// The player's vehicle with the scanner in its secondary point
		ControllableEntity me = World();
		me.GetAttachmentPoint("ap1").item = new InventoryItem("Part Scanner A0");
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

using TNet;
using UnityEngine;
using Xunit;

// The game scenes' HUD and the windows it and the game open (the menu, the map, the player list, the colour picker,
// the tutorial, the achievements, the chat's tabs), in a world hosted from the main menu and entered from the world
// map, as the player opens them.
public class HUDTests
{
	static ControllableEntity World () { return QuestTests.World("HUDTests"); }

	// The option control of that name in the options window
	static internal GameObject Option (string name) { return Object.FindObjectOfType<UIOptionsWindow>().grid.transform.Find(name).gameObject; }

	[Fact]
	public void TheMenuKeyShowsTheMenuWhoseOptionsApplyAndLeavingReturnsToTheMainMenu ()
	{
		World();
		GameWindows win = GameWindows.instance;
		WindowTests.Press(KeyCode.F10);
		Assert.Same(win.menu, UIWindow.current);

		// The host's server options apply to the server
		UICamera.Click(win.menu.transform.Find("Server Options").gameObject);
		Assert.True(UIOptionsWindow.isShowing);
		Host.Run(2);
		UIToggle creative = Option("creativeModeOption").GetComponent<UIToggle>();
		UICamera.Click(creative.gameObject);
		Assert.True(TNManager.GetServerData<bool>("creative"));

		// The game's options, from the HUD's options button
		UICamera.Click(win.root.transform.Find("Options").gameObject);
		Assert.True(UIOptionsWindow.isShowing);
		Host.Run(2);
		Option("musicVolume").GetComponent<UISlider>().value = 0.5f;
		Assert.Equal(0.5f, GameMusic.baseVolume, 3);

		// Leaving the world brings back the main menu, with the session's objects kept
		WindowTests.Press(KeyCode.F10);
		UICamera.Click(win.menu.transform.Find("Leave").gameObject);
		Assert.False(TNManager.isConnected);
		MainMenu menu = null;
		QuestTests.Until(() => (menu = Object.FindObjectOfType<MainMenu>()) != null && UIWindow.current == menu.mainPanel);
		Assert.Same(menu.mainPanel, UIWindow.current);
		Assert.Single(Object.FindObjectsOfType<Game>());
		TNServerInstance.Stop();
	}

	// Choose the item showing that text in the popup list (the game windows' context menu unless named)
	static internal void Choose (string text, UIPopupList list = null)
	{
		foreach (UIPopupList.Item item in (list ?? GameWindows.popupList).GetComponentsInChildren<UIPopupList.Item>())
			if (item.GetComponent<UILabel>().text == text) { UICamera.Click(item.gameObject); return; }
		Assert.Fail("No item " + text);
	}

	[Fact]
	public void TheMapShowsThePlayerAndTheirOutpostGoesThereAndFoundsAFactionButNotWithAnEmptyName ()
	{
		// A world whose server spawns outposts, the player inland, where one stands near them
		ControllableEntity me = GameTests.PlayWithOutposts("HUDTests");
		double dist;
		FactionOutpost outpost = FactionOutpost.Find(me.truePosition, out dist, 0, 500.0);
		Assert.NotNull(outpost);

		// The map key shows the map, once its picture is made
		WindowTests.Press(KeyCode.M);
		UIWorldMap map = UIWindow.current.GetComponent<UIWorldMap>();
		QuestTests.Until(() => map.texture.mainTexture != null);

		// Placing a marker asks a player without a faction to found one: a name is needed
		UIInputWindow input = Object.FindObjectOfType<UIInputWindow>();
		UICamera.Click(map.texture.gameObject, -2);
		Choose("PlaceMarker");
		input.inputField.value = "";
		UICamera.Click(input.acceptButton);
		Host.Run(10);
		Assert.Null(GameFaction.mine);
		Assert.Equal("FacInvite15", Object.FindObjectOfType<UIStatusBar>().info.text);
		UICamera.Click(map.texture.gameObject, -2);
		Choose("PlaceMarker");
		input.inputField.value = "Scouts";
		UICamera.Click(input.acceptButton);
		QuestTests.Until(() => GameFaction.mine != null);
		Assert.Equal("Scouts", GameFaction.mine.name);

		// Shown again once the faction has taken the outpost over, the map lists it, and marks the player's place
		WindowTests.Press(KeyCode.M);
		outpost.SetFaction(GameFaction.mine);
		Host.Run(10);
		WindowTests.Press(KeyCode.M);
		Host.Run(2);
		UIMapMarkerListLine line = map.grid.GetComponentInChildren<UIMapMarkerListLine>();
		Assert.Equal("(OTP) " + outpost.visibleName, line.label0.text);
		Vector3D p = FloatingOrigin.truePosition;
		Vector2 size = WorldGenerator.configuration.size;
		Assert.Equal((float)(p.x / size.x * map.texture.width), map.positionSprite.transform.localPosition.x, 0);
		Assert.Equal((float)(p.z / size.y * map.texture.height), map.positionSprite.transform.localPosition.y, 0);

		// Going there from its line, once the player agrees
		UICamera.Click(line.gameObject, -2);
		Choose("goto");
		UICamera.Click(Object.FindObjectOfType<UIDialogWindow>().acceptButton);
		Host.Run(10);
		Assert.InRange(me.GetFlatDistanceTo(outpost.pos), 0.0, 20.0);
		TNServerInstance.Stop();
	}

	// Where the UI camera shows the point of the widget, at the fractions of its width and height
	static Vector2 Screen (UIWidget w, float x, float y)
	{
		Vector3[] c = w.worldCorners;
		return UICamera.list[0].cachedCamera.WorldToScreenPoint(new Vector3(Mathf.Lerp(c[0].x, c[2].x, x), Mathf.Lerp(c[0].y, c[2].y, y), c[0].z));
	}

	[Fact]
	public void TheVehicleHUDShowsTheSpeedHullAndPowerOfThePlayersVehicle ()
	{
		ControllableEntity me = World();
		QuestTests.Until(() => !UILoadingScreen.isVisible);
		Host.Run(2);
		VehicleHUD hud = Object.FindObjectOfType<VehicleHUDRoot>().GetComponentInChildren<VehicleHUD>();
		Assert.Same(me, hud.vehicle);

		// Driven forward, it shows the speed
		Host.PressKey(KeyCode.W);
		Host.Run(60);
		Host.ReleaseKey(KeyCode.W);
		Assert.Equal((((Vehicle)me).forwardVelocity * 10f).ToString("N0"), hud.speedLabel.text);
		Assert.NotEqual("0", hud.speedLabel.text);

		// Damaged, what is left of its hull; and its power
		me.ApplyDamage(me.GetShieldHP(true).y + me.currentHP * 0.5, DamageResistance.DamageType.Kinetic);
		Host.Step();
		Assert.Equal(0.5f, hud.foreground.fillAmount, 2);
		Assert.Equal(0.5f, hud.background.fillAmount, 2);
		Assert.Equal(Mathf.Clamp01(me.powerPercent), hud.powerSlider.value, 3);

		// Armed, its external primary point shows on it, where a click switches the cannon off and, a second later, back on
		VehicleAttachmentPoint ap0 = me.GetAttachmentPoint("ap0");
		ap0.item = new InventoryItem("Part Turret A0");
		Host.Run(2);
		VehicleHUDAP spot = hud.GetComponentInChildren<VehicleHUDAP>();
		Assert.True(spot.gameObject.activeInHierarchy);
		UICamera.Click(spot.gameObject);
		Assert.Null(ap0.functionalPart.player);
		Host.Run(61);
		UICamera.Click(spot.gameObject);
		Assert.Same(TNManager.player, ap0.functionalPart.player);
		TNServerInstance.Stop();
	}

	[Fact]
	public void WhatTheVehicleGainsShowsAboveItAndTheRadiationMeterItsDose ()
	{
		ControllableEntity me = World();
		QuestTests.Until(() => !UILoadingScreen.isVisible);
		me.inventory.AddItem(new InventoryItem("Fe", 10.0));
		Host.Step();
		UIFactionObjectHUD above = Object.FindObjectOfType<UIFactionObjectHUD>();
		Assert.Same(me, above.target);
		Assert.Contains("Fe", above.hudTextC.GetComponentInChildren<UILabel>().text);

		// The meter looks at the vehicle's dose once a second
		Host.Run(70);
		Assert.Equal("(RAD) 0 uSv", Object.FindObjectOfType<UIRadiationMeter>().lowLabel.text);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheColourPickerOpenedFromTheVehiclesOptionsRepaintsItAndKeepsTheSchemeOnTheClipboard ()
	{
		ControllableEntity me = World();

		// A right click on the vehicle shows its options, which offer to paint it
		UICamera.Click(me.gameObject, -2);
		Assert.True(UIOptionsWindow.isShowing);
		Host.Run(2);
		foreach (UIButton b in Object.FindObjectOfType<UIOptionsWindow>().grid.GetComponentsInChildren<UIButton>())
			if (b.GetComponentInChildren<UILabel>().text == "SHOWCOLORPICKER") UICamera.Click(b.gameObject);
		ColorPicker picker = ColorPicker.instance;
		Assert.Same(picker.rootPanel, UIWindow.current);
		Host.Run(2);

		// Green, full and bright: a third along the hue strip, the top right of the saturation-brightness square
		UIWidget hue = picker.hue.GetComponent<UIWidget>();
		UICamera.Drag(hue.gameObject, Screen(hue, 0f, 0.5f), Screen(hue, 1f / 3f, 0.5f));
		UICamera.Drag(picker.saturationBrightness.gameObject, Screen(picker.saturationBrightness, 0.5f, 0.5f), Screen(picker.saturationBrightness, 1f, 1f));
		Host.Run(2);
		Assert.Equal(new Color(0f, 1f, 0f), me.GetColorScheme(ColorScheme.Type.Vehicle).GetColor(0));

		// Kept on the clipboard's first scheme, which shows it
		ColorClipboardSwatch swatch = picker.colorSwatchHolder.GetComponentInChildren<ColorClipboardSwatch>();
		UICamera.Click(swatch.gameObject);
		Choose("ClipboardSave", UIGenericPopupList.instance);
		Assert.Equal(new Color(0f, 1f, 0f), swatch.colorSprites[0].color);

		// Saved, the vehicle keeps it
		UICamera.Click(picker.rootPanel.transform.Find("Save").gameObject);
		Assert.Null(UIWindow.current);
		Assert.Null(((Vehicle)me).overrideColorScheme);
		Assert.Equal(new Color(0f, 1f, 0f), me.GetColorScheme(ColorScheme.Type.Vehicle).GetColor(0));
		TNServerInstance.Stop();
	}

	[Fact]
	public void AHexColourMistypedInTheColourPickerLeavesTheVehiclesColour ()
	{
		ControllableEntity me = World();
		UICamera.Click(me.gameObject, -2);
		Host.Run(2);
		foreach (UIButton b in Object.FindObjectOfType<UIOptionsWindow>().grid.GetComponentsInChildren<UIButton>())
			if (b.GetComponentInChildren<UILabel>().text == "SHOWCOLORPICKER") UICamera.Click(b.gameObject);
		ColorPicker picker = ColorPicker.instance;
		Host.Run(2);

		// A colour typed as hex paints the vehicle
		picker.hexColor.value = "336699";
		picker.hexColor.Submit();
		Host.Run(2);
		Assert.Equal("336699FF", ColorUtility.ToHtmlStringRGBA(me.GetColorScheme(ColorScheme.Type.Vehicle).GetColor(0)));

		// A letter past F in the hex field changes nothing
		picker.hexColor.value = "00FG00";
		picker.hexColor.Submit();
		Host.Run(2);
		Assert.Equal("336699FF", ColorUtility.ToHtmlStringRGBA(me.GetColorScheme(ColorScheme.Type.Vehicle).GetColor(0)));
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheTutorialWindowShowsItsFirstLessonAndTheNextOnceSkipped ()
	{
		QuestTests.Tutorial();
		UITutorialManager window = Object.FindObjectOfType<UITutorialManager>();
		for (int i = 0; i < 600 && window.rootPanel.alpha < 1f; ++i) Host.Step();
		Assert.Equal("rotate camera", UITutorialManager.currentTutorial);
		Assert.Equal("rotate camera", window.activeImage.mainTexture.name);
		Assert.Equal("TutorialFooter", window.footer.text);

		// A right click is not a click of the button; skipped, it is done, and the next lesson shows
		GameObject skip = window.rootPanel.transform.Find("Content/Skip").gameObject;
		UICamera.Click(skip, -2);
		Host.Step();
		Assert.Equal(0f, window.successImage.alpha);
		UICamera.Click(skip);
		Host.Step();
		Assert.Equal(1f, window.successImage.alpha);
		for (int i = 0; i < 600 && window.activeImage.mainTexture.name == "rotate camera"; ++i) Host.Step();
		Assert.Equal("zoom camera", window.activeImage.mainTexture.name);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ThePlayerListKeyShowsTheHost ()
	{
		// Driven off the start under the player's keys, and stopped
		ControllableEntity me = World();
		Vector3D start = me.truePosition;
		Host.PressKey(KeyCode.W);
		Host.Run(180);
		Host.ReleaseKey(KeyCode.W);
		Host.Run(120);
		WindowTests.Press(KeyCode.Tab);
		UIPanel list = GameWindows.instance.playerList;
		Assert.Same(list, UIWindow.current);
		UIPlayerListLine line = list.GetComponentInChildren<UIPlayerListLine>();
		Assert.Same(TNManager.player, line.player);
		Assert.Equal("[66]1[ff] " + TNManager.playerName, line.label0.text);

		// Where the host is, in meters east and north
		string[] where = line.label1b.text.Split(' ');
		Assert.InRange(double.Parse(where[0]) - Game.UnitsToMeters(me.truePosition.x), -1.0, 1.0);
		Assert.InRange(double.Parse(where[1]) - Game.UnitsToMeters(me.truePosition.z), -1.0, 1.0);
		Assert.True(me.GetFlatDistanceTo(start) > 5f);
		WindowTests.Press(KeyCode.Tab);
		Assert.Null(UIWindow.current);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AnEarnedAchievementShowsItsAlertAndItsTileInTheMenusAchievements ()
	{
		World();
		PlayerPrefs.SetInt("Achievement ac44", 0);
		WindowTests.Press(KeyCode.F10);
		UICamera.Click(GameWindows.instance.menu.transform.Find("Achievements").gameObject);
		Host.Run(2);

		// Its tile, with the configuration's sprite (the default one here), joined by a line to the one it follows
		UIAchievement tile = UIWindow.current.transform.Find("ac44").GetComponent<UIAchievement>();
		Assert.Equal("g_34", tile.sprite.spriteName);
		Assert.True(tile.line.enabled);
		Assert.Equal(100, tile.line.height);

		// Earned, the alert tells of it and the tile is coloured
		Assert.True(Game.UnlockAchievement("ac44"));
		UIAchievementAlert alert = Object.FindObjectOfType<UIAchievementAlert>();
		Assert.True(alert.panel.gameObject.activeSelf);
		Assert.Contains("ac44", alert.label.text);
		Assert.Equal(tile.unlockedColor, tile.sprite.color);
		TNServerInstance.Stop();
	}

	[Fact]
	public void EachChatTabShowsTheKindsOfMessageItIsSetTo ()
	{
		PlayerPrefs.SetInt("Tab 1 Selected", 1);
		PlayerPrefs.SetInt("Tab 2 Selected", 0);
		PlayerPrefs.SetInt("Tab 2", 0);
		World();
		UIChatFilterTab first = null, second = null;
		foreach (UIChatFilterTab tab in Object.FindObjectsOfType<UIChatFilterTab>())
			if (tab.name == "Tab 1") first = tab; else second = tab;

		// A right click on the second tab sets what it shows: no more miscellaneous lines
		UICamera.Click(second.gameObject, -2);
		Choose("(+) Other");
		Assert.False(second.miscInfo);

		// A screenshot's line goes to the first tab only; a chat line to both, lighting up the second, not shown
		WindowTests.Press(KeyCode.F12);
		Assert.Contains("Captured", first.textList.textLabel.text);
		Assert.DoesNotContain("Captured", second.textList.textLabel.text);
		Assert.Equal(0f, second.highlight.alpha);
		GameChat.Send("Hello", GameChat.MessageType.World, true);
		Host.Run(2);
		Assert.Contains("Hello", first.textList.textLabel.text);
		Assert.Contains("Hello", second.textList.textLabel.text);
		Assert.Equal(1f, second.highlight.alpha);
		TNServerInstance.Stop();
	}

	[Fact]
	public void InTheTutorialAPrivateMessageToThePlayersOwnNameShowsWithItsSender ()
	{
		// The chat object the tutorial creates as its scene loads is made once, and the chat goes on listening
		QuestTests.Tutorial();
		UIGameChat chat = Object.FindObjectOfType<UIGameChat>();
		InventoryTests.Say(chat, "/pm " + TNManager.playerName + " hi there");
		Assert.Contains(TNManager.playerName + ": hi there", chat.textList.textLabel.text);
		TNServerInstance.Stop();
	}

	[Fact]
	public void CombatMusicPlaysWhileThePlayerIsInCombat ()
	{
		ControllableEntity me = World();
		GameMusic music = GameMusic.instance;
		DataNode data = new DataNode("Version", Game.version);
		data.SetChild("hostile", true);
		GameFaction.Create("Raiders", false, data);
		Host.Step();
		ControllableEntity raider = OutpostTests.Make<ControllableEntity>("Raider", me.transform.position + new Vector3(20f, 0f, 0f), GameFaction.Find("Raiders").uid);
		me.AddThreat(raider, 5.0, 10f);
		Host.Run(2);
		Assert.True(music.isPlayingCombat);
		Assert.True(music.primary.loop);
		Assert.InRange(music.primary.volume, float.Epsilon, GameMusic.finalVolume);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheBuildersTabsShowTheirIconsOrTheEngineIconWhereTheAtlasLacksOne ()
	{
		World();
		WindowTests.Press(KeyCode.B);
		Host.Run(2);
		UITabIcon tab = UIWindow.current.GetComponent<UICraftableObjectList>().categoryGrid.GetComponentInChildren<UITabIcon>();
		Assert.Equal("Engine Icon - Mini", tab.activeIcon.spriteName);
		Assert.Equal("Engine Icon - Mini", tab.inactiveIcon.spriteName);
		Assert.True(tab.activeIcon.isValid && tab.inactiveIcon.isValid);
		TNServerInstance.Stop();
	}
}

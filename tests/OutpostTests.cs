using System.Threading;
using TNet;
using UnityEngine;
using Xunit;

// Outposts and their buildings, shipped under Resources/Placeables: placed by the player from the builder onto the ground
// (or, where the game makes them itself, created as it does), making and using resources, power through relays, roads,
// capture, the market, trade, the buildings the configuration grows, and the world map choosing where a new player starts.
// Each world is hosted from the main menu and entered from the world map, on a seed whose start lies on level land.
public class OutpostTests
{
	const int seed = 1;

	// Where the player's vehicle is held: level land stretches north of it
	const double start = 15.0;

	/// <summary>
	/// An entity of the faction, made by hand: only for what no shipped prefab holds.
	/// </summary>

	static internal T Make<T> (string name, Vector3 pos, uint faction = 0) where T : Component
	{
		GameObject go = new GameObject(name);
		go.transform.position = pos;
		TNObject tno = go.AddComponent<TNObject>();
		tno.dataNode = new DataNode("ObjectData");
		tno.dataNode.SetChild("faction", faction);
		return go.AddComponent<T>();
	}

	/// <summary>
	/// A world hosted from the main menu, entered from the world map on the test's seed, where the player founds their
	/// faction and has the metals their buildings take. Their vehicle is held on the ground at the start.
	/// </summary>

	static internal ControllableEntity World (string name)
	{
		QuestTests.Host(name, false, null);
		IntroWorldMap map = null;
		QuestTests.Until(() => (map = Object.FindObjectOfType<IntroWorldMap>()) != null);
		WorldGenerator.configuration.seed = seed;
		map.PlayNow(true, seed, Vector3D.zero);
		QuestTests.Until(() => ControllableEntity.mine != null && !UILoadingScreen.isVisible);

		ControllableEntity me = ControllableEntity.mine;
		me.rb.isKinematic = true;
		me.truePosition = new Vector3D(start, Drararix.MeshTerrain.SampleHeight(start, 0.0) + 1.0, 0.0);
		GameFaction.Create("Settlers");
		QuestTests.Until(() => GameFaction.mine != null);
		Host.Run(60);
		me.inventory.AddItem(new InventoryItem("Fe", 2000.0));
		me.inventory.AddItem(new InventoryItem("Cu", 500.0));
		return me;
	}

	/// <summary>
	/// A point of the ground, east (x) and north (z) of the player's start: the game camera looks north at the player.
	/// </summary>

	static internal Vector3 At (float x, float z)
	{
		Vector3D p = new Vector3D(start + x, 0.0, z);
		p.y = Drararix.MeshTerrain.SampleHeight(p.x, p.z);
		return (Vector3)(p - FloatingOrigin.positionOffset);
	}

	// Where the UI camera shows the object
	static Vector2 Screen (Component c) { return UICamera.list[0].cachedCamera.WorldToScreenPoint(c.transform.position); }

	/// <summary>
	/// Drag the building from its kind of the builder's world category (opened by its key) and let it go over the ground
	/// at the point, as the player does. Gives what was built there, if anything, once the server has made it.
	/// </summary>

	static internal GameObject Place (string name, Vector3 at)
	{
		if (!UICraftableObjectList.isVisible)
		{
			Host.PressKey(KeyCode.B);
			Host.Step();
			Host.ReleaseKey(KeyCode.B);
			Host.Run(3);
		}

		UICraftableObjectList builder = Object.FindObjectOfType<UICraftableObjectList>();
		UICamera.Click(builder.categoryGrid.transform.Find("world").gameObject);
		Host.Run(2);
		UICamera.Click(builder.subCategoryGrid.transform.Find(PrefabManager.Get(name).filter.filters[0]).gameObject);
		Host.Run(2);
		QuestTests.Until(() => builder.grid.transform.Find(name) != null);
		UICraftableObject item = builder.grid.transform.Find(name).GetComponent<UICraftableObject>();
		GameObject built = null;

		// Let go once more if the first drop didn't come to anything (seen once in a full run, not explained)
		for (int i = 0; i < 2 && built == null; ++i)
		{
			UICamera.Drag(item.gameObject, Screen(item), MainCamera.instance.WorldToScreenPoint(at));
			Host.Run(3);
			QuestTests.Until(() => (built = Built(name, at)) != null, 20000);
		}

		// The ground an outpost levels made before the next spot is taken on it: taken from the ground not yet levelled,
		// the next building stood a unit off its spot, where the camera's ray met the levelled ground
		if (built != null && built.GetComponentInChildren<TerrainStampModifier>() != null)
		{
			Host.Run(3);
			QuestTests.Until(() => !Drararix.MeshTerrain.isChanging);
		}
		return built;
	}

	/// <summary>
	/// The placeable object of that name standing at the point, if there is one.
	/// </summary>

	static GameObject Built (string name, Vector3 at)
	{
		foreach (PlaceableObject po in Object.FindObjectsOfType<PlaceableObject>())
			if (po.name == name && new Vector2(po.trans.position.x - at.x, po.trans.position.z - at.z).magnitude < 0.5f) return po.gameObject;
		return null;
	}

	/// <summary>
	/// Create the shipped prefab with the faction at the point, as the game creates what it places itself (the outposts it
	/// spawns, the buildings they grow).
	/// </summary>

	static internal FactionObject Create (string name, Vector3 at, uint faction)
	{
		DataNode data = new DataNode("data");
		data.SetChild("faction", faction);
		Vector3D pos = FloatingOrigin.positionOffset + at;
		PrefabManager.Create(int.MaxValue, name, pos.x, at.y, pos.z, Quaternion.identity, data);
		Host.Step();
		FactionObject made = null;
		foreach (FactionObject fo in FactionObject.list) if (fo.name == name) made = fo;
		return made;
	}

	/// <summary>
	/// The button of the options window shown for the option's caption.
	/// </summary>

	static internal GameObject Option (string caption)
	{
		foreach (UIButton b in Object.FindObjectOfType<UIOptionsWindow>().grid.GetComponentsInChildren<UIButton>())
			if (b.GetComponentInChildren<UILabel>().text == caption.ToUpper()) return b.gameObject;
		return null;
	}

	/// <summary>
	/// A new world of a chosen seed hosted from the main menu, its server's options spawning outposts, entered from the
	/// world map inland: the world's outposts spawn on the ground around the player. Of the spots the patches made around
	/// the player give, the first made gets the outpost, which keeps others off within the outposts' distance: where it
	/// has the player in its area, they go on over land twice that distance, until one stands apart from them.
	/// </summary>

	static internal ControllableEntity WorldWithOutposts (string name)
	{
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host(name, false, null);
		UnityEngine.Host.Step();
		GameServerConfig.outpostChance = 1f;
		WorldTests.PlayOnLand(1f);
		ControllableEntity me = ControllableEntity.mine;
		QuestTests.Until(() => FactionOutpost.list.size != 0);
		float h, shore, altitude, temperature, precipitation;
		BiomeContributions bc;

		for (int hop = 0; hop < 3 && Apart(me) == null; ++hop)
		{
			int count = FactionOutpost.list.size;
			double d = 2.0 * GameServerConfig.outpostDistance;

			foreach (Vector3D dir in new Vector3D[] { new Vector3D(d, 0.0, 0.0), new Vector3D(0.0, 0.0, d), new Vector3D(0.0, 0.0, -d), new Vector3D(-d, 0.0, 0.0) })
			{
				Vector3D pos = me.truePosition + dir;
				WorldGenerator.instance.SampleWorldHeight(pos.x, pos.z, out h, out shore, out altitude, out temperature, out precipitation, out bc);
				if (shore >= 1f) { Stay(me, pos, 300); break; }
			}
			QuestTests.Until(() => FactionOutpost.list.size != count);
		}
		return me;
	}

	/// <summary>
	/// The outpost nearest to the entity of those whose area it isn't in.
	/// </summary>

	static FactionOutpost Apart (ControllableEntity ent)
	{
		FactionOutpost found = null;

		for (int i = 0; i < FactionOutpost.list.size; ++i)
		{
			FactionOutpost op = FactionOutpost.list.buffer[i];
			double d = op.GetFlatDistanceTo(ent.truePosition);
			if (d > op.radius && (found == null || d < found.GetFlatDistanceTo(ent.truePosition))) found = op;
		}
		return found;
	}

	/// <summary>
	/// That outpost, once one has come; the failure tells the outposts there are.
	/// </summary>

	static internal FactionOutpost Nearest (ControllableEntity ent)
	{
		FactionOutpost found = null;
		string seen = "";
		QuestTests.Until(() => (found = Apart(ent)) != null);
		for (int i = 0; i < FactionOutpost.list.size; ++i) seen += " " + FactionOutpost.list.buffer[i].pos + " r " + FactionOutpost.list.buffer[i].radius;
		Assert.True(found != null, "No outpost apart from " + ent.truePosition + " (chance " + GameServerConfig.outpostChance + ", in the world channel " +
			TNManager.IsInChannel(int.MaxValue) + "):" + seen);
		return found;
	}

	/// <summary>
	/// The entity driven to the ground at the true position, and kept there for the frames.
	/// </summary>

	static internal void Stay (ControllableEntity ent, Vector3D pos, int frames)
	{
		pos.y = Drararix.MeshTerrain.SampleHeight(pos.x, pos.z) + 1.0;

		for (int i = 0; i < frames; ++i)
		{
			ent.truePosition = pos;
			UnityEngine.Host.Step();
		}
	}

	[Fact]
	public void EveryBuildingOfTheBuilderIsPlacedOnTheGroundOfThePlayersOutpost ()
	{
		ControllableEntity me = World("Buildings");
		me.inventory.AddItem(new InventoryItem("Metal", 50.0));
		string errors = "";
		Application.LogCallback log = delegate (string text, string trace, LogType type) { if (type == LogType.Exception || type == LogType.Error) errors += text + "\n"; };
		Application.logMessageReceived += log;
		FactionOutpost home = Place("Outpost", At(0f, 30f)).GetComponent<FactionOutpost>();
		Assert.Same(GameFaction.mine, home.faction);
		Assert.True(home.isHQ);
		Assert.Equal(1900.0, me.GetAvailableResource("Fe"), 3);
		QuestTests.Until(() => !Drararix.MeshTerrain.isChanging);

		// Every other building the builder lists in the world category, each at its own spot around the outpost, the
		// farthest first so that none stands in the way of the next
		UICraftableObjectList builder = Object.FindObjectOfType<UICraftableObjectList>();
		System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();

		foreach (Transform kind in builder.subCategoryGrid.transform)
		{
			UICamera.Click(kind.gameObject);
			Host.Run(2);
			foreach (Transform item in builder.grid.transform) if (item.name != "Outpost") names.Add(item.name);
		}
		Assert.Equal(24, names.Count);
		double fe = me.GetAvailableResource("Fe");
		float[] columns = { -22f, -15f, -8f, 8f, 15f, 22f };

		for (int i = 0; i < names.Count; ++i)
		{
			Vector3 at = At(columns[i % 6], 44f - 6f * (i / 6));
			GameObject go = Place(names[i], at);
			Assert.True(go != null, names[i] + " is not built");
			FactionObject fo = go.GetComponent<FactionObject>();
			Assert.Same(GameFaction.mine, fo.faction);
			Assert.Same(home, (fo is OutpostTurret) ? ((OutpostTurret)fo).outpost : ((OutpostObject)fo).outpost);
			Assert.InRange(go.transform.position.y - at.y, -0.5f, 0.5f);


			CraftingRequirement cost = PrefabManager.Get(names[i]).crafting;
			foreach (CompoundRecord r in cost.resources) if (r.name == "Fe") fe -= r.value;
			Assert.Equal(fe, me.GetAvailableResource("Fe"), 3);
		}

		// and they all run, the outpost running them
		Host.Run(120);
		Application.logMessageReceived -= log;
		Assert.Equal("", errors);
		TNServerInstance.Stop();
	}

	[Fact]
	public void PlacedGeneratorsRunAtThePlayersOutpostAndAContainersStorageOpensOnAClick ()
	{
		ControllableEntity me = World("Generators");
		FactionOutpost home = Place("Outpost", At(0f, 30f)).GetComponent<FactionOutpost>();
		ContainerObject tank = Place("Liquid Container 00", At(12f, 24f)).GetComponent<ContainerObject>();
		GeneratorObject pump = Place("Water Pump 00", At(12f, 32f)).GetComponent<GeneratorObject>();
		GeneratorObject gen = Place("Generator 00", At(-12f, 26f)).GetComponent<GeneratorObject>();

		// The generator, placed last, makes 10 units of power a second, into its own storage (with the 1 a second that the
		// player's vehicle, standing charged within 60 units, gives: 3 or 4 of the outpost's seconds in 200 frames), and the
		// pump water into the tank
		Host.Run(200);
		Assert.Equal(1f, gen.activeUtilization);
		Assert.InRange(home.GetAvailableResource("Power"), 20.0, 44.0);
		Assert.Equal(1f, pump.activeUtilization);
		double water = home.GetAvailableResource("H2O");
		Assert.True(water > 0.0);

		// Running, the generator's fan turns and the pump's piston pumps at its pace; the tank's gauge shows its water
		Assert.True(gen.transform.Find("Fan").GetComponent<TweenScale>().enabled);
		TweenScale piston = pump.transform.Find("Piston").GetComponent<TweenScale>();
		Assert.True(piston.enabled && piston.timeScale == 1f);
		Assert.True(tank.transform.Find("Gauge/Level").gameObject.activeSelf);

		// A right click on the tank shows its storage, from which the player takes water into the cargo
		UICamera.Click(tank.gameObject, -2);
		Assert.True(UIOptionsWindow.isShowing);
		UICamera.Click(Option("Take"));
		Assert.True(me.inventory.GetAvailableResource("H2O") > 0.0);
		Assert.True(home.GetAvailableResource("H2O") < water);
		TNServerInstance.Stop();
	}

	[Fact]
	public void APlacedGeneratorIsUpgradedFromItsOptions ()
	{
		ControllableEntity me = World("Upgrade");
		Place("Outpost", At(0f, 30f));
		Vector3 at = At(-12f, 26f);
		Place("Generator 00", at);
		double fe = me.GetAvailableResource("Fe"), cu = me.GetAvailableResource("Cu");

		// The next generator takes its cost; the one it replaces is taken apart, its own given back
		UICamera.Click(Built("Generator 00", at), -2);
		UICamera.Click(Option("Upgrade"));
		Host.Run(2);
		UICamera.Click(Object.FindObjectOfType<UIDialogWindow>().okButton);
		Host.Run(3);
		Assert.Null(Built("Generator 00", at));
		GeneratorObject gen = Built("Generator 01", at).GetComponent<GeneratorObject>();
		Assert.Same(GameFaction.mine, gen.faction);
		Assert.Equal(fe - 80.0 + 20.0, me.GetAvailableResource("Fe"), 3);
		Assert.Equal(cu - 40.0 + 10.0, me.GetAvailableResource("Cu"), 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void PowerReachesAnotherOutpostOnlyThroughRelaysAtBothEnds ()
	{
		World("Relays");
		FactionOutpost a = Place("Outpost", At(0f, 30f)).GetComponent<FactionOutpost>();
		Place("Generator 01", At(-12f, 26f));

		// The player's other outpost, far away, with a light using power and a relay
		Vector3 far = At(1000f, 30f);
		FactionOutpost b = (FactionOutpost)Create("Outpost", far, GameFaction.mineID);
		GeneratorObject light = (GeneratorObject)Create("Light 00", far + new Vector3(10f, 0f, 0f), GameFaction.mineID);
		Create("Power Relay 00", far + new Vector3(-10f, 0f, 0f), GameFaction.mineID);

		TradeAgreement ag = new TradeAgreement();
		ag.uniqueID = 1;
		ag.target = b;
		ag.sourceOffer.Add(new CompoundRecord("Power", 10.0));
		a.EstablishTradeAgreement(ag);
		Host.Run(200);
		Assert.Equal(0f, light.activeUtilization);

		Place("Power Relay 00", At(12f, 26f));
		Host.Run(200);
		Assert.Equal(1f, light.activeUtilization, 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void PowerIsSentToAnotherOutpostOfThePlayersThroughTheTradeWindowOverRelays ()
	{
		ControllableEntity me = World("PowerTrade");
		FactionOutpost home = Place("Outpost", At(0f, 30f)).GetComponent<FactionOutpost>();
		Place("Generator 01", At(-12f, 26f));
		Place("Power Relay 00", At(12f, 26f));
		Host.Run(61);
		UIOutpostHUD hud = Object.FindObjectOfType<UIOutpostHUD>();

		// The player's other outpost, with a light using power and a relay
		Vector3 far = At(0f, 400f);
		FactionOutpost other = (FactionOutpost)Create("Outpost", far, GameFaction.mineID);
		GeneratorObject light = (GeneratorObject)Create("Light 00", far + new Vector3(10f, 0f, 0f), GameFaction.mineID);
		Create("Power Relay 00", far + new Vector3(-10f, 0f, 0f), GameFaction.mineID);

		// A trip from home to it, started from the trade window, opens the route between them
		UICamera.Click(hud.transform.Find("Outpost/Information").gameObject);
		Host.Run(2);
		UITradeWindow trade = UIWindow.current.GetComponent<UITradeWindow>();
		UICamera.Click(trade.bottomButton.gameObject);
		Host.Run(2);
		UICamera.Click(Object.FindObjectOfType<UIDialogWindow>().okButton);
		Host.Run(2);
		// (the player stops short of the 60 units within which the vehicle's battery would give the outpost its own power)
		me.truePosition = other.truePosition + new Vector3D(0.0, 2.0, -68.0);
		QuestTests.Until(() => TradeRoute.Get(home.uid, other.uid) != null);
		Host.Run(120);
		Assert.Equal(0f, light.activeUtilization);

		// There, the trade window's new offer takes power from home along the route: chosen in the route's list, 10 a
		// second typed, offered from the header's accept and accepted among the offers; the light runs on it
		UICamera.Click(hud.transform.Find("Outpost/Information").gameObject);
		Host.Run(2);
		UICamera.Click(trade.newTab.gameObject);
		Host.Run(2);
		UIPopupList goods = trade.contentGrid.GetComponentsInChildren<UITradeResEntry>()[1].list;
		UICamera.Click(goods.gameObject);
		HUDTests.Choose("Power", goods);
		Host.Run(2);
		UIInput amount = null;
		foreach (UITradeResEntry e in trade.contentGrid.GetComponentsInChildren<UITradeResEntry>()) if (e.list.value == "Power") amount = e.input;
		amount.value = "10";
		amount.Submit();
		Host.Run(2);
		UICamera.Click(trade.contentGrid.GetComponentInChildren<UITradeResEntry>().accept.gameObject);
		Host.Run(2);
		UICamera.Click(trade.offersTab.gameObject);
		Host.Run(2);
		UICamera.Click(trade.contentGrid.GetComponentInChildren<UITradeResEntry>().accept.gameObject);
		Assert.Equal(1, other.tradeAgreements.size);

		Host.Run(200);
		Assert.Equal(1f, light.activeUtilization, 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ARoadBetweenTwoEndPointsLevelsAndPavesTheGroundBetweenThem ()
	{
		ControllableEntity me = World("Road");
		Place("Outpost", At(0f, 30f));

		// Two end points on the slope west of the outpost, north of each other: the ground falls away to the west
		Vector3 a = At(-28f, 20f), b = At(-28f, 34f);
		Vector3D mid = FloatingOrigin.positionOffset + (a + b) * 0.5f;
		double across = Drararix.MeshTerrain.SampleHeight(mid.x + 2.0, mid.z) - Drararix.MeshTerrain.SampleHeight(mid.x - 2.0, mid.z);
		Assert.True(across > 0.5);
		Assert.False(AsphaltModifier.Affects(mid));
		RoadEndPoint end = Place("Road End Point", a).GetComponent<RoadEndPoint>();
		Place("Road End Point", b);
		Host.Run(40);

		// The road is laid from an end point's options, for the resources it takes
		double fe = me.GetAvailableResource("Fe");
		UICamera.Click(end.gameObject, -2);
		UICamera.Click(Option("PlaceRoad"));
		Host.Run(5);
		QuestTests.Until(() => !Drararix.MeshTerrain.isChanging);
		Assert.Equal(fe - 10.0, me.GetAvailableResource("Fe"), 3);
		Assert.Empty(Object.FindObjectsOfType<RoadEndPoint>());
		Assert.True(AsphaltModifier.Affects(mid));
		Assert.Equal(0.0, Drararix.MeshTerrain.SampleHeight(mid.x + 2.0, mid.z) - Drararix.MeshTerrain.SampleHeight(mid.x - 2.0, mid.z), 1);
		TNServerInstance.Stop();
	}

	[Fact]
	public void PlacementsTheRulesRefuseAreRefused ()
	{
		ControllableEntity me = World("Refused");
		FactionOutpost home = Place("Outpost", At(0f, 30f)).GetComponent<FactionOutpost>();
		UIStatusBar bar = Object.FindObjectOfType<UIStatusBar>();
		double fe = me.GetAvailableResource("Fe");

		// Steep ground: half on the outpost's roof
		Vector3 roof = home.transform.position + new Vector3(3.5f, 4f, 0f);
		Assert.Null(Place("Generator 00", roof));
		Assert.Equal("placeSteep", bar.info.text);

		// Another outpost: in its area, nothing but its own faction's
		GameFaction.Create("Raiders", false);
		Host.Step();
		Create("Outpost", At(-25f, 40f), GameFaction.Find("Raiders").uid);
		Assert.Null(Place("Generator 00", At(-18f, 40f)));
		Assert.Equal("placeNotYours", bar.info.text);
		Assert.Null(Place("Outpost", At(-12f, 20f)));
		Assert.Equal("placeInOutpost", bar.info.text);

		// The server's most buildings in an outpost
		Assert.NotNull(Place("Generator 00", At(12f, 26f)));
		GameServerConfig.maxBuildings = home.CountBuildings();
		Assert.Null(Place("Generator 00", At(-12f, 26f)));
		Assert.Equal("placeBuildingCount", bar.info.text);
		Assert.Equal(fe - 20.0, me.GetAvailableResource("Fe"), 3);
		TNServerInstance.Stop();
	}

	// The grass's points within the half-sizes of the point, as the grass's meshes hold them
	static int Grass (Vector3 at, float x, float z)
	{
		int n = 0;

		foreach (MeshFilter mf in Drararix.Grass.instance.GetComponentsInChildren<MeshFilter>())
		{
			if (mf.sharedMesh == null) continue;

			foreach (Vector3 v in mf.sharedMesh.vertices)
			{
				Vector3 w = mf.transform.TransformPoint(v);
				if (Mathf.Abs(w.x - at.x) < x && Mathf.Abs(w.z - at.z) < z) ++n;
			}
		}
		return n;
	}

	[Fact]
	public void AWallLoweredToItsLowestClearsTheGrassUnderIt ()
	{
		// Grass grows beyond the ground the outpost levels, beside the player
		ControllableEntity me = World("Wall");
		Place("Outpost", At(0f, 30f));
		Vector3 at = At(20f, 0f);
		Host.Run(120);
		Assert.True(Grass(at, 1.5f, 0.1f) > 0);

		// A wall placed there, raised and lowered to its lowest from its options, clears it; what still stands is paid
		// for: the player is left less iron than before it was built
		double fe = me.inventory.GetAvailableResource("Fe");
		VariableHeightObject wall = Place("Wall 00", at).GetComponent<VariableHeightObject>();
		UICamera.Click(wall.gameObject, -2);
		UICamera.Click(Option("RaiseByOne"));
		Host.Run(2);

		for (int i = 0; i < 4 && wall.height > wall.minInvHeight; ++i)
		{
			UICamera.Click(wall.gameObject, -2);
			UICamera.Click(Option("LowerByOne"));
			Host.Run(2);
		}
		Host.Run(120);
		Assert.Equal(0, Grass(at, 1.5f, 0.1f));
		Assert.True(me.inventory.GetAvailableResource("Fe") < fe, "Fe " + fe + " before, " + me.inventory.GetAvailableResource("Fe") + " after");
		TNServerInstance.Stop();
	}

	[Fact]
	public void AFoundationOnUnevenGroundSitsLowAndRisesAboveTheHighestPoint ()
	{
		World("Foundation");

		// On the slope west of the start, its footprint 4 wide
		Vector3 at = At(-28f, 22f);
		Vector3D c = FloatingOrigin.positionOffset + at;
		double lo = double.MaxValue, hi = double.MinValue;

		for (int x = -1; x <= 1; ++x)
		{
			for (int z = -1; z <= 1; ++z)
			{
				if (x * z == 0 && x + z != 0) continue;
				double h = Drararix.MeshTerrain.SampleHeight(c.x + 2.0 * x, c.z + 2.0 * z);
				lo = System.Math.Min(lo, h);
				hi = System.Math.Max(hi, h);
			}
		}
		Assert.True(hi - lo > 0.5);

		// Its origin goes to the lowest ground, and it rises a full step (its starting height) above the highest, in steps of 0.5
		FoundationObject fo = Place("Foundation 00", at).GetComponent<FoundationObject>();
		Assert.Equal(lo, FloatingOrigin.positionOffset.y + fo.transform.position.y, 2);
		Assert.Equal(System.Math.Ceiling((hi - lo + 1.0) / 0.5 - 0.001) * 0.5, fo.height, 3);
		Assert.Equal(fo.height, fo.filter.sharedMesh.bounds.max.y, 2);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AFoundedFactionCapturesAnOutpostAfterItsCaptureTime ()
	{
		// The player founds a faction, naming it as the map's button asks: their vehicle joins it
		ControllableEntity me = WorldWithOutposts("OutpostTests");
		GameServerConfig.capTime = 3;
		GameFaction.ShowCreatePrompt();
		UIInputWindow prompt = Object.FindObjectOfType<UIInputWindow>();
		prompt.inputField.value = "Founders";
		UICamera.Click(prompt.acceptButton);
		QuestTests.Until(() => GameFaction.mine != null);
		GameFaction founders = GameFaction.mine;
		Assert.Equal("Founders", founders.name);
		Assert.Same(founders, me.faction);

		// At the centre of an outpost of an NPC faction, they start capturing it, as the capture skill does
		FactionOutpost op = Nearest(me);
		GameFaction npc = op.faction;
		Assert.False(npc.isPlayerFaction);
		Stay(me, op.pos + new Vector3D(10.0, 0.0, 0.0), 2);
		Assert.True(op.CanBeCapturedBy(me));
		op.StartCaptureNow(me);
		Assert.Same(founders, op.capturingFaction);
		Stay(me, op.pos + new Vector3D(10.0, 0.0, 0.0), 90);
		Assert.Same(npc, op.faction);
		Assert.InRange(op.captureProgress, 0.3f, 0.7f);

		// Theirs once the capture time is up
		Stay(me, op.pos + new Vector3D(10.0, 0.0, 0.0), 120);
		Assert.Same(founders, op.faction);
		Assert.Null(op.capturingFaction);
		TNServerInstance.Stop();
	}

	/// <summary>
	/// The second outpost, along a trade route from the first, offers it 2 Cu for 5 Fe a second.
	/// </summary>

	static internal void OfferCopperForIron (FactionOutpost a, FactionOutpost b)
	{
		a.Set("routes/" + b.uid, 1000.0);
		TradeAgreement ag = new TradeAgreement();
		ag.uniqueID = 7;
		ag.target = a;
		ag.sourceOffer.Add(new CompoundRecord("Cu", 2.0));
		ag.targetOffer.Add(new CompoundRecord("Fe", 5.0));
		ag.Flip(b);
		a.OfferTradeAgreement(ag);
	}

	[Fact]
	public void TradeAgreementMovesGoodsBetweenOutposts ()
	{
		World("Trade");
		FactionOutpost a = Place("Outpost", At(0f, 30f)).GetComponent<FactionOutpost>();
		Place("Manufacturing Hub 00", At(12f, 30f));
		Vector3 far = At(1000f, 30f);
		FactionOutpost b = (FactionOutpost)Create("Outpost", far, 0);
		Create("Manufacturing Hub 00", far + new Vector3(12f, 0f, 0f), 0);
		a.AdjustResource("Fe", 100.0);
		b.AdjustResource("Cu", 100.0);
		OfferCopperForIron(a, b);
		Assert.Equal(1, a.tradeOffers.size);
		a.EstablishTradeAgreement(a.tradeOffers.buffer[0]);
		Assert.Equal(0, a.tradeOffers.size);

		// 150 frames hold two or three of the outpost's once-a-second runs, as the frames spent placing fall: each
		// moves 5 Fe one way and 2 Cu the other
		Host.Run(150);
		double runs = (100.0 - a.GetAvailableResource("Fe")) / 5.0;
		Assert.True(runs == 2.0 || runs == 3.0, "Fe " + a.GetAvailableResource("Fe"));
		Assert.Equal(5.0 * runs, b.GetAvailableResource("Fe"), 3);
		Assert.Equal(2.0 * runs, a.GetAvailableResource("Cu"), 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AtThePlayersOutpostTheHUDRenamesItAndATradeTripOpensItsRouteWhenItsTimerEnds ()
	{
		ControllableEntity me = World("Trip");
		FactionOutpost home = Place("Outpost", At(0f, 20f)).GetComponent<FactionOutpost>();
		Host.Run(61);
		UIOutpostHUD hud = Object.FindObjectOfType<UIOutpostHUD>();

		// Its options, from the HUD, rename it and make it public
		UICamera.Click(hud.transform.Find("Outpost/Options").gameObject);
		Assert.True(UIOptionsWindow.isShowing);
		Transform options = Object.FindObjectOfType<UIOptionsWindow>().grid.transform;
		UIInput input = options.Find("outpostName").GetComponentInChildren<UIInput>();
		input.value = "Home";
		input.Submit();
		UICamera.Click(options.Find("isPublic").gameObject);
		Host.Run(2);
		Assert.Equal("Home", home.name);
		Assert.True(home.isPublic);

		// The trip starts from the outpost's trade window and ends at the player's other outpost
		UICamera.Click(hud.transform.Find("Outpost/Information").gameObject);
		Assert.Same(GameWindows.instance.trade, UIWindow.current);
		Host.Run(2);
		UICamera.Click(UIWindow.current.GetComponent<UITradeWindow>().bottomButton.gameObject);
		Host.Run(2);
		UICamera.Click(Object.FindObjectOfType<UIDialogWindow>().okButton);
		Host.Run(2);
		Assert.True(TradeRoute.canCancel);
		FactionOutpost other = (FactionOutpost)Create("Outpost", At(0f, 400f), GameFaction.mineID);
		Host.Run(130);
		UITradeTimer timer = hud.GetComponentInChildren<UITradeTimer>();
		Assert.True(timer.root.activeSelf);
		Assert.Null(TradeRoute.Get(home.uid, other.uid));

		Vector3D pos = other.truePosition + new Vector3D(10.0, 2.0, 0.0);
		me.truePosition = pos;
		Host.Run(130);
		Assert.False(TradeRoute.canCancel);
		Assert.NotNull(TradeRoute.Get(home.uid, other.uid));
		Assert.False(timer.root.activeSelf);
		TNServerInstance.Stop();
	}

	[Fact]
	public void OutpostsGrowTheBuildingsTheirConfigurationLists ()
	{
		World("Grown");
		GameFaction.Create("Traders", false);
		GameFaction.Create("Unaffiliated", false);
		GameFaction.Create("Cult", false);
		Host.Step();
		DataNode outposts = Game.GetConfig("Outposts");

		// A mooched outpost grows its station, whose marketplace turns it unaffiliated and regrows it once the player has
		// mooched three times
		FactionOutpost mooched = (FactionOutpost)Create("Outpost", At(-20f, 30f), GameFaction.Find("Traders").uid);
		TNManager.SetPlayerData("mooch", 3);
		ResourceNodeSpawner.GrowOutpost(mooched, outposts.GetChild("Mooch Base 0").GetChild("Buildings"), 0f);
		Host.Run(10);
		Assert.Same(GameFaction.Find("Unaffiliated"), mooched.faction);
		Assert.True(mooched.Get<bool>("buildingsSetup"));
		foreach (DataNode b in outposts.GetChild("Mooch Base 1").GetChild("Buildings").children) Assert.True(Has(mooched, b.name), b.name);

		// The cult's attack on a market turns it into the cult's base, its marketplace gone
		TNManager.SetPlayerData("mooch", 0);
		FactionOutpost market = (FactionOutpost)Create("Outpost", At(20f, 400f), GameFaction.Find("Traders").uid);
		market.Set("cult", TNManager.serverTime);
		ResourceNodeSpawner.GrowOutpost(market, outposts.GetChild("Mooch Base 0").GetChild("Buildings"), 0f);
		Host.Run(10);
		Assert.Same(GameFaction.Find("Cult"), market.faction);
		Assert.False(Has(market, "Marketplace"));
		foreach (DataNode b in outposts.GetChild("Cultist Base").GetChild("Buildings").children) Assert.True(Has(market, b.name), b.name);
		TNServerInstance.Stop();
	}

	// Whether a unit of that name stands in the outpost
	static bool Has (FactionOutpost op, string name)
	{
		foreach (FactionObject fo in FactionObject.list)
			if (fo.name == name && fo != op && FactionOutpost.Find(fo.truePosition) == op) return true;
		return false;
	}

	[Fact]
	public void WorldMapStartsTheNewPlayerAtTheChosenOutpost ()
	{
		// Outposts spawned where the first player played; the world is hosted again for a player new to it
		string name = PlayerPrefs.GetString("username", MyPlayer.username);
		PlayerPrefs.SetString("username", TNManager.playerName = "Settler");
		try
		{
			WorldWithOutposts("OutpostTests");
			QuestTests.Until(() => FactionOutpost.list.size != 0);
			TNServerInstance.Stop();
			PlayerPrefs.SetString("username", TNManager.playerName = "Newcomer");
			QuestTests.Host("OutpostTests", true, null);
			IntroWorldMap map = WorldTests.Map();
			TNManager.SetPlayerData("account", 2UL); // the newcomer's own account (one machine has one)

			// The host's server options let players choose their start (else a start snaps to the first player's respawn
			// point nearby); the map marks the outposts' markets for the new player: the one chosen is where they start
			GameServerConfig.freeStart = true;
			UISprite marker = null;

			QuestTests.Until(() =>
			{
				foreach (UISprite sp in map.markerRoot.GetComponentsInChildren<UISprite>())
					if (sp.spriteName == map.outpostSprite) marker = sp;
				return marker != null;
			});
			UICamera.Click(marker.gameObject);
			FactionOutpost op = FactionOutpost.Find(Game.MetersToUnits(float.Parse(map.inputX.value)), Game.MetersToUnits(float.Parse(map.inputY.value)));
			Assert.True(op.isMarket);
			WorldTests.Play(map);
			Assert.Same(op, FactionOutpost.Find(ControllableEntity.mine.truePosition));
			TNServerInstance.Stop();
		}
		finally { PlayerPrefs.SetString("username", name); }
	}
}

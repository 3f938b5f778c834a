using TNet;
using UnityEngine;
using Xunit;

// Vehicles: the starter land vehicle driven by the player, air and sea vehicles, parts, graves and paint.
public class VehicleTests
{
	/// <summary>
	/// A hosted world entered at the origin with its main and origin channels joined, the prefab manager, the game's
	/// input and flat ground under the origin.
	/// </summary>

	static internal void World (string name)
	{
		WorldTests.StartServer("VehicleTests-" + name);
		FloatingOrigin.truePosition = Vector3D.zero;

		// A bare world has no weather: the haze an earlier world's weather left (kept in its statics, which outlive its
		// scene) would shorten the turrets' ranges
		foreach (string f in new string[] { "mFog", "mRain", "mSand", "mSnow" })
			typeof(Weather).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
		TNManager.JoinChannel(int.MaxValue, true);
		TNManager.JoinChannel(ProceduralTerrain.GetTileID(Vector3D.zero), true);
		Host.Step();

		new GameObject("Prefab Manager").AddComponent<PrefabManager>();
		new GameObject("Input").AddComponent<Drararix.InputManager>();

		GameObject ground = new GameObject("Ground");
		ground.layer = LayerMask.NameToLayer("Terrain");
		BoxCollider box = ground.AddComponent<BoxCollider>();
		box.size = new Vector3(2000f, 1f, 2000f);
		box.center = new Vector3(0f, -0.5f, 0f);
	}

	static void Run (float seconds) { for (int i = 0; i < seconds * 60f; ++i) Host.Step(); }

	/// <summary>
	/// The starter vehicle, created as the game creates vehicles.
	/// </summary>

	static LandVehicle Starter ()
	{
		ControllableEntity.Create("Vehicle A1", new Vector3D(0.0, 0.5, 0.0), Quaternion.identity);
		QuestTests.Until(delegate { return Object.FindObjectOfType<LandVehicle>() != null; });
		Run(0.5f);
		return Object.FindObjectOfType<LandVehicle>();
	}

	[Fact]
	public void TheStarterVehicleDrivesForwardUnderThePlayersInputAndBrakes ()
	{
		// The tutorial's starter vehicle, made at its spawn point above the ground, lands on its wheels (the guards on
		// them, not its body, take the landing)
		QuestTests.Tutorial();
		QuestTests.Until(() => ControllableEntity.controlled != null);
		LandVehicle v = (LandVehicle)ControllableEntity.controlled;
		Run(3f);
		foreach (Drararix.Wheel w in v.GetComponentsInChildren<Drararix.Wheel>()) Assert.True(w.isGrounded, w.name + " is not on the ground");

		Vector3D start = v.truePosition;
		Host.PressKey(KeyCode.W);
		Run(3f);
		Assert.True(v.forwardVelocity > 3f, "speed " + v.forwardVelocity);
		Assert.True(v.GetFlatDistanceTo(start) > 3f);
		Assert.Equal(0f, v.brake01);

		// Letting go brakes the vehicle to a stop
		Host.ReleaseKey(KeyCode.W);
		Run(2f);
		Assert.Equal(1f, v.brake01);
		Assert.True(v.velocity < 0.5f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheAirVehicleMadeInTheBuildersVehicleCategoryClimbsUnderItsTurbine ()
	{
		// The builder's vehicle category lists the shipped vehicles by their kinds: the air vehicle is made into the cargo
		// for its cost
		ControllableEntity me = QuestTests.World("VehicleTests");
		me.inventory.AddItem(new InventoryItem("Cu", 200.0));
		me.inventory.AddItem(new InventoryItem("Si", 400.0));
		WindowTests.Press(KeyCode.B);
		UICraftableObjectList builder = UIWindow.current.GetComponent<UICraftableObjectList>();
		Host.Run(2);
		UICamera.Click(builder.categoryGrid.transform.Find("vehicle").gameObject);
		Host.Run(2);
		foreach (string kind in new[] { "land", "air", "sea" }) Assert.NotNull(builder.subCategoryGrid.transform.Find(kind));
		UICamera.Click(builder.subCategoryGrid.transform.Find("air").gameObject);
		Host.Run(2);
		UICraftableObject made = builder.grid.transform.Find("Vehicle C0").GetComponent<UICraftableObject>();
		UICamera.Drag(made.gameObject, WindowTests.Screen(made), WindowTests.Screen(builder.inventoryTarget));
		Host.Run(2);
		Assert.Equal(0.0, me.inventory.GetAvailableResource("Si"), 6);
		InventoryItem item = me.inventory.items.Find(i => i.name == "Vehicle C0");

		// Put out of the cargo beside the player and taken control of, it lifts off the ground while the key to go up is held
		me.inventory.Eject(item, true);
		Run(1f);
		AirVehicle air = Object.FindObjectOfType<AirVehicle>();
		air.TakeControl();
		Run(0.5f);
		Assert.False(air.isFlying);
		Host.PressKey(KeyCode.Space);
		Run(7f);
		Host.ReleaseKey(KeyCode.Space);
		Vector3D pos = air.truePosition;
		Assert.True(air.isFlying);
		Assert.True(pos.y - Drararix.MeshTerrain.SampleHeight(pos.x, pos.z) > 3.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ASeaVehicleFloatsAtTheSeaLevelAndMovesUnderItsThruster ()
	{
		// The player, with the sea vehicle in the cargo, drives the starter north from the world's centre into the sea,
		// until the sea floor under it is two units deep
		ControllableEntity me = QuestTests.World("VehicleTests-sea");
		me.inventory.AddItem(new InventoryItem("Vehicle D0"));
		Host.PressKey(KeyCode.W);
		QuestTests.Until(() => Drararix.MeshTerrain.SampleHeight(me.truePosition.x, me.truePosition.z) < -2.0);
		Host.ReleaseKey(KeyCode.W);
		Run(2f);

		// Put out of the cargo behind the starter, it floats on the scene's ocean, at the sea level
		me.inventory.Eject(me.inventory.items.Find(i => i.name == "Vehicle D0"), true);
		Run(6f);
		SeaVehicle boat = Object.FindObjectOfType<SeaVehicle>();
		Assert.True(Mathf.Abs(boat.transform.position.y) < 0.5f, "at " + boat.transform.position.y);

		// Taken control of, it goes ahead while the key to go forward is held, staying afloat
		boat.TakeControl();
		Run(0.5f);
		Vector3D start = boat.truePosition;
		Host.PressKey(KeyCode.W);
		Run(5f);
		Host.ReleaseKey(KeyCode.W);
		Assert.True(boat.GetFlatDistanceTo(start) > 10f);
		Assert.True(Mathf.Abs(boat.transform.position.y) < 0.5f, "at " + boat.transform.position.y);
		Assert.True(boat.thruster.enableEmission);

		// In the player's faction, an air vehicle put out of the starter's cargo with the escort computer and a hangar
		// of its own docks in the boat's hangar by its AI
		WeaponTests.Faction("Players", "player");
		me.inventory.AddItem(new InventoryItem("Vehicle C0"));
		me.inventory.Eject(me.inventory.items.Find(i => i.name == "Vehicle C0"), true);
		Run(1f);
		AirVehicle escort = Object.FindObjectOfType<AirVehicle>();
		escort.GetAttachmentPoint("i0").item = new InventoryItem("Part Computer D0");
		escort.GetAttachmentPoint("apH").item = new InventoryItem("Part Hangar A0");
		Run(0.5f);
		escort.StartDocking();
		HangarBay deck = boat.GetPart<HangarBay>(false);
		for (int i = 0; i < 7200 && deck.storedVehicle != escort; ++i) Host.Step(); // it takes about 66 s
		Assert.Same(escort, deck.storedVehicle);

		// The boat carries it as it goes ahead, and decoupled, it flies off
		start = boat.truePosition;
		Host.PressKey(KeyCode.W);
		Run(5f);
		Host.ReleaseKey(KeyCode.W);
		Assert.True(boat.GetFlatDistanceTo(start) > 10f);
		Assert.InRange(Vector3.Distance(escort.transform.position, deck.dockingPosition), 0f, 0.1f);
		Option(deck, "Decouple").Invoke(deck);
		Run(3f);
		Assert.Null(escort.containerHangar);
		Assert.InRange(escort.transform.position.y - deck.dockingPosition.y, 1f, 100f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheFirstAirDropsDroneReachesTheNewPlayersCargoAndIsDrivenOnItsWheels ()
	{
		// A new player's first encounter falls due (the server's schedule brings it within half an hour): the air drop
		// comes to the player and drops the small land drone into the player's cargo
		ControllableEntity me = QuestTests.World("VehicleTests-drop");
		TNManager.SetPlayerData("enc", 0L);
		QuestTests.Until(() => me.inventory.Contains("Vehicle B0"));
		Assert.True(me.inventory.Contains("Vehicle B0"));

		// Put out of the cargo behind the player, who drives on out of its way, and taken control of, it goes ahead on its
		// wheels while the key to go forward is held
		me.inventory.Eject(me.inventory.items.Find(i => i.name == "Vehicle B0"), true);
		Run(1f);
		LandVehicle drone = (LandVehicle)ControllableEntity.Find("Vehicle B0");
		GameTests.Drive(180);
		// (its options, a right click on it, take control of it, though the new player has no faction yet)
		Assert.Equal(0u, me.factionID);
		UICamera.Click(drone.gameObject, -2);
		Host.Run(2);
		GameObject take = OutpostTests.Option("TakeControl");
		Assert.NotNull(take);
		UICamera.Click(take);
		Assert.Same(drone, ControllableEntity.controlled);
		Run(2f);
		Vector3D start = drone.truePosition;
		GameTests.Drive(180);
		Assert.True(drone.GetFlatDistanceTo(start) > 2f, "moved " + drone.GetFlatDistanceTo(start));
		Assert.True(System.Array.FindAll(drone.GetComponentsInChildren<Drararix.Wheel>(), w => w.isGrounded).Length >= 3);

		// The keys let go, it comes to rest within a few seconds, its wheels' spin finite
		Run(2f);
		start = drone.truePosition;
		Run(1f);
		Assert.True(drone.GetFlatDistanceTo(start) < 0.05f, "rolled on " + drone.GetFlatDistanceTo(start));
		foreach (Drararix.Wheel w in drone.GetComponentsInChildren<Drararix.Wheel>()) Assert.True(!float.IsNaN(w.angularVelocity) && !float.IsInfinity(w.angularVelocity), "spin " + w.angularVelocity);
		TNServerInstance.Stop();
	}

	// The shipped vehicle of the faction, created as the game creates vehicles, at the position
	static ControllableEntity Create (string prefab, Vector3 pos, uint faction)
	{
		int count = ControllableEntity.list.size;
		ControllableEntity.Create(prefab, FloatingOrigin.positionOffset + pos, Quaternion.identity, delegate (DataNode data) { data.SetChild("faction", faction); });
		QuestTests.Until(delegate { return ControllableEntity.list.size > count; });
		Run(0.5f);
		return ControllableEntity.list.buffer[ControllableEntity.list.size - 1];
	}

	[Fact]
	public void TheSeaVehiclesHangarTakesTheAirVehicleThatLandsOnItAndNotALandVehicle ()
	{
		// A player faction's sea vehicle, its hangar empty
		World("hangar");
		uint faction = WeaponTests.Faction("Players", "player");
		HangarBay bay = Create("Vehicle D0", new Vector3(0f, 0.5f, 0f), faction).GetPart<HangarBay>(false);
		Assert.Null(bay.storedVehicle);

		// A land vehicle put down on it stays out; the air vehicle landing on it is taken in
		ControllableEntity land = Create("Vehicle A1", bay.dockingPosition + Vector3.up * 2f, faction);
		Run(1f);
		Assert.Null(bay.storedVehicle);
		land.DestroySelf();
		Run(0.5f);
		ControllableEntity air = Create("Vehicle C0", bay.dockingPosition + Vector3.up * 3f, faction);
		Run(1.5f);
		Assert.Same(air, bay.storedVehicle);
		Assert.Same(bay, air.containerHangar);
		TNServerInstance.Stop();
	}

	[Fact]
	public void APartInAnAttachmentPointChangesTheVehiclesStatsUntilRemoved ()
	{
		World("part");
		LandVehicle v = Starter();
		VehicleAttachmentPoint module = v.GetAttachmentPoint("module");
		float before = v.moddedRegenAmount;

		// The repair computer's hull regeneration is the vehicle's while it is installed
		module.item = new InventoryItem("Part Computer B0");
		Run(0.5f);
		float regen = module.functionalPart.mod.data.hullRegen;
		Assert.True(regen > 0f);
		Assert.Equal(before + regen, v.moddedRegenAmount, 5);

		module.item = null;
		Run(0.5f);
		Assert.Equal(before, v.moddedRegenAmount, 5);
		TNServerInstance.Stop();
	}

	// A world where the player is in their faction's sea vehicle
	static ControllableEntity Carrier (string name, out uint faction)
	{
		World(name);
		faction = WeaponTests.Faction("Players", "player");
		ControllableEntity carrier = Create("Vehicle D0", new Vector3(0f, 0.5f, 0f), faction);
		carrier.TakeControl();
		return carrier;
	}

	[Fact]
	public void AnAirVehicleWithThePilotComputerDocksOnThePlayersCarrier ()
	{
		// The player in their faction's sea vehicle; beside it the faction's air vehicle, with no pilot computer, offers
		// no docking
		uint faction;
		ControllableEntity carrier = Carrier("dock", out faction);
		AirVehicle air = (AirVehicle)Create("Vehicle C0", new Vector3(15f, 0.5f, 0f), faction);
		Run(0.5f);
		Assert.False(air.CanDockWith(carrier));

		// With the escort computer in its module it docks when told, flying into the carrier's hangar
		air.GetAttachmentPoint("i0").item = new InventoryItem("Part Computer D0");
		Run(0.5f);
		Assert.True(air.CanDockWith(carrier));
		air.StartDocking();
		Run(20f);
		Assert.Same(carrier.GetPart<HangarBay>(false), air.containerHangar);
		TNServerInstance.Stop();
	}

	// The option of that name the component offers, its validator passing, as the options window lists it
	static GameOption Option (MonoBehaviour mb, string name)
	{
		TNet.List<GameOption> list = new TNet.List<GameOption>();
		mb.GetOptions(list, null, false, true);
		return System.Array.Find(list.ToArray(), o => o.name == name);
	}

	[Fact]
	public void ThePlayersVehicleDecouplesTheVehicleItsEscortCarriesInItsHangar ()
	{
		// The player in their faction's sea vehicle; the faction's air vehicle lands in its hangar and is given the escort
		// computer and a hangar, where a second air vehicle lands
		uint faction;
		ControllableEntity carrier = Carrier("decouple", out faction);
		HangarBay deck = carrier.GetPart<HangarBay>(false);
		AirVehicle escort = (AirVehicle)Create("Vehicle C0", deck.dockingPosition + Vector3.up * 3f, faction);
		Run(1.5f);
		escort.GetAttachmentPoint("i0").item = new InventoryItem("Part Computer D0");
		escort.GetAttachmentPoint("apH").item = new InventoryItem("Part Hangar A0");
		Run(0.5f);
		HangarBay bay = escort.GetPart<HangarBay>(false);
		ControllableEntity cargo = Create("Vehicle C0", bay.dockingPosition + Vector3.up * 3f, faction);
		Run(1.5f);
		Assert.Same(cargo, bay.storedVehicle);

		// Decoupled from the carrier's hangar, the escort follows the carrier, whose own options then offer to decouple
		// what the escort carries, releasing it
		VehiclePlayerCommands commands = carrier.GetComponent<VehiclePlayerCommands>();
		Assert.Null(Option(commands, "Decouple"));
		Option(deck, "Decouple").Invoke(deck);
		Run(0.5f);
		Assert.Same(carrier, escort.followTarget);
		GameOption decouple = Option(commands, "Decouple");
		Assert.NotNull(decouple);
		decouple.Invoke(commands);
		Run(0.5f);
		Assert.Null(bay.storedVehicle);
		Assert.Null(cargo.containerHangar);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ADestroyedPlayerVehicleLeavesAGraveThatBringsItBack ()
	{
		World("grave");
		TNManager.SetPlayerData("account", 42UL);
		PlayerVehicleSpawner.respawnPos = new Vector3D(0.0, 0.5, 0.0);
		PlayerVehicleSpawner spawner = new GameObject("Spawner").AddComponent<PlayerVehicleSpawner>();

		// A new player is given the starter vehicle
		Run(3f);
		ControllableEntity first = ControllableEntity.mine;
		Assert.Equal("Vehicle A1", first.prefab);

		spawner.enabled = false;
		first.ApplyDamage(1e9, DamageResistance.DamageType.Raw, null);
		Run(3f);
		Assert.Null(ControllableEntity.mine);
		Assert.NotNull(Object.FindObjectOfType<VehicleGrave>());

		// Retrieving the grave brings back the vehicle's wreck, which repairs into it, and the player a new starter vehicle
		spawner.enabled = true;
		Run(5f);
		Assert.Equal("Vehicle A1", ControllableEntity.mine.prefab);
		Assert.NotSame(first, ControllableEntity.mine);
		Assert.Null(Object.FindObjectOfType<VehicleGrave>());
		Assert.Equal("Vehicle A1", Object.FindObjectOfType<WreckObject>().vehicleName);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AColourSchemePickedInTheColourPickerIsAppliedToTheVehicle ()
	{
		World("paint");
		LandVehicle v = Starter();
		TNet.List<ColorPicker.ColorInfo> colors = new TNet.List<ColorPicker.ColorInfo>();
		ColorPickerData picker = new ColorPickerData(v);
		Assert.True(picker.WindowOnEnable(colors));

		// Picking shows the colours on the vehicle; saving keeps them
		colors[0].rgba = Color.red;
		picker.LocalColorUpdate(colors);
		Assert.Same(v.overrideColorScheme, v.GetColorScheme(ColorScheme.Type.Vehicle));
		picker.SetColors(colors, false);
		Assert.Null(v.overrideColorScheme);
		Color c = v.GetColorScheme(ColorScheme.Type.Vehicle).GetColor(0);
		Assert.True(c.r > 0.99f && c.g < 0.01f && c.b < 0.01f);

		// Its body is drawn in them (the engine readies a renderer in a camera's view before drawing it)
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		Renderer body = v.transform.Find("Body").GetComponent<Renderer>();
		body.SendMessage("OnWillRenderObject", null, SendMessageOptions.DontRequireReceiver);
		body.GetPropertyBlock(block);
		Assert.Equal(c, block.GetColor(Shader.PropertyToID("_Color0")));
		TNServerInstance.Stop();
	}
}

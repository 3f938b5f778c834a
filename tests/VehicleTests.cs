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
		Run(0.5f);
		return Object.FindObjectOfType<LandVehicle>();
	}

	/// <summary>
	/// An attachment point holding a part of its own.
	/// </summary>

	static T Part<T> (GameObject vehicle, string type) where T : VehiclePart
	{
		GameObject go = new GameObject(type);
		go.transform.parent = vehicle.transform;
		VehicleAttachmentPoint ap = go.AddComponent<VehicleAttachmentPoint>();
		ap.uniqueID = type;
		ap.installMethod = VehicleAttachmentPoint.InstallMethod.Integrated;
		ap.requiredFilter0 = new System.Collections.Generic.List<string> { type };
		GameObject part = new GameObject(type + " A0");
		part.transform.parent = go.transform;
		return part.AddComponent<T>();
	}

	[Fact]
	public void TheStarterVehicleDrivesForwardUnderThePlayersInputAndBrakes ()
	{
		World("drive");
		LandVehicle v = Starter();
		v.TakeControl();
		Run(0.5f);

		Host.PressKey(KeyCode.W);
		Run(3f);
		Assert.True(v.forwardVelocity > 3f);
		Assert.True(v.truePosition.z > 3.0);
		Assert.Equal(0f, v.brake01);

		// Letting go brakes the vehicle to a stop
		Host.ReleaseKey(KeyCode.W);
		Run(2f);
		Assert.Equal(1f, v.brake01);
		Assert.True(v.velocity < 0.5f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AnAirVehicleClimbsUnderItsTurbines ()
	{
		World("air");
		GameObject go = new GameObject("Aircraft");
		go.SetActive(false);
		go.AddComponent<TNObject>();
		go.AddComponent<Rigidbody>().mass = 0.3f;
		go.AddComponent<CraftingRequirement>();
		AirVehicle air = go.AddComponent<AirVehicle>();
		air.startFlying = true;
		Part<VehicleTurbine>(go, "turbine");
		Part<VehiclePowerGenerator>(go, "generator");
		go.SetActive(true);

		Run(3f);
		Assert.True(air.isFlying);
		Assert.True(go.transform.position.y > 2f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ASeaVehicleFloatsAtTheSeaLevelAndMovesUnderItsThruster ()
	{
		// The world with its terrain, which tells the sea from the land, and the ocean
		Host.Reset();
		TerrainTests.MakeWorld(1234, new GameObject("World Generator").transform, true);
		new GameObject("Ocean").AddComponent<Ceto.Ocean>();

		GameObject go = new GameObject("Boat");
		go.SetActive(false);
		go.AddComponent<TNObject>();
		go.AddComponent<Rigidbody>().mass = 1f;
		go.AddComponent<AdvancedDrag>();
		go.AddComponent<BuoyantObject>();
		SeaVehicle boat = go.AddComponent<SeaVehicle>();
		boat.thruster = go.AddComponent<Ceto.AddFoamThruster>();

		// The world's edge is all sea
		Vector3 pos = new Vector3((float)WorldGenerator.configuration.size.x * 0.5f - 200f, 5f, 0f);
		Assert.True(boat.GetValidSpawnPosition(ref pos));
		Assert.Equal(0f, pos.y);
		go.transform.position = pos;
		go.SetActive(true);

		// Something to follow, out ahead
		GameObject lead = new GameObject("Lead");
		lead.AddComponent<TNObject>();
		lead.transform.position = pos + new Vector3(0f, 0f, 60f);
		boat.followTarget = lead.AddComponent<ControllableEntity>();

		Run(8f);
		Assert.True(Mathf.Abs(go.transform.position.y) < 0.5f);
		Assert.True(go.transform.position.z - pos.z > 2f);
		Assert.True(boat.thruster.enableEmission);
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
		Run(1f);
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
		TNServerInstance.Stop();
	}
}

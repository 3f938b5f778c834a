using System;
using TNet;
using UnityEngine;
using Xunit;

// Weapons on vehicles in a hosted world: the shipped weapon parts on the starter vehicle, firing projectiles and beams,
// shields, mining beams, missiles, jammers, armor's resistances, and the buffs of an artifact's technology.
public class WeaponTests
{
	/// <summary>
	/// A hosted world entered at its origin, on flat ground, with the game's prefab manager.
	/// </summary>

	static void World (string name) { VehicleTests.World("WeaponTests-" + name); }

	/// <summary>
	/// A faction as the world server creates it, with the specified flag ("hostile", "player") set. Returns its ID.
	/// </summary>

	static internal uint Faction (string name, string flag)
	{
		DataNode data = new DataNode("Version", Game.version);
		data.SetChild(flag, true);
		GameFaction.Create(name, false, data);
		Host.Step();
		return GameFaction.Find(name).uid;
	}

	/// <summary>
	/// The starter vehicle of the faction, created as the game creates vehicles (in the channel of the ground at the
	/// origin) half a unit above 'pos', with the shipped parts installed in its attachment points (pairs of the point and
	/// the part).
	/// </summary>

	static ControllableEntity Vehicle (uint faction, Vector3 pos, params string[] parts)
	{
		int count = ControllableEntity.list.size;
		ControllableEntity.Create("Vehicle A1", new Vector3D(pos.x, pos.y + 0.5, pos.z), Quaternion.identity, delegate (DataNode data) { data.SetChild("faction", faction); }, true, false);
		QuestTests.Until(delegate { return ControllableEntity.list.size > count; });
		Host.Run(30);
		ControllableEntity ent = ControllableEntity.list.buffer[ControllableEntity.list.size - 1];
		for (int i = 0; i < parts.Length; i += 2) ent.GetAttachmentPoint(parts[i]).item = new InventoryItem(parts[i + 1]);
		Host.Run(2);
		return ent;
	}

	[Theory]
	[InlineData("Part Turret A0")]
	[InlineData("Part Turret B0")]
	[InlineData("Part Turret C0")]
	[InlineData("Part Turret D0")]
	[InlineData("Part Turret E0")]
	[InlineData("Part Turret F0")]
	[InlineData("Part Turret M0")]
	[InlineData("Part Drill A0")]
	public void EachWeaponPartShootsTheHostileInRangeAndNotTheFriend (string part)
	{
		World(part);
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, "ap0", part);
		VehicleWeaponTurret gun = shooter.GetPart<VehicleWeaponTurret>();
		float range = gun.finalRange;
		ControllableEntity friend = Vehicle(raiders, new Vector3(-4f, 0f, range * 0.5f));
		ControllableEntity target = Vehicle(players, new Vector3(0f, 0f, 300f));
		shooter.AddThreat(target, 1.0);
		Host.Run(180);

		// Out of range, and nothing else but a friend to shoot at
		Assert.Equal(1f, target.condition);
		Assert.Equal(1f, friend.condition);

		// In range, beside the friend (the shooter, which went after it, turns back to it)
		target.truePosition = new Vector3D(4.0, target.truePosition.y, range * 0.6);
		for (int i = 0; i < 1200 && target.condition == 1f; ++i) Host.Step();
		Assert.True(target.condition < 1f);
		Assert.Equal(1f, friend.condition);
		TNServerInstance.Stop();
	}

	[Theory]
	[InlineData("Part Turret E0")]
	[InlineData("Part Turret C0")]
	public void ThePlayersVehicleArmedFromTheInventoryWindowShootsARaiderUnderTheCombatAI (string part)
	{
		// A player starting away from the world's centre installs the weapon and the combat computer from the inventory
		// window, the ammunition in the cargo, and turns the combat AI on from the skill bar
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host("WeaponTests-player", false, null);
		WorldTests.Play(WorldTests.Map(), 10000, 0);
		ControllableEntity me = ControllableEntity.mine;
		me.inventory.AddItem(new InventoryItem(part));
		me.inventory.AddItem(new InventoryItem("Part Computer A0"));
		me.inventory.AddItem(new InventoryItem("Fe", 100.0));
		me.inventory.AddItem(new InventoryItem("W", 100.0));
		WindowTests.Press(KeyCode.I);
		UIInventory window = UIInventory.GetIfOpen(me);
		WindowTests.Install(window, part, "ap0");
		WindowTests.Install(window, "Part Computer A0", "module");
		WindowTests.Press(KeyCode.I);
		UICamera.Click(UnityEngine.Object.FindObjectOfType<UISkillBar>().grid.transform.Find("SkillCombatAI").gameObject);

		// A raider (the starter vehicle with the railgun, of the hostile faction) 25 m behind attacks, and the turret fires
		// back (the launcher as soon as it has its target, turned away or not: its first missile goes astray) until the
		// raider is hit. Not the raid's light cannon: its shells shoot missiles down, and standing still it fires six to
		// each of the launcher's, so at times every missile met one at the same point
		Vector3D at = me.truePosition + (Vector3D)(new Vector3(me.trans.forward.x, 0f, me.trans.forward.z).normalized * -25f);
		at.y = Drararix.MeshTerrain.SampleHeight(at.x, at.z);
		ControllableEntity raider = Vehicle(GameFaction.Find("Hostile").uid, (Vector3)at, "ap0", "Part Turret C0");
		for (int i = 0; i < 2400 && raider.condition == 1f; ++i) Host.Step();
		Assert.True(raider.condition < 1f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ATurretKeepsFiringAtATargetOfNoThreat ()
	{
		// A hostile behind it on the threat list with no threat, as the radar and the tutorial add them, is turned to and shot
		World("no threat");
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, "ap0", "Part Turret A0");
		ControllableEntity target = Vehicle(players, new Vector3(0f, 0f, -30f));
		shooter.AddThreat(target, 0.0);
		Host.Run(360);
		Assert.True(target.condition < 1f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void TheShieldTakesTheShotsBeforeTheHull ()
	{
		World("shield");
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, "ap0", "Part Turret A0");
		ControllableEntity target = Vehicle(players, new Vector3(0f, 0f, 30f), "ap1", "Part Shield A0");
		VehicleShieldTurret shield = target.GetPart<VehicleShieldTurret>();
		shooter.AddThreat(target, 1.0);
		Host.Run(240);

		// The shots hit the shield, which spares the hull
		Assert.True(shield.shields < shield.maxShields);
		Assert.Equal(1f, target.condition);
		TNServerInstance.Stop();
	}

	[Fact]
	public void BeamDamagesItsTargetWhileItHoldsIt ()
	{
		World("beam");
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, "ap0", "Part Turret B0");
		ControllableEntity target = Vehicle(players, new Vector3(0f, 0f, 30f));
		ParticleSystem sparks = shooter.GetComponentInChildren<AutoAdjustableEmitter>().GetComponent<ParticleSystem>();
		shooter.AddThreat(target, 1.0);
		Host.Run(150);
		float c = target.condition;
		Assert.True(c < 1f);
		Host.Run(60);
		Assert.True(target.condition < c);
		Assert.True(sparks.isPlaying);

		// Out of its reach the damage stops, and the beam's sparks with it
		target.truePosition = new Vector3D(0.0, target.truePosition.y, 500.0);
		Host.Run(30);
		c = target.condition;
		Host.Run(90);
		Assert.Equal(c, target.condition);
		Assert.False(sparks.isPlaying);
		TNServerInstance.Stop();
	}

	[Fact]
	public void MiningBeamExtractsTheNodesResourceIntoTheCargo ()
	{
		World("mining");
		ResourceNode.Create(0.0, 20.0, "Fe", 1000.0, 1f, 30f);
		GameObject rock = new GameObject("Rock");
		rock.tag = "Minable";
		rock.transform.position = new Vector3(0f, 1f, 20f);
		rock.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 1f);

		// The player's vehicle with the mining laser, aimed where the pointer is, at the rock
		ControllableEntity miner = Vehicle(Faction("Players", "player"), Vector3.zero, "ap0", "Part Turret M0");
		miner.TakeControl();
		Host.Run(2);
		VehicleWeaponTurret laser = miner.GetPart<VehicleWeaponTurret>();
		UICamera.lastWorldRay = new Ray(laser.firingPoint, rock.transform.position - laser.firingPoint);
		UICamera.lastHit = new RaycastHit();
		Host.PressKey(KeyCode.Mouse0);
		Host.Run(200);
		Host.ReleaseKey(KeyCode.Mouse0);

		Assert.True(miner.GetAvailableResource("Fe") > 0.0);
		Assert.True(ResourceNode.list.buffer[0].value < 1000.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void GuidedMissileFollowsItsTarget ()
	{
		World("missile");
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");

		// Launched straight up (the launcher's path option), the missile can only reach the target by turning toward it
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, "ap0", "Part Turret E0");
		shooter.Set(BallisticPathSelection.nodeName, BallisticPathSelection.PathType.Vertical);
		ControllableEntity target = Vehicle(players, new Vector3(40f, 0f, 40f));
		shooter.AddThreat(target, 1.0);
		Host.Run(30);
		Assert.False(shooter.GetPart<VehicleWeaponTurret>().shortestPath);
		Host.Run(420);
		Assert.True(target.condition < 1f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void JammerHidesItsVehicleFromTheRadarItJams ()
	{
		World("jammer");
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		Radar radar = Vehicle(players, Vector3.zero, "ap1", "Part Scanner A0").GetPart<RadarPart>().radar;
		ControllableEntity sneak = Vehicle(raiders, new Vector3(0f, 0f, 33f), "ap1", "Part Jammer A0");
		Host.Run(150);
		Assert.False(radar.visibleHash != null && radar.visibleHash.Contains(sneak));

		// Its jammer taken out, the vehicle learns it's no longer jammed within a second, and the radar scans once a
		// second after that
		sneak.GetAttachmentPoint("ap1").item = null;
		Host.Run(150);
		Assert.True(radar.visibleHash.Contains(sneak));
		TNServerInstance.Stop();
	}

	[Fact]
	public void AJammedRadarStillSeesTheHostileCloseBy ()
	{
		World("jammed");
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		ControllableEntity me = Vehicle(players, Vector3.zero, "ap1", "Part Scanner A0");
		Radar radar = me.GetPart<RadarPart>().radar;

		// A raider's jammer 25 units off jams the player's vehicle, whose radar still sees the raider 15 units off
		Vehicle(raiders, new Vector3(0f, 0f, 25f), "ap1", "Part Jammer A0");
		ControllableEntity near = Vehicle(raiders, new Vector3(0f, 0f, -15f));
		Host.Run(150);
		Assert.True(SensorJammer.IsJammed(me));
		Assert.True(radar.visibleHash != null && radar.visibleHash.Contains(near));
		TNServerInstance.Stop();
	}

	[Fact]
	public void ArmorLowersTheDamageOfTheTypesItResists ()
	{
		World("armor");
		ControllableEntity ent = Vehicle(Faction("Players", "player"), Vector3.zero, "apA", "Part Armor A0");
		ent.ApplyDamage(10.0, DamageResistance.DamageType.Thermal, null, false, false);
		float thermal = 1f - ent.condition;
		ent.ApplyDamage(10.0, DamageResistance.DamageType.Kinetic, null, false, false);
		float kinetic = 1f - ent.condition - thermal;
		float resisted = -ent.GetPart<VehicleArmor>().dr.entries[0].modifier;
		Assert.Equal(thermal * (1f - resisted), kinetic, 4);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AnArtifactsTechnologyGivesItsBuffToTheFactionsVehicles ()
	{
		World("artifact");
		uint players = Faction("Players", "player");
		ControllableEntity ent = Vehicle(players, Vector3.zero);
		Assert.Equal(1f, ent.moddedBaseHullMult);

		// The hull artifact's technology, once studied, strengthens the hull of every vehicle of the faction
		GameFaction.Find("Players").UnlockTech("Artifact 05");
		Host.Run(2);
		Assert.Equal(1.1f, ent.moddedBaseHullMult, 4);
		TNServerInstance.Stop();
	}
}

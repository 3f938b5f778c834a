using System;
using TNet;
using UnityEngine;
using Xunit;

// Weapons on vehicles in a hosted world: turrets firing projectiles and beams, shields, mining beams, missiles,
// jammers and damage resistances.
public class WeaponTests
{
	static Action<GameObject> mBuild;

	/// <summary>
	/// Creation call of the test vehicles, standing in for their prefab: a body with the parts the test builds on it.
	/// </summary>

	[RCC]
	static GameObject WeaponTestVehicle (GameObject prefab, Vector3 pos)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		go.transform.position = pos;
		go.layer = LayerMask.NameToLayer("Vehicle");
		go.AddComponent<Rigidbody>().isKinematic = true;
		go.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
		if (mBuild != null) mBuild(go);
		go.AddComponent<ControllableEntity>();
		return go;
	}

	/// <summary>
	/// A hosted world entered at its origin, with the channel of the ground there joined, where the vehicles and
	/// resource nodes are.
	/// </summary>

	static void World ()
	{
		WorldTests.StartServer("WeaponTests");
		FloatingOrigin.truePosition = Vector3D.zero;
		TNManager.JoinChannel(ProceduralTerrain.GetTileID(Vector3D.zero));
		UnityEngine.Host.Step();
	}

	/// <summary>
	/// A faction as the world server creates it, with the specified flag ("hostile", "player") set. Returns its ID.
	/// </summary>

	static uint Faction (string name, string flag)
	{
		DataNode data = new DataNode("Version", Game.version);
		data.SetChild(flag, true);
		GameObject prefab = new GameObject(name);
		prefab.AddComponent<TNObject>();
		GameFaction.OnCreateFaction(prefab, name, data);
		return (uint)GameFaction.list.size;
	}

	static ControllableEntity Vehicle (uint faction, Vector3 pos, Action<GameObject> build)
	{
		mBuild = build;
		TNManager.Instantiate(ProceduralTerrain.GetTileID(Vector3D.zero), "WeaponTestVehicle", null, false, pos);
		UnityEngine.Host.Step();
		ControllableEntity ent = ControllableEntity.list.buffer[ControllableEntity.list.size - 1];
		ent.Set("faction", faction);
		return ent;
	}

	/// <summary>
	/// A part built into an attachment point of the vehicle.
	/// </summary>

	static T Part<T> (GameObject vehicle, Vector3 pos) where T : VehiclePart
	{
		GameObject ap = new GameObject("AP" + vehicle.transform.childCount);
		ap.transform.parent = vehicle.transform;
		ap.transform.localPosition = pos;
		ap.AddComponent<VehicleAttachmentPoint>().installMethod = VehicleAttachmentPoint.InstallMethod.Integrated;
		GameObject go = new GameObject(typeof(T).Name);
		go.transform.parent = ap.transform;
		go.transform.localPosition = Vector3.zero;
		return go.AddComponent<T>();
	}

	/// <summary>
	/// A turret that turns at once, with a weapon of the specified kind on its pitch: 10 damage a second, a shot a second.
	/// </summary>

	static VehicleWeaponTurret Gun<W> (GameObject vehicle, bool ai) where W : Weapon
	{
		VehicleWeaponTurret gun = Part<VehicleWeaponTurret>(vehicle, Vector3.up);
		if (ai) gun.activeState = VehiclePart.ActiveState.Always;
		gun.turretYaw = gun.transform;
		gun.turretPitch = new GameObject("Pitch").transform;
		gun.turretPitch.parent = gun.transform;
		gun.turretPitch.localPosition = Vector3.zero;
		gun.turnRange = new Vector3(-89f, 89f, 180f);
		gun.turnRate = 100000f;
		gun.simplifiedTarget = true;
		gun.damage = new Vector2(10f, 10f);
		GameObject w = new GameObject("Weapon");
		w.transform.parent = gun.turretPitch;
		w.transform.localPosition = Vector3.zero;
		w.AddComponent<W>().root = w.transform;
		return gun;
	}

	[Fact]
	public void TurretShootsTheHostileInRangeNotTheFriendAndTheShieldTakesItFirst ()
	{
		World();
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		VehicleWeaponTurret gun = null;
		VehicleShieldTurret shield = null;
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, go => gun = Gun<ProjectileWeapon>(go, true));
		GameObject bullet = new GameObject("Bullet");
		bullet.AddComponent<Projectile>();
		gun.currentWeapon.GetComponent<ProjectileWeapon>().projectilePrefab0 = bullet;
		ControllableEntity friend = Vehicle(raiders, new Vector3(20f, 0f, 0f), null);
		ControllableEntity target = Vehicle(players, new Vector3(0f, 0f, 300f), go =>
		{
			// The shield's bubble faces the shooter
			shield = Part<VehicleShieldTurret>(go, Vector3.zero);
			shield.activeState = VehiclePart.ActiveState.Always;
			shield.turnRate = 0f;
			shield.turretYaw = shield.transform;
			shield.rechargePower = 0.0;
			GameObject bubble = new GameObject("Bubble");
			bubble.layer = LayerMask.NameToLayer("Shield");
			bubble.transform.parent = shield.transform;
			bubble.transform.localPosition = Vector3.zero;
			bubble.transform.rotation = Quaternion.LookRotation(Vector3.back);
			SphereCollider col = bubble.AddComponent<SphereCollider>();
			col.radius = 5f;
			col.isTrigger = true;
		});
		shooter.AddThreat(target, 1.0);
		UnityEngine.Host.Run(120);

		// Out of range, and nothing else but a friend to shoot at
		Assert.Equal(shield.maxShields, shield.shields);
		Assert.Equal(1f, friend.condition);

		// In range: the shots fly and hit the shield, 10 a second each (times the NPC damage setting), and spare the hull
		target.trans.position = new Vector3(0f, 0f, 40f);
		UnityEngine.Host.Run(180);
		double shot = 10.0 * GameServerConfig.npcDamage;
		double lost = (shield.maxShields - shield.shields) / shot;
		Assert.True(lost >= 1.0);
		Assert.Equal(Math.Round(lost), lost, 3);
		Assert.Equal(1f, target.condition);
		Assert.Equal(1f, friend.condition);
		TNServerInstance.Stop();
	}

	[Fact]
	public void BeamDamagesItsTargetWhileItHoldsIt ()
	{
		World();
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, go => Gun<LaserWeapon>(go, true).damageInterval = 0.5f);
		ControllableEntity target = Vehicle(players, new Vector3(0f, 0f, 30f), null);
		shooter.AddThreat(target, 1.0);
		UnityEngine.Host.Run(90);
		float c = target.condition;
		Assert.True(c < 1f);
		UnityEngine.Host.Run(60);
		Assert.True(target.condition < c);

		// Out of its reach the damage stops
		target.trans.position = new Vector3(0f, 0f, 500f);
		UnityEngine.Host.Run(30);
		c = target.condition;
		UnityEngine.Host.Run(90);
		Assert.Equal(c, target.condition);
		TNServerInstance.Stop();
	}

	[Fact]
	public void MiningBeamExtractsTheNodesResourceIntoTheCargo ()
	{
		World();
		ResourceNode.Create(0.0, 20.0, "Fe", 1000.0, 1f, 30f);
		GameObject rock = new GameObject("Rock");
		rock.tag = "Minable";
		rock.transform.position = new Vector3(0f, 1f, 20f);
		rock.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 1f);

		// A fixed forward beam with its debris, driven by the player, and an inventory with a cargo bay
		VehicleWeaponTurret gun = null;
		ControllableEntity miner = Vehicle(Faction("Players", "player"), Vector3.zero, go =>
		{
			gun = Gun<MiningBeamWeapon>(go, false);
			gun.turnRate = 0f;
			gun.damageInterval = 1f;
			gun.GetComponentInChildren<MiningBeamWeapon>().debris = gun.gameObject.AddComponent<ParticleSystem>();
			go.AddComponent<Inventory>();
			Part<VehiclePart>(go, Vector3.zero).volume = 100000.0;
		});
		miner.TakeControl();
		UnityEngine.Host.PressKey(KeyCode.Mouse0);
		UnityEngine.Host.Run(200);
		UnityEngine.Host.ReleaseKey(KeyCode.Mouse0);

		Assert.True(miner.GetAvailableResource("Fe") > 0.0);
		Assert.True(ResourceNode.list.buffer[0].value < 1000.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void GuidedMissileFollowsItsTarget ()
	{
		World();
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");

		// Launched straight up, the missile can only reach the target by turning toward it
		VehicleWeaponTurret gun = null;
		ControllableEntity shooter = Vehicle(raiders, Vector3.zero, go => gun = Gun<ProjectileWeapon>(go, true));
		gun.isGuided = true;
		gun.builtInComputer = true;
		gun.shortestPath = false;
		gun.rechargeTime = 10f;
		GameObject missile = new GameObject("Missile");
		missile.AddComponent<Rigidbody>();
		missile.AddComponent<SphereCollider>().radius = 0.2f;
		missile.AddComponent<MissileProjectile>();
		ProjectileWeapon launcher = gun.currentWeapon.GetComponent<ProjectileWeapon>();
		launcher.projectilePrefab0 = missile;
		launcher.velocity = 30f;
		ControllableEntity target = Vehicle(players, new Vector3(40f, 0f, 40f), null);
		shooter.AddThreat(target, 1.0);
		UnityEngine.Host.Run(420);
		Assert.True(target.condition < 1f);
		TNServerInstance.Stop();
	}

	[Fact]
	public void JammerHidesItsVehicleFromTheRadarItJams ()
	{
		World();
		uint raiders = Faction("Raiders", "hostile"), players = Faction("Players", "player");
		Radar radar = null;
		SensorJammer jammer = null;
		Vehicle(players, Vector3.zero, go => radar = Part<RadarPart>(go, Vector3.up).gameObject.AddComponent<Radar>());
		ControllableEntity sneak = Vehicle(raiders, new Vector3(0f, 0f, 33f), go => jammer = Part<SensorJammer>(go, Vector3.up));
		UnityEngine.Host.Run(150);
		Assert.False(radar.visibleHash != null && radar.visibleHash.Contains(sneak));

		// The vehicle learns it's no longer jammed within a second, and the radar scans once a second after that
		jammer.enabled = false;
		UnityEngine.Host.Run(150);
		Assert.True(radar.visibleHash.Contains(sneak));
		TNServerInstance.Stop();
	}

	[Fact]
	public void DamageResistanceLowersTheDamageOfItsType ()
	{
		World();
		ControllableEntity ent = Vehicle(Faction("Players", "player"), Vector3.zero, go => go.AddComponent<DamageResistance>().Append(DamageResistance.DamageType.Thermal, -0.5f));
		ent.ApplyDamage(10.0, DamageResistance.DamageType.Kinetic, null, false, false);
		float kinetic = 1f - ent.condition;
		ent.ApplyDamage(10.0, DamageResistance.DamageType.Thermal, null, false, false);
		Assert.Equal(kinetic * 0.5f, 1f - ent.condition - kinetic, 4);
		TNServerInstance.Stop();
	}
}

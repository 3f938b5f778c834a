using System.Threading;
using TNet;
using UnityEngine;
using Xunit;

// World loot and ground effects, in a world hosted as the main menu hosts it and entered from the world map
public class LootTests
{
	// Frames played with the player held at the true position (on the ground), until the condition holds
	static void Until (ControllableEntity me, Vector3D pos, System.Func<bool> done)
	{
		pos.y = Drararix.MeshTerrain.SampleHeight(pos.x, pos.z) + 1.0;

		for (int i = 0; i < 40000 && !done(); ++i)
		{
			me.truePosition = pos;
			Thread.Sleep(1);
			UnityEngine.Host.Step();
		}
	}

	// A new player's start inland, armed with the light cannon
	static ControllableEntity Inland ()
	{
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host("LootTests", false, null);
		QuestTests.Until(() => TNManager.isConnected);
		GameServerConfig.encounterFrequency = 0; // the host's option: no encounter (an air drop's loot would draw the protector)
		WorldTests.PlayOnLand(1f);
		ControllableEntity me = ControllableEntity.mine;
		me.GetAttachmentPoint("ap0").item = new InventoryItem("Part Turret A0");
		return me;
	}

	[Fact]
	public void LootSpawnedAsThePlayerTravelsIsGuardedAndPickedUp ()
	{
		// The host's option has a protector come with every loot (while none is about)
		ControllableEntity me = Inland();
		GameServerConfig.ufoChance = 1f;

		// Once the player has travelled, loot comes around them in time, a container of a compound, with a protector fit
		// for their strength that sets out to scan it
		Until(me, me.truePosition + new Vector3D(150.0, 0.0, 0.0), () => LootProtectorAI.list.size != 0 && Object.FindObjectOfType<WorldLootRandomItem>() != null);
		LootProtectorAI guard = LootProtectorAI.list.buffer[0];
		Assert.Equal("Protector A1", guard.GetComponent<ControllableEntity>().prefab);

		// It sets out for one of the loot containers that came (more than one may have; until it sees one, it wanders)
		LootItem loot = null;
		Until(me, me.truePosition, delegate
		{
			foreach (WorldLootRandomItem found in Object.FindObjectsOfType<WorldLootRandomItem>())
				if (Vector3D.Distance(guard.Get<Vector3D>("target"), FloatingOrigin.positionOffset + found.transform.position) < 1.0) loot = found.GetComponent<LootItem>();
			return loot != null;
		});
		Assert.NotNull(loot);
		Vector3D at = FloatingOrigin.positionOffset + loot.trans.position;

		// There it scans the loot with no exception: the beam on its scanning turret lights up, turned to the loot
		string errors = "";
		Application.LogCallback log = delegate (string text, string trace, LogType type) { if (type == LogType.Exception) errors += text + "\n"; };
		Application.logMessageReceived += log;
		ScanningBeam beam = null;
		System.Func<float> off = () => Vector3.Angle(beam.transform.forward, loot.trans.position - beam.transform.position);
		Until(me, me.truePosition, () => errors != "" || ((beam = guard.GetComponentInChildren<ScanningBeam>()) != null && beam.beamLight.intensity > 0f && off() < 10f));
		Application.logMessageReceived -= log;
		Assert.Equal("", errors);
		Assert.True(beam != null && beam.beamLight.intensity > 0f && off() < 10f, (beam == null) ? "no beam" : "light " + beam.beamLight.intensity + ", " + off() + " degrees off the loot");

		// Beside it, the player picks up the compound it holds
		string compound = loot.item.name;
		Until(me, at + new Vector3D(3.0, 0.0, 0.0), () => me.GetFlatDistanceTo(loot.trans.position) < 5f);
		UICamera.Click(loot.gameObject);
		Until(me, at + new Vector3D(3.0, 0.0, 0.0), () => me.GetAvailableResource(compound) > 0.0);
		Assert.True(me.GetAvailableResource(compound) > 0.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void LootThatCameBeforeTheOriginShiftedLiesWhereItCame ()
	{
		// A start within the origin's threshold of the centre: loot comes once the player has travelled towards it (the
		// host's options: no protector, which would scan it and put it away, and no encounter)
		WorldGenerator.configuration.seed = 256060497;
		QuestTests.Host("LootTests", false, null);
		QuestTests.Until(() => TNManager.isConnected);
		GameServerConfig.ufoChance = 0f;
		GameServerConfig.encounterFrequency = 0;
		WorldTests.Play(WorldTests.Map(), 6381, 4468);
		ControllableEntity me = ControllableEntity.mine;
		Vector3D start = me.truePosition;
		Until(me, start + new Vector3D(150.0, 0.0, 0.0), () => Object.FindObjectOfType<LootItem>() != null);
		LootItem loot = Object.FindObjectOfType<LootItem>();
		Vector3D at = FloatingOrigin.positionOffset + loot.trans.position;

		// The player goes on past the threshold: the origin shifts, and the loot keeps its place in the world
		Until(me, start + new Vector3D(250.0, 0.0, 0.0), () => FloatingOrigin.positionOffset != Vector3D.zero);
		Assert.NotEqual(Vector3D.zero, FloatingOrigin.positionOffset);
		Assert.True(loot.gameObject.activeInHierarchy, "the loot was put away");
		Assert.InRange(Vector3D.Distance(FloatingOrigin.positionOffset + loot.trans.position, at), 0.0, 0.01);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AProtectorInCombatLaysAnAcidPoolThatHurtsThePlayer ()
	{
		// The larger protector, sent by the loot spawner, turns on the player from afar, out of its weapons' reach
		ControllableEntity me = Inland();
		Object.FindObjectOfType<WorldLootSpawner>().SpawnProtector(me.truePosition, "Protector C0", null, true);
		// (the one sent: a protector of loot spawned as the player came may be about too)
		ControllableEntity c0 = null;
		Until(me, me.truePosition, () => (c0 = ControllableEntity.Find("Protector C0")) != null);
		Vector3D far = me.truePosition + new Vector3D(0.0, 40.0, 400.0);
		TimedGroundEffect pool = null;
		Until(me, me.truePosition, () => { c0.truePosition = far; c0.Aggro(me); return (pool = Object.FindObjectOfType<TimedGroundEffect>()) != null; });

		// The configuration's ground effect for the open world comes under the player, and hurts them once its delay is over
		Assert.NotNull(pool);
		Assert.Contains("Acid Pool", pool.name);
		double hp = me.currentHP;
		Until(me, me.truePosition, () => { c0.truePosition = far; return me.currentHP < hp; });
		Assert.True(me.currentHP < hp);
		TNServerInstance.Stop();
	}
}

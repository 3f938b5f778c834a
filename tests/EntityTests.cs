using System.Threading;
using TNet;
using UnityEngine;
using Xunit;

// The game's units in a world: damage and destruction, buffs, faction reactions and local wars, radars, and entities kept
// with the hosted world.
public class EntityTests
{
	/// <summary>
	/// Inactive prefab of an entity: a network object with a kinematic body.
	/// </summary>

	static GameObject Prefab (string name)
	{
		GameObject go = new GameObject(name);
		go.SetActive(false);
		go.AddComponent<TNObject>();
		go.AddComponent<Rigidbody>().isKinematic = true;
		go.AddComponent<ControllableEntity>();
		return go;
	}

	/// <summary>
	/// Entity of the faction placed in the scene, X units along the X axis.
	/// </summary>

	static ControllableEntity Entity (GameFaction fac, float x)
	{
		GameObject go = new GameObject("Entity " + x);
		go.transform.position = new Vector3(x, 0f, 0f);
		go.AddComponent<TNObject>().dataNode = new DataNode("data");
		go.AddComponent<Rigidbody>().isKinematic = true;
		ControllableEntity ent = go.AddComponent<ControllableEntity>();
		if (fac != null) ent.tno.dataNode.SetChild("faction", fac.uid);
		return ent;
	}

	static GameFaction Faction (string name, bool hostile)
	{
		DataNode data = new DataNode("Version", Game.version);
		data.SetChild("hostile", hostile);
		GameFaction.Create(name, false, data);
		UnityEngine.Host.Step();
		return GameFaction.Find(name);
	}

	/// <summary>
	/// Host a world in the folder; the entities created go to its channel as to an instance's.
	/// </summary>

	static void Host (string dir, UnityTools.LoadPrefabFunction prefabs)
	{
		UnityEngine.Host.Reset();
		UnityTools.onLoadPrefab = prefabs;
		// (a war whose creation was still on its way when an earlier test's world stopped stays pending in this process,
		// as a new program has none, and would keep the factions of the same IDs here from going to war)
		foreach (string f in new string[] { "mWait0", "mWait1" })
			((System.Collections.Generic.HashSet<ulong>)typeof(LocalWar).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
		NetTests.Host(dir);
		WorldGenerator.instanceID = int.MaxValue;
	}

	static void Stop ()
	{
		WorldGenerator.instanceID = 0;
		UnityTools.onLoadPrefab = null;
		TNServerInstance.Stop();
	}

	static ControllableEntity Find (string name)
	{
		for (int i = 0; i < ControllableEntity.list.size; ++i)
			if (ControllableEntity.list.buffer[i].name == name) return ControllableEntity.list.buffer[i];
		return null;
	}

	[Fact]
	public void DamageTakesTheShieldsFirstThenTheHullAndLeavesTheWreck ()
	{
		// The shipped starter vehicle of a raiding faction, with the shipped shield, which is always on (out of combat an AI's
		// turrets rest)
		VehicleTests.World("damage");
		GameFaction raiders = Faction("Raiders", true);
		ControllableEntity.Create("Vehicle A1", new Vector3D(0.0, 0.5, 0.0), Quaternion.identity, delegate (DataNode data) { data.SetChild("faction", raiders.uid); });
		QuestTests.Until(delegate { return Find("Vehicle A1") != null; });
		UnityEngine.Host.Run(30);
		ControllableEntity ent = Find("Vehicle A1");
		ent.GetAttachmentPoint("ap1").item = new InventoryItem("Part Shield A0");
		UnityEngine.Host.Run(2);
		QuestDefeat bounty = new QuestDefeat { name = "Bounty", target = "Vehicle A1" };
		bounty.Sync();
		double hull = ent.currentHP, shield = ent.GetShieldHP(true).y;
		Assert.True(shield > 0.0);

		ent.ApplyDamage(shield, DamageResistance.DamageType.Kinetic);
		Assert.Equal(hull, ent.currentHP);
		Assert.Equal(0.0, ent.GetShieldHP(true).y, 3);

		ent.ApplyDamage(hull * 0.5, DamageResistance.DamageType.Kinetic);
		Assert.Equal(0.5f, ent.condition, 3);
		ent.ApplyDamage(hull, DamageResistance.DamageType.Kinetic);
		Assert.True(ent.isDestroyed);
		Assert.False(bounty.isValid);
		UnityEngine.Host.Run(3);
		Assert.Null(Find("Vehicle A1"));
		Assert.NotNull(Find("Vehicle A1 Wreck"));
		TNServerInstance.Stop();
	}

	[Fact]
	public void InvulnerabilityKeepsDamageOffUntilItsTimeIsUp ()
	{
		UnityEngine.Host.Reset();
		ControllableEntity ent = Entity(null, 0f);
		UnityEngine.Host.Step();
		double full = ent.currentHP;

		ent.AddBuff("BuffInv", 0.2f, null);
		ent.ApplyDamage(50.0, DamageResistance.DamageType.Kinetic);
		Assert.Equal(full, ent.currentHP);

		Thread.Sleep(300);
		UnityEngine.Host.Step();
		Assert.Null(ent.GetBuff("BuffInv"));
		ent.ApplyDamage(50.0, DamageResistance.DamageType.Kinetic);
		Assert.Equal(full - 50.0, ent.currentHP, 3);
	}

	[Fact]
	public void FactionsDecideHostilityAndALocalWarOverridesItUntilItEnds ()
	{
		Host(NetTests.WorldFolder("reactions"), null);

		try
		{
			GameFaction traders = Faction("Traders", false), miners = Faction("Miners", false), raiders = Faction("Raiders", true);
			ControllableEntity a = Entity(traders, 0f), b = Entity(miners, 10f), r = Entity(raiders, 20f);
			Assert.Equal(GameFaction.Reaction.Neutral, a.GetReaction(b));
			Assert.Equal(GameFaction.Reaction.Hostile, a.GetReaction(r));

			// Attacked, the traders go to war with the miners for a while
			a.ApplyDamage(10.0, DamageResistance.DamageType.Kinetic, b);
			UnityEngine.Host.Step();
			Assert.Equal(GameFaction.Reaction.Hostile, b.GetReaction(a));
			Assert.True(a.ThreatListContains(b));

			UnityEngine.Host.Run(60 * 23);
			Assert.Equal(GameFaction.Reaction.Neutral, a.GetReaction(b));
		}
		finally { Stop(); }
	}

	[Fact]
	public void RadarListsTheHostilesInItsRangeAndNoOthers ()
	{
		Host(NetTests.WorldFolder("radar"), null);

		try
		{
			GameFaction scouts = Faction("Scouts", false), raiders = Faction("Raiders", true);
			ControllableEntity me = Entity(scouts, 0f), near = Entity(raiders, 60f), friend = Entity(scouts, 40f);
			Entity(raiders, 160f);
			Radar radar = me.gameObject.AddComponent<Radar>();
			UnityEngine.Host.Run(90);

			Assert.Equal(new FactionObject[] { near }, radar.hostileList.ToArray());
			Assert.Equal(new FactionObject[] { friend }, radar.alliedList.ToArray());
		}
		finally { Stop(); }
	}

	[Fact]
	public void CreatedEntityIsFoundAgainWhenTheWorldIsHostedAgain ()
	{
		string dir = NetTests.WorldFolder("entity");
		Host(dir, Prefab);

		try
		{
			ControllableEntity.Create("Rover", new Vector3D(10.0, 0.0, 20.0), Quaternion.identity, delegate (DataNode data) { data.SetChild("name", "Red"); });
			UnityEngine.Host.Step();
			Assert.Equal("Red", Find("Rover").visibleName);
			TNManager.Disconnect();
			TNServerInstance.Stop();

			Host(dir, Prefab);
			ControllableEntity ent = Find("Rover");
			Assert.Equal("Red", ent.visibleName);
			Assert.Equal(20.0, ent.truePosition.z, 3);
		}
		finally { Stop(); }
	}
}

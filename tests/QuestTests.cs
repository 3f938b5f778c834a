using System.IO;
using System.Threading;
using TNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Quests, encounters, conversations and the tutorial, in a world hosted as the main menu hosts it, with the
// quest tracker checking the player's quests once a second.
public class QuestTests
{
	// A world hosted from the main menu as its host button does (a new one unless 'keep'), entered from the world map
	// at its centre, on land on the seed it is made with, where the player is given a vehicle
	static internal ControllableEntity World (string name, bool keep = false)
	{
		WorldGenerator.configuration.seed = 1234;
		Host(name, keep, null);
		IntroWorldMap map = null;
		Until(() => (map = Object.FindObjectOfType<IntroWorldMap>()) != null);
		map.PlayNow(!keep, WorldGenerator.configuration.seed, Vector3D.zero);
		Until(() => ControllableEntity.mine != null);
		return ControllableEntity.mine;
	}

	// Host the world kept in the named folder from the main menu, which goes on to the scene (the world map unless
	// named) once connected. The player brings no data of their own: a world they played before keeps theirs.
	static internal void Host (string name, bool keep, string scene)
	{
		UnityEngine.Host.Reset();

		// The assertion library loads its assemblies as its methods are first used: they load before the game starts
		// watching for assemblies injected into it (which makes it quit)
		foreach (System.Reflection.MethodInfo m in typeof(Assert).GetMethods())
			if (!m.ContainsGenericParameters) System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
		Assert.Equal(0, 0);
		Assert.Equal(name, name);
		SceneSetup.Register();
		SceneManager.LoadScene(SceneSetup.mainMenu);
		string dir = Path.Combine(Path.GetTempPath(), name);
		if (!keep && Directory.Exists(dir)) Directory.Delete(dir, true);
		Directory.CreateDirectory(dir);
		TNServerInstance.SetRootDirectory(dir);
		TNServerInstance.Start("world.dat");
		TNManager.playerData.children.Clear();
		Game.alternateSceneName = scene;
		TNManager.Connect();
	}

	// Play frames until the condition holds, giving the background threads the time they take (the world map, the
	// ground and the prefabs are made on them), failing after two minutes
	static internal void Until (System.Func<bool> done)
	{
		System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
		while (!done()) { Assert.InRange(watch.ElapsedMilliseconds, 0L, 120000L); Thread.Sleep(1); UnityEngine.Host.Step(); }
	}

	// Let the tracker go over the quests: once, or until what it should do is done, the player's vehicle held where it
	// was put while the ground around it is made (the tracker waits while its channels are joined)
	static void Track () { UnityEngine.Host.Run(61); }

	static void Track (System.Func<bool> done)
	{
		ControllableEntity me = ControllableEntity.mine;
		Vector3D pos = me.truePosition;
		Until(() => { me.truePosition = pos; return done(); });
	}

	static QuestGather Gather (string name, float ti, string reward)
	{
		QuestGather q = new QuestGather { name = name, gather = new List<InventoryItem>() };
		q.gather.Add(new InventoryItem("Ti", ti));
		q.AddSuccessReward(new InventoryItem(reward));
		return q;
	}

	[Fact]
	public void AGatherQuestPaysForItsGoodsAndItsTimerDoesAsItsActionSays ()
	{
		ControllableEntity me = World("QuestTests");
		QuestGather q = Gather("Gather", 100f, "Part Turret M0");
		bool done = false;
		q.onComplete += delegate () { done = true; };
		q.Sync();
		Track();
		Assert.True(q.isValid);

		// Delivered: the goods are taken and the reward given
		me.inventory.AddItem(new InventoryItem("Ti", 100f));
		Track(() => done);
		Assert.True(done);
		Assert.False(q.isValid);
		Assert.False(me.inventory.Contains("Ti"));
		Assert.True(me.inventory.Contains("Part Turret M0"));

		// Out of time: one fails, the other completes, as their timer actions say
		QuestGather fail = Gather("Fail", 1000f, "Part Scanner A0");
		QuestGather pass = Gather("Pass", 1000f, "Part Turret B0");
		fail.expiration = pass.expiration = 1;
		pass.timerAction = Quest.TimerExpireAction.Complete;
		fail.Sync();
		pass.Sync();
		Thread.Sleep(1100);
		Track(() => !fail.isValid && !pass.isValid);
		Assert.False(fail.isValid);
		Assert.False(pass.isValid);
		Assert.False(me.inventory.Contains("Part Scanner A0"));
		Assert.True(me.inventory.Contains("Part Turret B0"));
		TNServerInstance.Stop();
	}

	[Fact]
	public void AGotoQuestCompletesOnArrival ()
	{
		ControllableEntity me = World("QuestTests");
		QuestGoto q = new QuestGoto { name = "Goto", locationName = "Over there", truePosition = me.truePosition + new Vector3D(300.0, 0.0, 0.0) };
		bool done = false;
		q.onComplete += delegate () { done = true; };
		q.Sync();
		Track();
		Assert.False(done);

		me.truePosition = q.truePosition + new Vector3D(0.0, 0.0, 40.0);
		Track(() => done);
		Assert.True(done);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AQuestSavedWithTheWorldComesBack ()
	{
		World("QuestTests");
		QuestGoto q = new QuestGoto { name = "Saved", locationName = "Far away", truePosition = new Vector3D(5000.0, 0.0, 5000.0), expiration = 600 };
		q.Sync();
		TNServerInstance.Stop();

		World("QuestTests", true);
		QuestGoto back = Game.GetQuest<QuestGoto>();
		Assert.NotSame(q, back);
		Assert.True(back.isValid && back.Matches(q));
		Assert.Equal("Far away", back.locationName);
		Assert.Equal(600L, back.expiration);
		TNServerInstance.Stop();
	}

	// An encounter of the given kind, spawned by the encounter manager in the player's own kind of vehicle, that the
	// player then meets: it is brought beside the player, who stays where they are, until it has done what its kind does
	static Vehicle Meet (ControllableEntity me, DataNode template, string kind, System.Func<Vehicle, bool> done)
	{
		DataNode data = new DataNode();
		data.AddChild("faction", "Hostile");
		data.AddChild("Attach").AddChild(kind, true);
		int count = ControllableEntity.list.size;
		Assert.True(EncounterManager.SpawnEncounter(template, data, 1, 1));
		Until(() => ControllableEntity.list.size != count);
		Vehicle npc = ControllableEntity.list.buffer[count] as Vehicle;
		Assert.Equal(kind, npc.GetComponent<EncounterWithPlayer>().GetType().Name);
		npc.truePosition = me.truePosition + new Vector3D(10.0, 1.0, 0.0);
		Track(() => done(npc));
		return npc;
	}

	[Fact]
	public void AnEncounterReachesThePlayerTalksAndActsAsItsKindSays ()
	{
		ControllableEntity me = World("QuestTests");
		UIConversationWindow talk = Object.FindObjectOfType<UIConversationWindow>();
		DataNode template = null;
		GameTools.ExportObject(me.tno, delegate (DataNode node) { template = node; });
		UnityEngine.Host.Step();

		// A trader offers its goods: buying them with the credits in the vehicle
		Vehicle trader = Meet(me, template, "EncounterTrade", v => UIConversationWindow.isVisible);
		Assert.True(UIConversationWindow.isVisible);
		Assert.False(string.IsNullOrEmpty(talk.mainLabel.text));
		Assert.Equal(Localization.Get("Buy"), talk.choiceLabels[1].text);
		Assert.Equal(Localization.Get("Decline"), talk.choiceLabels[4].text);
		int items = me.inventory.items.Count;
		me.inventory.AddItem(new InventoryItem("Credits", 2000.0));
		UICamera.Click(talk.choiceLabels[1].gameObject);
		Assert.False(UIConversationWindow.isVisible);
		Assert.Equal(items + 2, me.inventory.items.Count);
		Assert.True(trader.isExpired);

		// An assailant attacks
		Vehicle assailant = Meet(me, template, "EncounterAssailant", v => v.ThreatListContains(me));
		Assert.True(assailant.ThreatListContains(me));

		// A vehicle that needs protection follows the player while its enemies come
		Vehicle escort = Meet(me, template, "EncounterProtect", v => v.Get<int>("stage") == 1);
		Assert.Same(me, escort.followTarget);
		Assert.Equal(1, escort.Get<int>("stage"));
		TNServerInstance.Stop();
	}

	// A spot on the ground the distance from the entity, above the sea, from where the ground hides no part of it
	static Vector3D Beside (ControllableEntity ent, double distance)
	{
		Vector3 target = ent.trans.position + Vector3.up;
		Vector3D pos = ent.truePosition;

		for (int i = 0; i < 64; ++i)
		{
			pos = ent.truePosition + new Vector3D(System.Math.Sin(i * 0.4), 0.0, System.Math.Cos(i * 0.4)) * distance;
			pos.y = Drararix.MeshTerrain.SampleHeight(pos.x, pos.z) + 0.5;
			Vector3 from = (Vector3)(pos - FloatingOrigin.positionOffset) + Vector3.up * 2f;
			if (pos.y > 1.0 && !Physics.Raycast(from, target - from, Vector3.Distance(from, target), LayerMask.GetMask("Terrain"))) break;
		}
		return pos;
	}

	[Fact]
	public void OnceArmedTheRaidThatComesShootsThePlayerAndItsDestroyedRaiderLeavesItsWreck ()
	{
		// The world holds its NPC factions from when it was first set up: the hostile one first, then the neutral one
		WorldGenerator.configuration.seed = 1234;
		ControllableEntity me = World("QuestTests");
		GameFaction hostile = GameFaction.Find("Hostile");
		Assert.Same(hostile, GameFaction.Get(1));
		Assert.Same(GameFaction.Find("Neutral"), GameFaction.neutral);

		// Armed with the light cannon, the player's encounters fall due (the first, the air drop, was had): a raid
		// comes, the configuration's, whose raider is of the hostile faction and reads the player as hostile
		me.GetAttachmentPoint("ap0").item = new InventoryItem("Part Turret A0");
		TNManager.SetPlayerData("igr", true);
		Vehicle raider = null;

		for (int i = 0; i < 6000 && raider == null; ++i)
		{
			if (i % 600 == 0) TNManager.SetPlayerData("enc", 0L);
			UnityEngine.Host.Step();
			for (int e = 0; e < ControllableEntity.list.size; ++e)
				if (ControllableEntity.list.buffer[e].GetComponent<EncounterAssailant>() != null) raider = ControllableEntity.list.buffer[e] as Vehicle;
		}
		Assert.NotNull(raider);
		Assert.Same(hostile, raider.faction);
		Assert.Equal(GameFaction.Reaction.Hostile, raider.GetReaction(me));

		// Once it has reached the player, facing them, it shoots them with the turret its template gives it
		Vector3D spot = Beside(me, 20.0);
		raider.truePosition = spot;
		raider.trans.rotation = Quaternion.LookRotation((Vector3)(me.truePosition - spot));
		double hp = me.currentHP;
		Until(() => me.currentHP != hp);
		Assert.True(raider.ThreatListContains(me));
		Assert.True(me.currentHP < hp);

		// Destroyed, it leaves its wreck where it was, which holds the part it carried and repairs into its vehicle
		int wrecks = WreckObject.list.size;
		raider.ApplyDamage(raider.currentHP * 10.0 + raider.GetShieldHP(true).y, DamageResistance.DamageType.Kinetic, me);
		Until(() => WreckObject.list.size != wrecks);
		WreckObject wreck = WreckObject.list.buffer[wrecks];
		Assert.Equal("Vehicle A1", wreck.vehicleName);
		Assert.True(wreck.inventory.Contains("Part Turret A0"));
		Assert.True(wreck.GetFlatDistanceTo(spot) < 5.0);
		Assert.True(raider == null);
		TNServerInstance.Stop();
	}

	// The tutorial's world, as the main menu writes it out and hosts it, its intro's greeting read
	static internal void Tutorial ()
	{
		string dir = Path.Combine(Path.GetTempPath(), "QuestTutorial");
		Directory.CreateDirectory(dir);
		File.WriteAllBytes(Path.Combine(dir, "world.dat"), ResourceLoader.LoadBytes("Tutorial/world", true, true, false));
		Host("QuestTutorial", true, "X. Tutorial");
		Until(() => UIConversationWindow.isVisible);
		UnityEngine.Host.Run(60);
		UICamera.Click(Object.FindObjectOfType<UIConversationWindow>().choiceLabels[4].gameObject);
	}

	[Fact]
	public void TheTutorialAdvancesAStepWhenItsConditionIsMet ()
	{
		// The tutorial's world has its hostile faction; once the intro's greeting has been read the player is in the
		// starter vehicle and the tutorial begins
		Tutorial();
		Assert.True(TNManager.GetServerData<bool>("tutorial"));
		Assert.Equal(1u, GameFaction.Find("Hostile").uid);
		ControllableEntity me = ControllableEntity.mine;
		Track();
		Assert.Equal(0, QuestTutorial.stage);

		// Flying to the spot is the first step
		me.truePosition = FloatingOrigin.positionOffset + TutorialPOI.Find(0).transform.position + new Vector3D(0.0, 10.0, 0.0);
		Track(() => QuestTutorial.stage == 1);
		Assert.Equal(1, QuestTutorial.stage);
		TNServerInstance.Stop();
	}
}

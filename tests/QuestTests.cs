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
		// A world an earlier test left running (it failed before stopping it) goes first
		TNServerInstance.Stop();
		UnityEngine.Host.Reset();
		Game.isShuttingDown = false; // an earlier test's quit (say, the game's check of a library loaded late) ended only its own session
		// (the clock starts again at 0, as in a new program: the ground effect spawners' shared next time goes back with it)
		typeof(GroundEffectSpawner).GetField("mNext", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);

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
	// ground and the prefabs are made on them), for two minutes at most
	static internal void Until (System.Func<bool> done, int ms = 120000)
	{
		System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
		while (!done() && watch.ElapsedMilliseconds < ms) { Thread.Sleep(1); UnityEngine.Host.Step(); }
	}

	// Let the tracker go over the quests: once, or until what it should do is done, the player's vehicle held where it
	// was put while the ground around it is made (the tracker waits while its channels are joined)
	static void Track () { UnityEngine.Host.Run(61); }

	static void Track (System.Func<bool> done, int ms = 120000)
	{
		ControllableEntity me = ControllableEntity.mine;
		Vector3D pos = me.truePosition;
		Until(() => { me.truePosition = pos; return done(); }, ms);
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

	// The configured encounter, spawned by the encounter manager as it spawns the one it picks, that the player then
	// meets: it is brought beside the player (or comes by itself), who stays where they are, until it has done what its
	// kind does
	static Vehicle Meet (string encounter, System.Func<Vehicle, bool> done, bool bySelf = false)
	{
		ControllableEntity me = ControllableEntity.mine;
		int count = ControllableEntity.list.size;
		Assert.True(EncounterManager.SpawnEncounter(encounter));
		Until(() => ControllableEntity.list.size != count);
		Vehicle npc = ControllableEntity.list.buffer[count] as Vehicle;
		if (!bySelf) return Bring(npc, done);
		Track(() => done(npc), 300000);
		return npc;
	}

	// The vehicle brought within sight of the player, who stays where they are, where it sets out after them, then beside
	// them, until it has done what it should
	static Vehicle Bring (Vehicle npc, System.Func<Vehicle, bool> done)
	{
		ControllableEntity me = ControllableEntity.mine;
		npc.truePosition = me.truePosition + new Vector3D(60.0, 1.0, 0.0);
		Track(() => npc.followTarget == me || done(npc));
		npc.truePosition = me.truePosition + new Vector3D(10.0, 1.0, 0.0);
		Track(() => done(npc));
		return npc;
	}

	// The conversation's choice showing the text, clicked once the player has read for half a second
	static void Choose (string text)
	{
		UnityEngine.Host.Run(30);
		UIConversationWindow talk = Object.FindObjectOfType<UIConversationWindow>();
		foreach (UILabel label in talk.choiceLabels)
			if (label.gameObject.activeSelf && label.text == text) { UICamera.Click(label.gameObject); return; }
		Assert.Fail("No choice " + text + " in: " + talk.mainLabel.text);
	}

	[Fact]
	public void ATraderSellsItsGoodsOnlyForTheCreditsTheyCost ()
	{
		// A trader comes up by itself, from where the encounter manager makes it, and offers its goods, which the player
		// can't pay for: nothing changes hands, and it leaves
		ControllableEntity me = World("QuestTests");
		Vehicle trader = Meet("Trade", v => UIConversationWindow.isVisible, true);
		Assert.NotNull(trader.GetComponent<EncounterTrade>());
		Assert.Same(GameFaction.Find("Traders"), trader.faction);
		int items = me.inventory.items.Count;
		Choose(Localization.Get("Buy"));
		Assert.False(UIConversationWindow.isVisible);
		Assert.Equal(items, me.inventory.items.Count);
		Assert.True(trader.isExpired);

		// The next one's offer is bought with the credits in the vehicle
		me.inventory.AddItem(new InventoryItem("Credits", 2000.0));
		Meet("Trade", v => UIConversationWindow.isVisible);
		Choose(Localization.Get("Buy"));
		Assert.Equal(items + 2, me.inventory.items.Count);
		Assert.True(me.inventory.GetAvailableResource("Credits") < 2000.0);
		TNServerInstance.Stop();
	}

	[Fact]
	public void ConversationsWaitingForTheWindowAreShownInTheOrderTheyCame ()
	{
		// Two conversations come while one is shown: once it ends, the one that came first is shown
		World("QuestTests");
		UIConversationWindow talk = Object.FindObjectOfType<UIConversationWindow>();
		foreach (string title in new string[] { "First", "Second", "Third" })
		{
			DataNode conv = new DataNode();
			conv.AddChild("0", title);
			UIConversationWindow.Show(title, conv);
		}
		Until(() => UIConversationWindow.isVisible);
		Assert.Equal("First", talk.title.text);
		Choose(Localization.Get("End"));
		Until(() => UIConversationWindow.isVisible);
		Assert.Equal("Second", talk.title.text);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AnEncountersVehicleGoesOnceItsTimeIsUp ()
	{
		// A trader whose offer is declined stays where it met the player, until an hour after it came
		World("QuestTests");
		Vehicle trader = Meet("Trade", v => UIConversationWindow.isVisible);
		Choose(Localization.Get("Decline"));
		UnityEngine.Host.Run(600);
		Assert.True(trader);
		trader.Set("spawn", TNManager.serverTime / 1000 - 3601);
		Track(() => !trader);
		Assert.False(trader);
		TNServerInstance.Stop();
	}

	// The vehicles sent to attack the vehicle ("assault"), or that it commands ("commander")
	static TNet.List<Vehicle> Attackers (Vehicle target, string key = "assault")
	{
		TNet.List<Vehicle> list = new TNet.List<Vehicle>();
		foreach (ControllableEntity ce in ControllableEntity.list)
			if (ce.isActive && ce.Get<ulong>(key) == target.uid) list.Add(ce as Vehicle);
		return list;
	}

	[Fact]
	public void AVehicleAskingForProtectionFollowsThePlayerUntilItsAttackersAreDefeated ()
	{
		// It comes up, its attackers (of the hostile faction) are sent after it, and it keeps with the player
		ControllableEntity me = World("QuestTests");
		Vehicle escort = Meet("Protect", v => v.Get<int>("stage") == 1);
		Assert.Same(me, escort.followTarget);
		Track(() => Attackers(escort).size == 2);
		TNet.List<Vehicle> attackers = Attackers(escort);
		Assert.Equal(2, attackers.size);
		Assert.Same(GameFaction.Find("Hostile"), attackers.buffer[0].faction);

		// They come for it (brought beside it) and attack it
		foreach (Vehicle v in attackers) v.truePosition = escort.truePosition + new Vector3D(0.0, 1.0, 15.0);
		Track(() => attackers.buffer[0].ThreatListContains(escort) && attackers.buffer[1].ThreatListContains(escort));
		Assert.NotNull(attackers.buffer[0].GetComponent<EncounterEscortAssailant>());
		Assert.True(attackers.buffer[1].ThreatListContains(escort));

		// Once the player has defeated them it thanks the player and leaves
		foreach (Vehicle v in attackers) v.ApplyDamage(1e9, DamageResistance.DamageType.Raw, me);
		Track(() => escort.isExpired);
		Assert.Equal(2, escort.Get<int>("stage"));
		Assert.Null(escort.followTarget);
		TNServerInstance.Stop();
	}

	// The player's vehicle destroyed, and the one the player is given back
	static ControllableEntity Die ()
	{
		ControllableEntity me = ControllableEntity.mine;
		me.ApplyDamage(1e9, DamageResistance.DamageType.Raw, null);
		Until(() => ControllableEntity.mine != null && ControllableEntity.mine != me);
		return ControllableEntity.mine;
	}

	[Fact]
	public void TheBossComesBackAsThePlayerDiesTalksThenFightsAndIsHuntedOnceItJoinsThePirates ()
	{
		// A player who has never died doesn't meet it: it leaves at once
		World("QuestTests");
		Assert.True(Meet("Boss", v => v.isExpired).isExpired);

		// Having died twice, the player meets it with its two guards, and won't pay its toll: its guards turn pirate and
		// attack the player
		Die();
		ControllableEntity me = Die();
		Vehicle boss = Meet("Boss", v => UIConversationWindow.isVisible && Attackers(v, "commander").size == 2);
		Assert.NotNull(boss.GetComponent<EncounterBoss>());
		TNet.List<Vehicle> guards = Attackers(boss, "commander");
		Assert.NotNull(guards.buffer[0].GetComponent<EncounterGuard>());
		Choose("Come and take it.");
		Track(() => guards.buffer[0].ThreatListContains(me) && guards.buffer[1].ThreatListContains(me));
		Assert.Same(GameFaction.Find("Pirate"), guards.buffer[1].faction);
		Assert.True(boss.isExpired);

		// Two deaths later it comes back, under the name it had, and has no more to say
		string name = boss.visibleName;
		Die();
		me = Die();
		boss = Meet("Boss", v => UIConversationWindow.isVisible);
		Assert.Equal(name, boss.visibleName);
		guards = Attackers(boss, "commander");
		Choose("Bring them on.");
		Track(() => guards.size == 2 && guards.buffer[0].ThreatListContains(me));
		Assert.True(guards.buffer[0].ThreatListContains(me));

		// The third time it joins the pirates and the player is to hunt it down: defeated, it gives its reward
		Die();
		me = Die();
		boss = Meet("Boss", v => UIConversationWindow.isVisible);
		Choose("I will.");
		QuestDefeat q = Game.GetQuest<QuestDefeat>();
		Assert.Equal(name, q.target);
		Assert.Same(GameFaction.Find("Pirate"), boss.faction);
		Assert.True(boss.ThreatListContains(me));
		int items = me.inventory.items.Count;
		boss.ApplyDamage(1e9, DamageResistance.DamageType.Raw, me);
		Track(() => !q.isValid);
		Assert.False(q.isValid);
		Assert.Equal(items + 1, me.inventory.items.Count);

		// A player who dies, leaves the world once their wreck is gone and comes back before they are given a vehicle
		// finds the bosses of the earlier meetings there with no one to go after: destroyed, one still counts its kill
		ControllableEntity dead = ControllableEntity.mine;
		dead.ApplyDamage(1e9, DamageResistance.DamageType.Raw, null);
		Until(() => dead == null);
		TNServerInstance.Stop();
		me = World("QuestTests", true);
		UnityEngine.Host.Run(30);
		Vehicle left = null;
		foreach (ControllableEntity ce in ControllableEntity.list) if (ce.GetComponent<EncounterBoss>() != null) left = ce as Vehicle;
		int pd = TNManager.GetPlayerData<int>("pd");
		left.ApplyDamage(1e9, DamageResistance.DamageType.Raw, me);
		Assert.Equal(pd + 1, TNManager.GetPlayerData<int>("pd"));
		TNServerInstance.Stop();
	}

	// How many parts the entity carries
	static int Parts (ControllableEntity ce)
	{
		int count = 0;
		foreach (InventoryItem item in ce.inventory.items) if (item.type == InventoryItem.Type.Object) ++count;
		return count;
	}

	[Fact]
	public void TheCultTalksGivesItsPamphletAndSendsThePlayerToFindAMarketOutpost ()
	{
		// A cult member comes up and speaks of the air the outposts poison: heard out, it gives its pamphlet and leaves
		ControllableEntity me = OutpostTests.WorldWithOutposts("QuestTests");
		int items = Parts(me);
		Vehicle cult = Meet("Cult", v => UIConversationWindow.isVisible);
		Assert.Same(GameFaction.Find("Cult"), cult.faction);
		Choose("I'm listening.");
		Choose("I'll read it.");
		Assert.True(me.inventory.Contains("Pamphlet"));
		Assert.Equal(items + 1, Parts(me));
		Assert.True(cult.isExpired);

		// The next one thanks the player for listening, and the one after asks them to find a market outpost
		Meet("Cult", v => UIConversationWindow.isVisible);
		Choose("Thank you.");
		Assert.Equal(items + 2, Parts(me));
		cult = Meet("Cult", v => UIConversationWindow.isVisible);
		Choose("I'll find one.");
		QuestEncounter q = null;
		QuestTests.Until(delegate { return (q = Game.GetQuest<QuestEncounter>()) != null; });
		Assert.Same(cult, q.source);

		// Found (the cult member brought along), the quest is done and the outpost marked as the cult's target
		FactionOutpost op = OutpostTests.Nearest(me);
		DriveWith(cult, op.truePosition + new Vector3D(20.0, 0.0, 0.0), () => !q.isValid);
		Assert.False(q.isValid);
		Assert.Equal(items + 3, Parts(me));
		Assert.Equal(op.uid, TNManager.GetPlayerData<ulong>("cultOP"));
		Assert.True(UIConversationWindow.isVisible);
		TNServerInstance.Stop();
	}

	[Fact]
	public void AMoochGetsAnOutpostThroughThePlayerAndTurnsOnThemOnceItHasItsOwnVehicle ()
	{
		// A drifter asks to be shown an outpost that would take them in: the player agrees
		ControllableEntity me = OutpostTests.WorldWithOutposts("QuestTests");
		Vehicle mooch = Meet("Mooch", v => UIConversationWindow.isVisible);
		GameFaction unaffiliated = GameFaction.Find("Unaffiliated");
		Assert.Same(unaffiliated, mooch.faction);
		Choose("Sure, follow me.");
		QuestEncounter q = Game.GetQuest<QuestEncounter>();
		Assert.Same(mooch, q.source);

		// At a market outpost the player knows (the drifter brought along), the outpost goes over to the drifter's faction
		FactionOutpost op = OutpostTests.Nearest(me);
		DriveWith(mooch, op.truePosition + new Vector3D(20.0, 0.0, 0.0), () => !q.isValid);
		Assert.False(q.isValid);
		Assert.Same(unaffiliated, op.faction);
		Assert.Equal(op.uid, TNManager.GetPlayerData<ulong>("moochOP"));

		// Next time the drifter asks for some metal, and then comes back in a vehicle of its own and attacks the player
		Choose(Localization.Get("End"));
		Meet("Mooch", v => UIConversationWindow.isVisible);
		Choose("Here, take some.");
		Assert.False(Meet("Mooch", v => v == null));
		mooch = Bring(ControllableEntity.list.buffer[ControllableEntity.list.size - 1] as Vehicle, v => UIConversationWindow.isVisible);
		Assert.NotNull(mooch.GetComponent<EncounterMooch>());
		Choose("Never.");
		Track(() => mooch.ThreatListContains(me));
		Assert.True(mooch.ThreatListContains(me));
		TNServerInstance.Stop();
	}

	// The player driven to the true position with the vehicle following them, until the condition holds
	static void DriveWith (Vehicle npc, Vector3D pos, System.Func<bool> done)
	{
		ControllableEntity me = ControllableEntity.mine;
		pos.y = Drararix.MeshTerrain.SampleHeight(pos.x, pos.z) + 1.0;

		Until(() =>
		{
			me.truePosition = pos;
			npc.truePosition = pos + new Vector3D(0.0, 0.0, 15.0);
			return done();
		});
	}

	// A world with outposts, where the player has been to the one they start by, then 600 units away from it on the lowest
	// land around (away from the mountains' radioactive deposits)
	static ControllableEntity AwayFromTheOutpost ()
	{
		ControllableEntity me = OutpostTests.WorldWithOutposts("QuestTests");
		Track(() => FactionOutpost.list.size != 0);
		Vector3D op = FactionOutpost.list.buffer[0].truePosition, pos = op;
		double lowest = double.MaxValue;

		for (int a = 0; a < 360; a += 10)
		{
			Vector3D p = op + new Vector3D(600.0 * Mathf.Cos(a * Mathf.Deg2Rad), 0.0, 600.0 * Mathf.Sin(a * Mathf.Deg2Rad));
			double h = Drararix.MeshTerrain.SampleHeight(p.x, p.z);
			if (h > 2.0 && h < lowest) { lowest = h; pos = p; }
		}

		OutpostTests.Stay(me, pos, 300);
		Track(() => !ProceduralTerrain.isLoading);
		return me;
	}

	[Fact]
	public void AnEscortedVehicleBroughtToItsOutpostPaysItsReward ()
	{
		// Some way off an outpost the player has been to, a vehicle asks to be taken to an outpost: the player accepts, and
		// its attackers come
		ControllableEntity me = AwayFromTheOutpost();
		Vehicle escort = Meet("Escort", v => UIQuestWindow.isVisibleOrQueued);
		Accept();
		QuestEscort q = Game.GetQuest<QuestEscort>();
		Assert.Same(escort, q.source);
		Track(() => Attackers(escort).size == 2);
		TNet.List<Vehicle> attackers = Attackers(escort);
		Assert.Equal(2, attackers.size);

		// Its attackers defeated and the vehicle taken there, it thanks the player, who gets the reward
		// (a second of the game's time for the escort to look at its quest, as it does each second)
		foreach (Vehicle v in attackers) v.ApplyDamage(1e9, DamageResistance.DamageType.Raw, me);
		UnityEngine.Host.Run(90);
		int parts = Parts(me);
		DriveWith(escort, q.outpost.truePosition + new Vector3D(60.0, 0.0, 0.0), () => !q.isValid);
		Assert.False(q.isValid);
		Assert.Equal(2, escort.Get<int>("stage"));
		Assert.Equal(parts + 1, Parts(me));
		TNServerInstance.Stop();
	}

	// The quest offered in the quest window, accepted
	static void Accept ()
	{
		UIQuestWindow window = Object.FindObjectOfType<UIQuestWindow>();
		Track(() => UIWindow.current == window.panel);
		UICamera.Click(window.btnYes.gameObject);
	}

	[Fact]
	public void AVehicleLookingForAPlaceIsTakenThereForItsReward ()
	{
		// Some way off an outpost, a vehicle asks to be shown an outpost or a large deposit of a resource: the player accepts
		ControllableEntity me = AwayFromTheOutpost();
		Vehicle finder = Meet("Find", v => UIQuestWindow.isVisibleOrQueued);
		Accept();
		QuestEncounter q = Game.GetQuest<QuestEncounter>();
		Assert.Same(finder, q.source);

		// Taken there (the nearest such deposit), it thanks the player, who gets the reward
		FactionOutpost op = FactionOutpost.Find(finder.Get<ulong>("tid"));
		Vector3D pos = (op != null) ? op.truePosition : Vector3D.zero;

		if (op == null)
		{
			string res = finder.Get<string>("res");
			double nearest = double.MaxValue;

			foreach (ResourceNode node in ResourceNode.list)
			{
				double d = (node.truePosition - me.truePosition).magnitude;
				if (node.name == res && node.value >= 1000000.0 && node.outpostID == 0 && d < nearest) { nearest = d; pos = node.truePosition; }
			}
		}

		Assert.NotEqual(Vector3D.zero, pos);
		int parts = Parts(me);
		DriveWith(finder, pos + new Vector3D(10.0, 0.0, 0.0), () => !q.isValid);
		Assert.False(q.isValid);
		Assert.Equal(2, finder.Get<int>("stage"));
		Assert.Equal(parts + 1, Parts(me));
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

		// Each encounter picked falls due in turn (every five seconds, the manager's tick), the player not idle (a key
		// pressed now and then) until a raid is picked
		for (int i = 0; i < 12000 && raider == null; ++i)
		{
			if (i % 300 == 0) { WindowTests.Press(KeyCode.F5); TNManager.SetPlayerData("enc", 0L); }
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
		// The technologies it unlocks for the player's faction, and the one it has them research, are the configuration's
		List<string> techs = GameFaction.Find("Tutorial").Get<List<string>>("research");
		Assert.Equal(6, techs.size);
		foreach (string tech in techs) Assert.NotNull(Technology.Get(tech));
		Assert.NotNull(Technology.Get("Flight 1"));
		Assert.Equal(1u, GameFaction.Find("Hostile").uid);
		// The outpost of the tutorial's world, by the start, is taken over for the player's faction
		Assert.Same(GameFaction.Find("Tutorial"), FactionOutpost.Find(12.0, -3.9).faction);
		ControllableEntity me = ControllableEntity.mine;
		Track();
		Assert.Equal(0, QuestTutorial.stage);

		// Flying to the spot is the first step: on the way there, the ground ahead is made, with the wreck on it that
		// holds the mining laser
		Vector3D site = FloatingOrigin.positionOffset + TutorialPOI.Find(0).transform.position;
		me.truePosition = site + new Vector3D(0.0, 10.0, -150.0);
		LootItem wreck = null;
		Track(() => TutorialPOI.Find(1) != null && (wreck = TutorialPOI.Find(1).GetComponent<LootItem>()).item != null);
		Assert.Equal(0, QuestTutorial.stage);
		me.truePosition = site + new Vector3D(0.0, 10.0, 0.0);
		Track(() => QuestTutorial.stage == 1);
		Assert.Equal(1, QuestTutorial.stage);

		// Clicked beside the wreck, it is picked up, and gone
		me.truePosition = FloatingOrigin.positionOffset + wreck.transform.position + new Vector3D(0.0, 2.0, -5.0);
		Track();
		UICamera.Click(wreck.gameObject);
		Track(() => QuestTutorial.stage == 2);
		Assert.Equal(2, QuestTutorial.stage);
		Assert.True(me.inventory.Contains("Part Turret M0"));

		// The tutorial's pointer flashes beside the inventory button, on its right
		Transform button = UIKeyBinding.Find("Inventory").transform, pointer = null;
		Track(() => (pointer = button.GetComponentInParent<UIRoot>().transform.Find("Pointer")) != null);
		Assert.NotNull(pointer);
		Assert.True(button.TransformPoint(new Vector3(25f, 0f, 0f)) == pointer.position);

		// The inventory key opens the cargo, where the laser is put on the primary point, which switches it on for the
		// player (its icon on the skill bar would switch it off)
		WindowTests.Press(KeyCode.I);
		Track(() => QuestTutorial.stage == 3);
		WindowTests.Install(UIInventory.GetIfOpen(me), "Part Turret M0", "ap0");
		Track(() => QuestTutorial.stage == 5);
		Assert.Equal(5, QuestTutorial.stage);
		Assert.True(me.IsPartActive("Part Turret M0"));
		WindowTests.Press(KeyCode.I);

		// The laser aimed where the pointer is (over the world, off the windows), at the titanium's rock, mines it until
		// the vehicle holds enough
		// (the rock of the node there: the ground's own deposits are minable too)
		Collider rock = null;
		ResourceNode deposit = null;
		Track(() => (deposit = ResourceNode.GetClosest(-290.5, 506.6, 1.0)) != null && (rock = System.Array.Find(Object.FindObjectsOfType<Collider>(),
			c => c.CompareTag("Minable") && ResourceNode.GetClosest(FloatingOrigin.positionOffset.x + c.transform.position.x,
			FloatingOrigin.positionOffset.z + c.transform.position.z, 1.0) == deposit)) != null);
		VehicleWeaponTurret laser = me.GetPart<VehicleWeaponTurret>();
		// (turned to face the rock, on its wheels, as the player steers it: put down by the wreck on the slope, the vehicle
		// at times lay tipped on its side, where the laser can't reach the rock)
		Vector3 toRock = Vector3.ProjectOnPlane(rock.transform.position - me.transform.position, Vector3.up);
		me.trans.rotation = Quaternion.LookRotation(toRock, Vector3.up);
		UnityEngine.Host.Run(30);
		UICamera.lastHit = new RaycastHit();
		UnityEngine.Host.PressKey(KeyCode.Mouse0);

		// (The pointer kept on the rock as the scene moves: the floating origin may shift while it is mined)
		Track(delegate
		{
			UICamera.hoveredObject = null;
			UICamera.selectedObject = null; // (no input an earlier test selected keeps the focus off the world)
			UICamera.lastWorldRay = new Ray(laser.firingPoint, rock.transform.position + new Vector3(0f, 1.5f, 0f) - laser.firingPoint);
			return QuestTutorial.stage == 6;
		}, 300000); // a minute of mining, played frame by frame
		UnityEngine.Host.ReleaseKey(KeyCode.Mouse0);
		Assert.True(QuestTutorial.stage == 6, "Stage " + QuestTutorial.stage + ": Ti " + me.GetAvailableResource("Ti") + " mined in " + Time.frameCount +
			" frames; rock " + (rock ? FloatingOrigin.positionOffset + rock.transform.position : Vector3D.zero) + ", deposit " + deposit.value + ", laser on " + me.IsPartActive("Part Turret M0") +
			", " + laser.firingStage + " at " + (laser.currentWeapon != null && laser.currentWeapon.hitCollider != null ? laser.currentWeapon.hitCollider.name + " hit at " + (FloatingOrigin.positionOffset + laser.currentWeapon.hitPoint) : "nothing") +
			" fired from " + (FloatingOrigin.positionOffset + laser.firingPoint) + ", vehicle at " + me.truePosition +
			", focus " + UICamera.uiHasFocus + ", controlled " + (ControllableEntity.controlled == me) + " by " + laser.controlSource + ", aimed at " +
			(FloatingOrigin.positionOffset + laser.aimTarget) + ", barrel " + laser.firingDirection + ", vehicle up " + me.transform.up + ", power " + me.powerPercent);

		// Back at the outpost
		Approach(6, 50.0);
		Track(() => QuestTutorial.stage == 7);
		Assert.Equal(7, QuestTutorial.stage);

		// With the cargo open, the titanium cell dragged out of the window onto the outpost's titanium container (a
		// drop target of the tutorial's world, marked for the stage) puts the titanium into the outpost
		WindowTests.Press(KeyCode.I);
		Track(() => TutorialPOI.Find(7) != null);
		ContainerObject tank = TutorialPOI.Find(7).GetComponent<ContainerObject>();
		Assert.Same(FactionOutpost.Find(12.0, -3.9), tank.outpost);
		UIInventoryItem ti = WindowTests.Cell(UIInventory.GetIfOpen(me), "Ti");
		InSightOf(tank);
		UICamera.Drag(ti.gameObject, WindowTests.Screen(ti), MainCamera.instance.WorldToScreenPoint(tank.transform.position + new Vector3(0f, 1.5f, 0f)));
		GameObject surface = UICamera.hoveredObject;
		Track(() => QuestTutorial.stage == 8);
		Assert.True(QuestTutorial.stage == 8, "Stage " + QuestTutorial.stage + ": let go over " + (surface != null ? surface.name : "the world") + " from " + (me.truePosition - FloatingOrigin.positionOffset - tank.transform.position) +
			"; Ti " + me.GetAvailableResource("Ti") + " in the vehicle, " + tank.outpost.GetAvailableResource("Ti") + " in the outpost");
		Assert.Equal(0.0, me.GetAvailableResource("Ti"));
		Assert.True(tank.outpost.GetAvailableResource("Ti") >= 1000.0);

		// The outpost's thanks read, the build key opens the builder; the science lab's tooltip, shown where the
		// tutorial points (its kind of the world category), is the next step
		Track(() => UIConversationWindow.isVisible);
		UICamera.Click(Object.FindObjectOfType<UIConversationWindow>().choiceLabels[4].gameObject);
		WindowTests.Press(KeyCode.B);
		Track(() => QuestTutorial.stage == 9);
		Assert.Equal(9, QuestTutorial.stage);
		UICraftableObjectList builder = Object.FindObjectOfType<UICraftableObjectList>();
		UICamera.Click(builder.categoryGrid.transform.Find("world").gameObject);
		UnityEngine.Host.Run(2);
		UICamera.Click(builder.subCategoryGrid.transform.Find("generator").gameObject);
		Track(() => builder.grid.transform.Find("Science Lab 00") != null);
		UICamera.hoveredObject = builder.grid.transform.Find("Science Lab 00").gameObject;
		UICamera.ResetTooltip(0f);
		Track(() => QuestTutorial.stage == 10);
		Assert.Equal(10, QuestTutorial.stage);

		// The outpost's copper and silicon, in its containers, are what the next two steps ask for; the aluminium is
		// taken from its container into the cargo (with the cargo closed), from the container's options
		Track(() => QuestTutorial.stage == 12);
		Assert.Equal(12, QuestTutorial.stage);
		Assert.Equal(3000.0, tank.outpost.GetAvailableResource("Cu"));
		Assert.Equal(4000.0, tank.outpost.GetAvailableResource("Si"));
		WindowTests.Press(KeyCode.I);
		ContainerObject al = null;
		Track(() => (al = TutorialPOI.Find(12) != null ? TutorialPOI.Find(12).GetComponent<ContainerObject>() : null) != null);
		Assert.Equal("Al", al.capacity.name);
		me.truePosition = FloatingOrigin.positionOffset + al.transform.position + new Vector3D(0.0, 10.0, -10.0);
		Track();
		UICamera.Click(al.gameObject, -2);
		Assert.True(UIOptionsWindow.isShowing);
		UnityEngine.Host.Run(2);
		UIButton take = System.Array.Find(Object.FindObjectOfType<UIOptionsWindow>().grid.GetComponentsInChildren<UIButton>(),
			b => b.GetComponentInChildren<UILabel>().text == "TAKE");
		for (int i = 0; i < 5; ++i) UICamera.Click(take.gameObject);
		Track(() => QuestTutorial.stage == 13);
		Assert.Equal(13, QuestTutorial.stage);
		Assert.Equal(5000.0, me.GetAvailableResource("Al"), 3);

		// Then the inventory key opens the cargo
		WindowTests.Press(KeyCode.I);
		Track(() => QuestTutorial.stage == 14);
		Assert.Equal(14, QuestTutorial.stage);

		// The aluminium, whose cell the tutorial highlights, dragged back onto its container; the container's option to
		// use it as metal; then 5000 metal taken from the outpost's metal container, drawn from the aluminium
		me.truePosition = FloatingOrigin.positionOffset + al.transform.position + new Vector3D(-16.0, 10.0, -10.0);
		InSightOf(al);
		UIInventoryItem alCell = WindowTests.Cell(UIInventory.GetIfOpen(me), "Al");
		UICamera.Drag(alCell.gameObject, WindowTests.Screen(alCell), MainCamera.instance.WorldToScreenPoint(al.transform.position + new Vector3(0f, 1.5f, 0f)));
		Track(() => al.outpost.GetAvailableResource("Al") >= 5000.0);
		UICamera.Click(al.gameObject, -2);
		UnityEngine.Host.Run(2);
		UICamera.Click(HUDTests.Option("useAsHM"));
		Track(() => al.outpost.IsUsingAsHardMetal("Al"));
		ContainerObject metal = null;
		foreach (ContainerObject co in ContainerObject.list) if (co.capacity.name == "Metal") metal = co;
		UICamera.Click(metal.gameObject, -2);
		UnityEngine.Host.Run(2);
		take = System.Array.Find(Object.FindObjectOfType<UIOptionsWindow>().grid.GetComponentsInChildren<UIButton>(),
			b => b.GetComponentInChildren<UILabel>().text == "TAKE");
		for (int i = 0; i < 5; ++i) UICamera.Click(take.gameObject);
		Track(() => QuestTutorial.stage == 15);
		Assert.Equal(15, QuestTutorial.stage);
		Assert.Equal(5000.0, me.GetAvailableResource("Metal"), 3);

		// The science lab costs metal and copper: the copper taken from its container, the lab is placed from the
		// builder in the outpost, north of it
		ContainerObject cu = null;
		foreach (ContainerObject co in ContainerObject.list) if (co.capacity.name == "Cu") cu = co;
		UICamera.Click(cu.gameObject, -2);
		UnityEngine.Host.Run(2);
		UICamera.Click(OutpostTests.Option("Take"));
		Track(() => me.GetAvailableResource("Cu") >= 20.0);
		Vector3D spot = new Vector3D(12.0, 0.0, 12.0);
		spot.y = Drararix.MeshTerrain.SampleHeight(spot.x, spot.z);
		Assert.NotNull(OutpostTests.Place("Science Lab 00", (Vector3)(spot - FloatingOrigin.positionOffset)));
		Track(() => QuestTutorial.stage == 16);
		Assert.Equal(16, QuestTutorial.stage);
		Assert.Equal(4950.0, me.GetAvailableResource("Metal"), 3);

		// The lab clicked opens the research window, where flight is chosen; the quest then grants the science it takes
		ScienceLabObject lab = ScienceLabObject.list[0];
		UICamera.Click(lab.gameObject);
		Track(() => QuestTutorial.stage == 17);
		Assert.Equal(17, QuestTutorial.stage);
		UnityEngine.Host.Run(2);
		UIResearchWindow research = UIWindow.current.GetComponent<UIResearchWindow>();
		foreach (UIResearchNode n in research.grid.GetComponentsInChildren<UIResearchNode>())
			if (n.researchName == "Flight 1") UICamera.Click(n.gameObject);
		UICamera.Click(research.accept.gameObject);
		Track(() => QuestTutorial.stage == 18);
		Assert.Equal(18, QuestTutorial.stage);
		Track(() => QuestTutorial.stage == 19);
		Assert.Equal(19, QuestTutorial.stage);
		Assert.True(GameFaction.Find("Tutorial").HasTech("Flight 1"));

		// The research's notice closed; the air vehicle costs copper and silicon: the silicon taken from its container, it
		// is made from the builder's vehicle category into the cargo
		for (int i = 0; i < 10; ++i)
		{
			if (UIWindow.current == GameWindows.instance.researchDone) WindowTests.Press(KeyCode.Escape);
			UnityEngine.Host.Run(60);
		}
		ContainerObject si = null;
		foreach (ContainerObject co in ContainerObject.list) if (co.capacity.name == "Si") si = co;
		me.truePosition = FloatingOrigin.positionOffset + si.transform.position + new Vector3D(0.0, 10.0, -10.0);
		Track();
		UICamera.Click(si.gameObject, -2);
		UnityEngine.Host.Run(2);
		UICamera.Click(OutpostTests.Option("Take"));
		Track(() => me.GetAvailableResource("Si") >= 400.0);
		if (!UICraftableObjectList.isVisible) WindowTests.Press(KeyCode.B);
		UnityEngine.Host.Run(2);
		builder = Object.FindObjectOfType<UICraftableObjectList>();
		UICamera.Click(builder.categoryGrid.transform.Find("vehicle").gameObject);
		UnityEngine.Host.Run(2);
		UICamera.Click(builder.subCategoryGrid.transform.Find("air").gameObject);
		Track(() => builder.grid.transform.Find("Vehicle C0") != null);
		UICraftableObject made = builder.grid.transform.Find("Vehicle C0").GetComponent<UICraftableObject>();
		UICamera.Drag(made.gameObject, WindowTests.Screen(made), WindowTests.Screen(builder.inventoryTarget));
		UnityEngine.Host.Run(2);
		Assert.True(me.inventory.Contains("Vehicle C0"));

		// Dragged out of the cargo onto the open ground, it is put down beside the vehicle, in the player's faction
		if (UIInventory.GetIfOpen(me) == null) WindowTests.Press(KeyCode.I);
		UIInventoryItem c0 = WindowTests.Cell(UIInventory.GetIfOpen(me), "Vehicle C0");
		// (on a side of the vehicle where the camera sees the ground, not one of the outpost's buildings, off the windows)
		RaycastHit hit = new RaycastHit(), over;
		Vector3 ground = Vector3.zero;
		Camera ui = UICamera.FindCameraForLayer(c0.gameObject.layer).cachedCamera;
		foreach (Vector3 side in new Vector3[] { me.transform.right, -me.transform.right, me.transform.forward, -me.transform.forward })
		{
			ground = me.transform.position + side * 15f;
			Vector3 screen = MainCamera.instance.WorldToScreenPoint(ground);
			if (Physics.Raycast(MainCamera.instance.ScreenPointToRay(screen), out hit, 1000f) && hit.collider.CompareTag("Terrain") &&
				!Physics.Raycast(ui.ScreenPointToRay(screen), out over, float.PositiveInfinity, ui.cullingMask)) break;
		}
		UICamera.Drag(c0.gameObject, WindowTests.Screen(c0), MainCamera.instance.WorldToScreenPoint(ground));
		surface = UICamera.hoveredObject;
		Track(() => QuestTutorial.stage == 20);
		string ours = "";
		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			ControllableEntity e = ControllableEntity.list.buffer[i];
			if (e.factionID == me.factionID) ours += " " + e.prefab + " (players " + e.players.size + ", active " + e.isActive + ", " + e.GetDistanceTo(me.truePosition) + " away)";
		}
		Assert.True(QuestTutorial.stage == 20, "Stage " + QuestTutorial.stage + ": let go over " + (hit.collider != null ? hit.collider.name : "nothing") + " (window " + (surface != null ? surface.name : "none") + ")" +
			", in the cargo " + me.inventory.Contains("Vehicle C0") + "; the faction's vehicles:" + ours);
		Assert.False(me.inventory.Contains("Vehicle C0"));
		ControllableEntity air = ControllableEntity.Find("Vehicle C0");

		// Its options (a right click on it) take control of it: the tutorial equips it, and its talk closed, the vehicle's
		// metal is drawn upon
		UICamera.Click(air.gameObject, -2);
		UnityEngine.Host.Run(2);
		UICamera.Click(OutpostTests.Option("TakeControl"));
		Assert.Same(air, ControllableEntity.controlled);
		Track(() => UIConversationWindow.isVisible);
		Assert.Same(air, GameCamera.instance.chaseVehicle);
		Assert.Equal("Part Turret B0", air.GetAttachmentPoint("ap0").item.name);
		UICamera.Click(Object.FindObjectOfType<UIConversationWindow>().choiceLabels[4].gameObject);
		Track(() => QuestTutorial.stage == 22);
		Assert.Equal(22, QuestTutorial.stage);

		// At the target area its UFO comes; the combat AI switched on from the skill bar and the turrets from theirs where
		// they are off (the stage points to their icons), the turrets aim and fire by themselves at the UFO, whose
		// destruction advances the tutorial (the vehicle kept on an even keel facing the UFO, as the player flies it: held
		// in place, it at times turned over, and a turret is off while its vehicle is upside down; the player comes at the
		// UFO where its turrets can't see it past the ground)
		Approach(22, 140.0);
		Track(() => QuestTutorial.stage == 23);
		UISkillBarIcon ai = null;
		Track(() => (ai = System.Array.Find(Object.FindObjectsOfType<UISkillBarIcon>(), i => i.skill is SkillCombatAI)) != null);
		UICamera.Click(ai.gameObject);
		Track(() => QuestTutorial.stage == 24);
		ControllableEntity ufo = ControllableEntity.Find("Protector A1");
		System.Func<bool> fly = delegate
		{
			if (ufo != null) air.trans.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(ufo.trans.position - air.trans.position, Vector3.up), Vector3.up);
			air.rb.angularVelocity = Vector3.zero;
			return QuestTutorial.stage != 24;
		};
		Track(fly, 1000);
		foreach (string p in new string[] { "ap0", "ap1" })
			if (!air.GetAttachmentPoint(p).isActive)
				UICamera.Click(System.Array.Find(Object.FindObjectsOfType<UISkillBarIcon>(), i => i.ap == air.GetAttachmentPoint(p)).gameObject);
		VehicleWeaponTurret[] turrets = air.GetComponentsInChildren<VehicleWeaponTurret>();
		for (int i = 0; i < 10 && QuestTutorial.stage == 24; ++i)
		{
			Track(fly, 20000);
			if (ufo == null || System.Array.Exists(turrets, t => t.controlSource == VehicleAttachmentPoint.Control.MyAI)) continue;
			Vector3D at = ufo.truePosition - (ufo.truePosition - air.truePosition).normalized * 25.0;
			at.y = Drararix.MeshTerrain.SampleHeight(at.x, at.z) + 5.0;
			air.truePosition = at;
		}
		string aims = "";
		foreach (VehicleWeaponTurret t in turrets) aims += " [" + t.name + " on " + t.isActive + ", " + t.firingStage + " by " + t.controlSource + " at " + (t.aimObject != null ? t.aimObject.name : "nothing") + "]";
		Assert.True(QuestTutorial.stage == 25, "Stage " + QuestTutorial.stage + ": the UFO " + (ufo != null ? ufo.condition + " at " + (ufo.truePosition - air.truePosition) : "gone") +
			"; the turrets" + aims + ", combat AI " + air.IsSkillActive<SkillCombatAI>() + ", main enemy " + (air.mainEnemy != null ? air.mainEnemy.name : "none"));
		Assert.True(ufo == null);

		// Back at the outpost from the north, its talk read, and the UFO's: the last UFO, come by the outpost, turns on the
		// player and destroys the player's vehicle: the tutorial ends with its notice, and closing it ends the session
		// (coming from the north, the UFO is made at 350 units, where the ground, and the outpost's channel, isn't made yet)
		Vector3D outpost = FloatingOrigin.positionOffset + TutorialPOI.Find(25).transform.position;
		OutpostTests.Stay(air, outpost + new Vector3D(0.0, 0.0, 800.0), 300);
		Track(() => !TNManager.IsInChannel(ProceduralTerrain.GetTileID(outpost), false));
		OutpostTests.Stay(air, outpost + new Vector3D(0.0, 0.0, 345.0), 300);
		Assert.False(TNManager.IsInChannel(ProceduralTerrain.GetTileID(outpost), false));
		air.truePosition = outpost + new Vector3D(0.0, 20.0, -10.0);
		Track(() => UIConversationWindow.isVisible);
		UICamera.Click(Object.FindObjectOfType<UIConversationWindow>().choiceLabels[4].gameObject);
		Track(() => QuestTutorial.stage == 26 && UIConversationWindow.isVisible);
		Assert.True(QuestTutorial.stage == 26, "stage " + QuestTutorial.stage + " at " + (air.truePosition - outpost));
		UICamera.Click(Object.FindObjectOfType<UIConversationWindow>().choiceLabels[4].gameObject);
		Track(() => QuestTutorial.stage == 27);
		ControllableEntity last = ControllableEntity.Find("Protector C0");
		Track(() => last.mainEnemy == air);
		Assert.Equal(GameFaction.Reaction.Hostile, last.GetReaction(air));
		// (the research's tip may still be open: the end is the dialog with the tutorial's end notice)
		UIDialogWindow end = Object.FindObjectOfType<UIDialogWindow>();
		Until(() => UIDialogWindow.isVisible && end.textLabel.text == UIDialogWindow.Cleanup(Localization.Get("qt28i", true)), 300000); // (passes of a minute or two: it swings out of range and back)
		Assert.True(UIDialogWindow.isVisible && end.textLabel.text == UIDialogWindow.Cleanup(Localization.Get("qt28i", true)), "The player's vehicle at " + air.condition +
			", the UFO at " + (last != null ? last.condition + ", " + (last.truePosition - air.truePosition).magnitude + " away" : "none"));
		UICamera.Click(end.okButton);
		Until(() => !TNManager.isConnected);
		Assert.False(TNManager.isConnected);
		TNServerInstance.Stop();
	}

	// The player's vehicle held on a side of the container from which the camera's ray meets it first, with no window over
	// it on the screen: a window there takes what is let go over it, and the vehicle before it is given it
	static void InSightOf (ContainerObject co)
	{
		ControllableEntity me = ControllableEntity.mine;
		Vector3D from = FloatingOrigin.positionOffset + co.transform.position;
		System.Func<bool> seen = delegate
		{
			Vector3 screen = MainCamera.instance.WorldToScreenPoint(co.transform.position + new Vector3(0f, 1.5f, 0f));
			Camera ui = UICamera.list[0].cachedCamera;
			RaycastHit hit;
			return screen.z > 0f && Physics.Raycast(MainCamera.instance.ScreenPointToRay(screen), out hit, 1000f, -1, QueryTriggerInteraction.Ignore) &&
				hit.collider.GetComponentInParent<ContainerObject>() == co && !Physics.Raycast(ui.ScreenPointToRay(screen), out hit, float.PositiveInfinity, ui.cullingMask);
		};

		foreach (Vector3D side in new Vector3D[] { me.truePosition - from, new Vector3D(0.0, 10.0, -15.0), new Vector3D(-15.0, 10.0, 0.0), new Vector3D(15.0, 10.0, 0.0), new Vector3D(0.0, 10.0, 15.0) })
		{
			me.truePosition = from + side;
			int frame = Time.frameCount; // (a second for the camera to come after the vehicle)
			Track(() => Time.frameCount > frame + 60 && seen(), 4000);
			if (seen()) return;
		}
	}

	// The player driven up to the point of the tutorial's stage from the south: held just beyond the distance at which
	// something comes until the ground there has loaded, then brought to it
	static void Approach (int stage, double distance)
	{
		ControllableEntity me = ControllableEntity.mine;
		Vector3D pos = FloatingOrigin.positionOffset + TutorialPOI.Find(stage).transform.position;
		OutpostTests.Stay(me, pos - new Vector3D(0.0, 0.0, distance + 5.0), 300);
		Track(() => TNManager.IsInChannel(ProceduralTerrain.GetTileID(pos.x, pos.z), false));
		pos.y = Drararix.MeshTerrain.SampleHeight(pos.x, pos.z - 10.0);
		me.truePosition = pos + new Vector3D(0.0, 5.0, -10.0);
	}
}

using TNet;
using UnityEngine;
using Xunit;

// Outposts: their buildings making and using resources, power through relays, capture, the market, research,
// trade, foundations settling on the ground, and the world map choosing where a new player starts.
public class OutpostTests
{
	static internal T Make<T> (string name, Vector3 pos, uint faction = 0) where T : Component
	{
		GameObject go = new GameObject(name);
		go.transform.position = pos;
		TNObject tno = go.AddComponent<TNObject>();
		tno.dataNode = new DataNode("ObjectData");
		tno.dataNode.SetChild("faction", faction);
		return go.AddComponent<T>();
	}

	static internal GeneratorObject Generator (Vector3 pos, params CompoundRecord[] res)
	{
		GeneratorObject gen = Make<GeneratorObject>("Generator", pos);
		gen.resources = res;
		return gen;
	}

	static internal void Container (Vector3 pos, string res, double litres)
	{
		ContainerObject c = Make<ContainerObject>("Container " + res, pos);
		c.capacity = new CompoundRecord(res, litres);
		c.canStoreSolids = c.canStoreLiquids = c.canStoreGases = true;
	}

	/// <summary>
	/// A hosted world with the named factions, created in order: the first gets ID 1.
	/// </summary>

	static void World (string name, params string[] factions)
	{
		UnityEngine.Host.Reset();
		NetTests.Host(NetTests.WorldFolder(name));
		foreach (string f in factions) GameFaction.Create(f, false);
		UnityEngine.Host.Step();
	}

	/// <summary>
	/// A networked outpost, for what finds outposts by their IDs.
	/// </summary>

	static internal FactionOutpost NetOutpost (Vector3 pos)
	{
		TNManager.Instantiate(int.MaxValue, "OnTestOutpost", null, false, pos);
		UnityEngine.Host.Step();
		return FactionOutpost.list.buffer[FactionOutpost.list.size - 1];
	}

	[RCC] static GameObject OnTestOutpost (GameObject prefab, Vector3 pos)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		go.transform.position = pos;
		go.AddComponent<FactionOutpost>();
		return go;
	}

	/// <summary>
	/// A new world of a chosen seed hosted from the main menu, its server's options spawning outposts, entered from the
	/// world map inland: the world's outposts spawn on the ground around the player.
	/// </summary>

	static internal ControllableEntity WorldWithOutposts (string name)
	{
		WorldGenerator.configuration.seed = 1234;
		QuestTests.Host(name, false, null);
		UnityEngine.Host.Step();
		GameServerConfig.outpostChance = 1f;
		WorldTests.PlayOnLand(1f);
		return ControllableEntity.mine;
	}

	/// <summary>
	/// The outpost nearest to the entity of those whose area it isn't in.
	/// </summary>

	static internal FactionOutpost Nearest (ControllableEntity ent)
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
	public void GeneratorTurnsItsInputIntoItsOutputUntilTheInputRunsOut ()
	{
		UnityEngine.Host.Reset();
		FactionOutpost op = Make<FactionOutpost>("Outpost", Vector3.zero);
		Container(new Vector3(10f, 0f, 0f), "H2O", 1000.0);
		Container(new Vector3(-10f, 0f, 0f), "H2", 1000.0);
		GeneratorObject gen = Generator(new Vector3(0f, 0f, 10f), new CompoundRecord("H2O", -2.0), new CompoundRecord("H2", 2.0));
		UnityEngine.Host.Step();
		op.AdjustResource("H2O", 5.0);

		UnityEngine.Host.Run(150);
		Assert.Equal(1.0, op.GetAvailableResource("H2O"), 3);
		Assert.Equal(4.0, op.GetAvailableResource("H2"), 3);
		Assert.Equal(1f, gen.activeUtilization, 3);

		// The last of the water goes at half the rate, then the generator stops
		UnityEngine.Host.Run(120);
		Assert.Equal(0.0, op.GetAvailableResource("H2O"), 3);
		Assert.Equal(5.0, op.GetAvailableResource("H2"), 3);
		Assert.Equal(0f, gen.activeUtilization);
	}

	[Fact]
	public void PowerReachesAnotherOutpostOnlyThroughRelaysAtBothEnds ()
	{
		UnityEngine.Host.Reset();
		FactionOutpost a = Make<FactionOutpost>("A", Vector3.zero);
		FactionOutpost b = Make<FactionOutpost>("B", new Vector3(1000f, 0f, 0f));
		Generator(new Vector3(10f, 0f, 0f), new CompoundRecord("Power", 10.0));
		GeneratorObject consumer = Generator(new Vector3(1010f, 0f, 0f), new CompoundRecord("Power", -5.0), new CompoundRecord("H2", 1.0));
		Container(new Vector3(990f, 0f, 0f), "H2", 1000.0);
		Make<PowerTransferObject>("Relay B", new Vector3(1000f, 0f, 10f));
		UnityEngine.Host.Step();

		TradeAgreement ag = new TradeAgreement();
		ag.uniqueID = 1;
		ag.target = b;
		ag.sourceOffer.Add(new CompoundRecord("Power", 10.0));
		a.EstablishTradeAgreement(ag);
		UnityEngine.Host.Run(200);
		Assert.Equal(0f, consumer.activeUtilization);
		Assert.Equal(0.0, b.GetAvailableResource("H2"));

		Make<PowerTransferObject>("Relay A", new Vector3(0f, 0f, 10f));
		UnityEngine.Host.Run(200);
		Assert.Equal(1f, consumer.activeUtilization, 3);
		Assert.True(b.GetAvailableResource("H2") > 0.0);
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
		for (int i = 0; i < 60 && GameFaction.mine == null; ++i) UnityEngine.Host.Step();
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

	[Fact]
	public void ResearchSpendsItsCostAndUnlocksTheTechnology ()
	{
		World("research", "Researchers");
		GameFaction fac = GameFaction.Get(1);
		FactionOutpost op = Make<FactionOutpost>("Outpost", Vector3.zero, 1);
		Container(new Vector3(10f, 0f, 0f), "Fe", 10000.0);
		Generator(new Vector3(-10f, 0f, 0f), new CompoundRecord("Power", 100.0));
		ScienceLabObject lab = Make<ScienceLabObject>("Lab", new Vector3(0f, 0f, 10f), 1);
		lab.scienceAmount = 12000.0;
		UnityEngine.Host.Step();
		op.AdjustResource("Fe", 1300000.0);
		op.activeResearch = Technology.Get("Basic Mining");
		Assert.Equal(24000.0, fac.GetResearchProgress(op.activeResearch).y);
		Assert.False(new PrefabManager.Prefab("Part Drill A0").IsUnlockedBy(fac));

		// Each second the lab turns its share of the tech's 50 Fe a point of science into 12000 points
		UnityEngine.Host.Run(150);
		Assert.True(fac.HasTech("Basic Mining"));
		Assert.Null(op.activeResearch);
		Assert.Equal(100000.0, op.GetAvailableResource("Fe"), 0);
		Assert.True(new PrefabManager.Prefab("Part Drill A0").IsUnlockedBy(fac));
		Assert.True(op.CanResearch(Technology.Get("Electrolysis")));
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
		World("trade");
		FactionOutpost a = NetOutpost(Vector3.zero);
		FactionOutpost b = NetOutpost(new Vector3(1000f, 0f, 0f));
		Container(new Vector3(10f, 0f, 0f), "Fe", 10.0);
		Container(new Vector3(1010f, 0f, 0f), "Fe", 10.0);
		Container(new Vector3(990f, 0f, 0f), "Cu", 10.0);
		Container(new Vector3(-10f, 0f, 0f), "Cu", 10.0);
		UnityEngine.Host.Step();
		a.AdjustResource("Fe", 100.0);
		b.AdjustResource("Cu", 100.0);
		OfferCopperForIron(a, b);
		Assert.Equal(1, a.tradeOffers.size);
		a.EstablishTradeAgreement(a.tradeOffers.buffer[0]);
		Assert.Equal(0, a.tradeOffers.size);

		UnityEngine.Host.Run(150);
		Assert.Equal(90.0, a.GetAvailableResource("Fe"), 3);
		Assert.Equal(10.0, b.GetAvailableResource("Fe"), 3);
		Assert.Equal(4.0, a.GetAvailableResource("Cu"), 3);
		TNServerInstance.Stop();
	}

	[Fact]
	public void FoundationOnUnevenGroundSitsLowAndRisesAboveTheHighestPoint ()
	{
		UnityEngine.Host.Reset();
		int terrain = LayerMask.NameToLayer("Terrain");
		GameObject low = new GameObject("Low");
		low.layer = terrain;
		low.transform.position = new Vector3(-5f, -0.5f, 0f);
		low.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
		GameObject high = new GameObject("High");
		high.layer = terrain;
		high.transform.position = new Vector3(5f, 0.7f, 0f);
		high.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);

		GameObject go = new GameObject("Foundation");
		go.SetActive(false);
		go.transform.position = new Vector3(0f, 5f, 0f);
		go.AddComponent<TNObject>();
		go.AddComponent<OutpostObject>();
		FoundationObject fo = go.AddComponent<FoundationObject>();
		fo.filter = go.AddComponent<MeshFilter>();
		fo.placementHeight = PlaceableObject.PlacementHeight.Lowest;
		fo.boundsSize = new Vector3(4f, 1f, 4f);
		go.SetActive(true);
		UnityEngine.Host.Step();

		// Its origin goes to the lowest ground, and it rises a full step above the highest: 1.2 + 1, in steps of 0.5
		Assert.Equal(0f, go.transform.position.y, 3);
		Assert.Equal(2.5f, fo.height, 3);
		Assert.Equal(2.5f, fo.filter.sharedMesh.bounds.max.y, 2);
	}

	[Fact]
	public void WorldMapStartsTheNewPlayerAtTheChosenOutpost ()
	{
		// Outposts spawned where the first player played; the world is hosted again for a player new to it
		string name = PlayerPrefs.GetString("username", MyPlayer.username);
		PlayerPrefs.SetString("username", TNManager.playerName = "Settler");
		WorldWithOutposts("OutpostTests");
		TNServerInstance.Stop();
		PlayerPrefs.SetString("username", TNManager.playerName = "Newcomer");
		QuestTests.Host("OutpostTests", true, null);
		IntroWorldMap map = WorldTests.Map();
		TNManager.SetPlayerData("account", 2UL); // the newcomer's own account (one machine has one)

		// The host's server options let players choose their start (else a start snaps to the first player's respawn
		// point nearby); the map marks the outposts' markets for the new player: the one chosen is where they start
		GameServerConfig.freeStart = true;
		UISprite marker = null;

		for (int i = 0; i < 600 && marker == null; ++i)
		{
			UnityEngine.Host.Step();
			foreach (UISprite sp in map.markerRoot.GetComponentsInChildren<UISprite>())
				if (sp.spriteName == map.outpostSprite) marker = sp;
		}
		UICamera.Click(marker.gameObject);
		FactionOutpost op = FactionOutpost.Find(Game.MetersToUnits(float.Parse(map.inputX.value)), Game.MetersToUnits(float.Parse(map.inputY.value)));
		Assert.True(op.isMarket);
		WorldTests.Play(map);
		PlayerPrefs.SetString("username", name);
		Assert.Same(op, FactionOutpost.Find(ControllableEntity.mine.truePosition));
		TNServerInstance.Stop();
	}
}

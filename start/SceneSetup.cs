// The start's scene set-up: the engine's part of loading a scene. Scene files are not part of the build, so the
// objects a scene file would hold are built here, from the game's own classes and the UI library's, when
// SceneManager loads the scene.
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using TNet;

/// <summary>
/// Builds the objects of the game's scenes when SceneManager loads them, as the engine does from the scene files:
/// every object is made inactive with the fields the scene file sets, then the scene's root objects are activated
/// together (Awake and OnEnable run then, Start on the next frame). Objects kept from an earlier scene stay.
/// Each part of the game adds the objects of its own scenes here.
/// </summary>

static public class SceneSetup
{
	/// <summary>
	/// The scene the game starts in.
	/// </summary>

	public const string mainMenu = "Main Menu";

	/// <summary>
	/// Layer the user interface is on, which the UI camera draws.
	/// </summary>

	const int uiLayer = 5;

	static List<GameObject> mRoots = new List<GameObject>();
	static UIFont mFont;
	static UIAtlas mAtlas;
	static GameObject mTree;
	static GameObject mUIPrefabs;
	static GameLobby mLobby;

	/// <summary>
	/// Folders of the shipped prefabs the construction menu lists (parts, vehicles, placeables), which the scene's
	/// prefab manager holds as built in.
	/// </summary>

	static readonly string[] mBuiltIn = { "Parts", "Vehicles", "Placeables" };

	/// <summary>
	/// Build each scene as SceneManager loads it. The engine's player runs as the game's own executable, whose name
	/// the networking library takes for the game's documents folder.
	/// </summary>

	static public void Register ()
	{
		Tools.applicationDirectory = Game.name;

		// The project's layer collision matrix: the interface's widgets, whose colliders take the pointer about the
		// origin, stop nothing of the world
		for (int i = 0; i < 32; ++i) Physics.IgnoreLayerCollision(uiLayer, i);
		SceneManager.sceneLoaded -= OnSceneLoaded;
		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	static void OnSceneLoaded (Scene scene, LoadSceneMode mode)
	{
		if (scene.name == mainMenu) BuildMainMenu();
		else if (scene.name == "X. World Map") BuildWorldMap();
		else if (scene.name == "X. Procedural") BuildWorld(false);
		else if (scene.name == "X. Tutorial") BuildWorld(true);

		for (int i = 0; i < mRoots.size; ++i) mRoots.buffer[i].SetActive(true);
		mRoots.Clear();
	}

	/// <summary>
	/// The game-wide singletons, kept for the whole session: made with the first main menu and found again when the player
	/// comes back to it. Returns the lobby.
	/// </summary>

	static GameLobby Session ()
	{
		if (mLobby != null) return mLobby;
		GameObject game = Root("Game");
		game.AddComponent<Game>();
		Add<ModManager>(game, "Mod Manager");
		Add<Steam>(game, "Steam");

		PrefabManager pm = Add<PrefabManager>(game, "Prefab Manager");
		pm.root = Child(pm.gameObject, "Preview");
		pm.spin = Child(pm.root, "Spin").transform;
		pm.offset = Child(pm.spin.gameObject, "Offset").transform;
		pm.previewCam = Add<Camera>(pm.root, "Preview Camera");
		pm.previewCam.enabled = false;
		System.Collections.Generic.List<GameObject> builtIn = new System.Collections.Generic.List<GameObject>();
		foreach (string folder in mBuiltIn) builtIn.AddRange(Resources.LoadAll<GameObject>(folder));
		pm.builtInPrefabs = builtIn.ToArray();

		GameObject go = Child(game, "Game Audio");
		go.AddComponent<AudioSource>();
		GameAudio audio = go.AddComponent<GameAudio>();

		// Placeholder sounds: the game's sound files are not part of the build
		foreach (FieldInfo f in typeof(GameAudio).GetFields())
			if (f.FieldType == typeof(AudioClip)) f.SetValue(audio, AudioClip.Create(f.Name, 4410, 1, 44100, false));

		// The player's controls, kept for the whole session
		Root("Input Manager").AddComponent<Drararix.InputManager>();

		// The lobby is turned on by the menu when the player goes online
		mLobby = Add<GameLobby>(game, "Game Lobby");
		mLobby.remoteAddress = "localhost";
		mLobby.enabled = false;
		Music(game);
		return mLobby;
	}

	/// <summary>
	/// The main menu: the game-wide singletons (kept for the whole session), the menu's windows and MainMenu.
	/// </summary>

	static void BuildMainMenu ()
	{
		GameLobby lobby = Session();
		GameObject ui = UI();
		MainMenu menu = ui.AddComponent<MainMenu>();
		menu.font = Font();

		menu.mainPanel = Panel(ui, "Main Menu", true);
		GameObject p = menu.mainPanel.gameObject;
		menu.username = Input(p, "Name");
		menu.showPlay = Button(p, "Play");
		menu.showConnect = Button(p, "Connect");
		menu.showTutorial = Button(p, "Tutorial");
		Button(p, "Options").gameObject.AddComponent<GameOptions>();
		Button(p, "Quit").gameObject.AddComponent<UIQuit>();
		menu.steamID = Label(p, "Steam ID", "");

		menu.playPanel = Panel(ui, "Play", false);
		p = menu.playPanel.gameObject;
		menu.worldName = Input(p, "World Name");
		menu.worldName.savedAs = "worldName";
		menu.allowFriends = Toggle(p, "Allow Friends");
		menu.hostButton = Button(p, "Host");
		menu.hostButtonLabel = menu.hostButton.GetComponentInChildren<UILabel>(true);
		menu.allowTooltip = Label(p, "Your Address", "?");
		menu.allowTooltip.gameObject.AddComponent<BoxCollider>();
		menu.fileListButton = Button(p, "Worlds");
		Back(p);

		menu.connectPanel = Panel(ui, "Connect", false);
		p = menu.connectPanel.gameObject;
		menu.directAddress = Input(p, "Address");
		menu.directConnect = Button(p, "Direct Connect");
		menu.onlineButton = Button(p, "Online");
		Back(p);

		menu.onlinePanel = Panel(ui, "Online", false);
		p = menu.onlinePanel.gameObject;
		UIServerList servers = p.AddComponent<UIServerList>();
		servers.client = lobby;
		servers.grid = Add<UIGrid>(p, "Servers");
		servers.noServers = Label(p, "No Servers", "No servers");
		servers.prefab = ServerLine();
		Back(p);

		menu.modList = Panel(ui, "Mods", false);
		p = menu.modList.gameObject;
		UIModList mods = p.AddComponent<UIModList>();
		mods.scrollView = Add<UIScrollView>(p, "Scroll View");
		mods.grid = Add<UIGrid>(mods.scrollView.gameObject, "Mod List");
		mods.prefab = ModLine();
		mods.loadButton = Button(p, "Load");
		mods.buttonLabel = mods.loadButton.GetComponentInChildren<UILabel>(true);
		mods.reloadButton = Button(p, "Reload");

		Windows(ui);
	}

	/// <summary>
	/// The world map scene, loaded on joining the world: the globe the player picks a start on, its camera rig and
	/// the world generator that draws the map; its window also has the game's options and leaving the world. The globe
	/// is a quad sphere whose side 4, facing the camera, shows the map, the rest sea; its clouds are seen from afar and
	/// clear away as the camera comes within a radius of it.
	/// </summary>

	static void BuildWorldMap ()
	{
		GameObject world = Root("World Map");
		Generator(world);

		GameObject globe = Child(world, "Globe");
		globe.AddComponent<SphereCollider>().radius = 1f;
		MeshRenderer ren = globe.AddComponent<MeshRenderer>();
		ren.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
		IntroWorldMap map = globe.AddComponent<IntroWorldMap>();
		map.ren = ren;
		map.panTrans = Child(world, "Pan").transform;
		map.tiltTrans = Child(map.panTrans.gameObject, "Tilt").transform;
		map.raiseTrans = Child(map.tiltTrans.gameObject, "Raise").transform;
		map.zoomTrans = Child(map.raiseTrans.gameObject, "Zoom").transform;
		map.zoomTrans.localPosition = new Vector3(0f, 0f, -3f);
		map.zoomRange = new Vector2(-4f, -1.5f);
		map.raiseAmount = 0.5f;

		QuadSphere qs = globe.AddComponent<QuadSphere>();
		qs.levels = 4;
		qs.material = new Material(Shader.Find("Unlit/Color"));
		qs.material.color = new Color(0.1f, 0.2f, 0.4f);
		qs.materialsNZ = new Material[] { ren.sharedMaterial };
		qs.observer = MainCamera(map.zoomTrans.gameObject).transform;
		MeshRenderer clouds = Add<MeshRenderer>(globe, "Clouds");
		clouds.sharedMaterial = new Material(Shader.Find("Clouds"));
		clouds.transform.localScale = new Vector3(1.02f, 1.02f, 1.02f);
		QuadSphereOptimization opt = clouds.gameObject.AddComponent<QuadSphereOptimization>();
		opt.quadSphere = qs;
		opt.visibleWhen = QuadSphereOptimization.VisState.Far;

		GameObject ui = UI();
		GameObject p = Panel(ui, "World Map", true).gameObject;
		map.title = Label(p, "Title", "");
		map.markerRoot = Add<UIWidget>(p, "Markers");
		map.positionSprite = Sprite(p, "Position", "Circle");
		map.atlas = Atlas();
		map.infoLabel = Label(p, "Info", "");
		map.inputX = Input(p, "X");
		map.inputY = Input(p, "Y");
		map.seedInput = Input(p, "Seed");
		map.inputX.validation = UIInput.Validation.Integer;
		map.inputY.validation = UIInput.Validation.Integer;
		map.seedInput.validation = UIInput.Validation.Integer;
		map.randomizeButton = Button(p, "Randomize");
		map.playButton = Button(p, "Play");
		map.loading = Panel(p, "Loading", true);
		map.loadingText = Label(map.loading.gameObject, "Text", "");
		Button(p, "Options").gameObject.AddComponent<GameOptions>();
		Button(p, "Leave").gameObject.AddComponent<UIQuit>();
		Chat(ui);
		Windows(ui);
	}

	/// <summary>
	/// The game scene ("X. Procedural"), or the tutorial's ("X. Tutorial"): the world generator, the terrain and the
	/// ocean, the floating origin, the player's vehicle spawner, the game camera rig, the sky and the weather, the HUD
	/// and the windows.
	/// </summary>

	static void BuildWorld (bool tutorial)
	{
		GameObject world = Root("World");
		Generator(world);
		Terrain(world);
		Add<PlayerVehicleSpawner>(world, "Player Vehicle Spawner");

		GameCamera cam = Add<GameCamera>(world, "Game Camera");
		cam.camRoot = cam.transform;
		cam.move = Child(cam.gameObject, "Move").transform;
		cam.pan = Child(cam.move.gameObject, "Pan").transform;
		cam.tilt = Child(cam.pan.gameObject, "Tilt").transform;
		cam.zoom = Child(cam.tilt.gameObject, "Zoom").transform;
		cam.tilt.localEulerAngles = new Vector3(45f, 0f, 0f);
		cam.zoom.localPosition = new Vector3(0f, 0f, -20f);
		cam.zoomCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
		cam.accelerationChase = 4f;
		cam.accelerationOffset = 4f;
		cam.heightOffset = 2f;
		cam.unityCamera = MainCamera(cam.zoom.gameObject);
		cam.gameObject.AddComponent<FloatingOrigin>();

		if (tutorial)
		{
			IntroTutorial intro = Add<IntroTutorial>(world, "Tutorial");
			intro.playerSpawn = Child(world, "Player Spawn").transform;
			intro.playerSpawn.position = new Vector3(0f, 10f, 0f); // above the tutorial world's ground, which it drops onto
			intro.seed = 1;

			// The places the tutorial's stages are about: the mining spot, the outpost, the target area
			Vector3[] poi = { new Vector3(-296.46f, 0f, 491f), new Vector3(12f, 0f, -3.9f), new Vector3(100f, 0f, 1200f), new Vector3(12f, 0f, -3.9f) };
			int[] stages = { 0, 6, 22, 25 };

			for (int i = 0; i < stages.Length; ++i)
			{
				TutorialPOI p = Add<TutorialPOI>(world, "Stage " + stages[i]);
				p.stage = stages[i];
				p.transform.position = poi[i];
			}
		}
		else
		{
			// Loot spawned for the player as they travel, at times guarded by a loot protector fit for their strength
			WorldLootSpawner loot = Add<WorldLootSpawner>(world, "World Loot Spawner");
			loot.collisionMask = LayerMask.GetMask("Default", "Structural", "Platform", "Vehicle");
			loot.privateLoot.Add(new WorldLootSpawner.Entry { prefab1 = "Loot Container" });
			loot.protectors.Add(new WorldLootSpawner.Protector { prefab1 = "Protector A1", playerHP = new Vector2(0f, 1000f) });
			loot.protectors.Add(new WorldLootSpawner.Protector { prefab1 = "Protector C0", playerHP = new Vector2(500f, 100000f) });
		}

		GameObject ui = UI();
		UIPanel hud = Panel(ui, "HUD", true);
		GameWindows win = Add<GameWindows>(ui, "Game Windows");
		win.root = hud;
		win.popup = Panel(ui, "Context Menu", true).gameObject.AddComponent<UIPopupList>();
		win.popup.openOn = UIPopupList.OpenOn.Manual;
		win.menu = Menu(ui, hud.gameObject);
		OutpostWindows(ui, win);
		win.playerList = PlayerList(ui);
		win.simulation = Panel(ui, "Simulation", false);
		win.simulationSummary = Panel(ui, "Simulation Summary", false);
		Sky(world, hud.gameObject, cam.unityCamera);
		Add<UILoadingScreen>(ui, "Loading Screen").panel = Panel(ui, "Loading", true);
		Quests(ui, hud.gameObject);
		OutpostHUD(hud.gameObject, Builder(ui));
		Bars(hud.gameObject);
		Radar(hud.gameObject);
		HUDWindows(ui, hud.gameObject);
		Chat(ui);
		Windows(ui);
	}

	/// <summary>
	/// The quest windows of the game's scenes: the quest offer window with the tracker on the HUD, the conversation
	/// window and the new item notifications.
	/// </summary>

	static void Quests (GameObject ui, GameObject hud)
	{
		UIQuestWindow qw = Add<UIQuestWindow>(ui, "Quest Window");
		qw.panel = Panel(qw.gameObject, "Quest", false);
		GameObject p = qw.panel.gameObject;
		qw.title = Label(p, "Title", "");
		qw.label = Label(p, "Text", "");
		qw.grid = Add<UIGrid>(p, "Rewards");
		qw.itemPrefab = ItemCell<UIInventoryItem>();
		qw.btnYes = Button(p, "Yes");
		qw.lblYes = qw.btnYes.GetComponentInChildren<UILabel>(true);
		qw.btnNo = Button(p, "No");
		qw.lblNo = qw.btnNo.GetComponentInChildren<UILabel>(true);
		qw.envelop = Sprite(p, "Background", null).gameObject.AddComponent<EnvelopContent>();
		qw.envelop.targetRoot = p.transform;
		qw.trackerTable = Add<UITable>(hud, "Quest Tracker");
		UIQuestTracker tracked = Clickable<UIQuestTracker>(UnityTools.prefabRoot.gameObject, "Tracked Quest");
		tracked.label = Label(tracked.gameObject, "Text", "");
		qw.trackerItem = tracked.gameObject;

		UIConversationWindow cw = Add<UIConversationWindow>(ui, "Conversation Window");
		cw.root = Panel(cw.gameObject, "Conversation", false).gameObject;
		cw.title = Label(cw.root, "Title", "");
		cw.mainLabel = Label(cw.root, "Text", "");
		cw.choiceLabels = new UILabel[6];

		for (int i = 0; i < cw.choiceLabels.Length; ++i)
		{
			cw.choiceLabels[i] = Label(cw.root, "Choice " + i, "");
			cw.choiceLabels[i].gameObject.AddComponent<BoxCollider>();
		}

		UINewItemWindow nw = Add<UINewItemWindow>(hud, "New Items");
		nw.grid = Add<UIGrid>(nw.gameObject, "Items");
		UINewItem ni = ItemCell<UIInventoryItem>().AddComponent<UINewItem>();
		ni.invItem = ni.GetComponent<UIInventoryItem>();
		ni.background = ni.GetComponent<UISprite>();
		ni.label0 = Label(ni.gameObject, "New", "New");
		ni.label1 = Label(ni.gameObject, "Name", "");
		ni.label2 = Label(ni.gameObject, "Quality", "");
		nw.itemPrefab = ni.gameObject;
	}

	/// <summary>
	/// A cell showing an inventory item (or the item in an attachment point): its icon and coloured name.
	/// </summary>

	static GameObject ItemCell<T> () where T : UIInventoryItem
	{
		T cell = Clickable<T>(UIPrefabs(), "Item");
		cell.icon = Sprite(cell.gameObject, "Icon", null);
		cell.label = Label(cell.gameObject, "Name", "");
		return cell.gameObject;
	}

	/// <summary>
	/// The windows of the outpost the player is at, which GameWindows holds: research (opened by the outpost's science
	/// labs), the notice of a finished research, trade and the marketplace (opened by the outpost's information).
	/// </summary>

	static void OutpostWindows (GameObject ui, GameWindows win)
	{
		GameObject prefabs = UIPrefabs();

		// A technology: its name, what it does and costs, whether it is the chosen one, its boost and what it unlocks
		UIResearchNode node = Add<UIResearchNode>(prefabs, "Technology");
		GameObject go = node.gameObject;
		go.AddComponent<BoxCollider>();
		node.title = Label(go, "Title", "");
		node.description = Label(go, "Text", "");
		node.scienceLabel = Label(go, "Science", "");
		node.checkmark = Sprite(go, "Checkmark", "Checkmark");
		node.inspiredRoot = Add<UIWidget>(go, "Boost");
		node.inspiredLabel = Label(node.inspiredRoot.gameObject, "Text", "");
		node.grid = Add<UIGrid>(go, "Unlocks");
		UIPrefabItem unlock = Add<UIPrefabItem>(prefabs, "Unlock");
		unlock.texture = Add<UITexture>(unlock.gameObject, "Thumbnail");
		unlock.lockIcon = Sprite(unlock.gameObject, "Lock", null);
		node.previewPrefab = unlock.gameObject;
		node.envelop = Sprite(go, "Background", null).gameObject.AddComponent<EnvelopContent>();
		node.envelop.targetRoot = go.transform;

		win.research = Panel(ui, "[12] Research Window", false);
		UIResearchWindow rw = win.research.gameObject.AddComponent<UIResearchWindow>();
		go = rw.gameObject;
		rw.panel = win.research;
		rw.title = Label(go, "Title", "Research");
		rw.body = Label(go, "Text", "");
		rw.grid = Add<UIGrid>(go, "Technologies");
		rw.prefab = node.gameObject;
		rw.accept = Button(go, "Accept");
		rw.cancel = Back(go);
		rw.selectSound = AudioClip.Create("Select", 4410, 1, 44100, false);
		rw.chooseSound = AudioClip.Create("Choose", 4410, 1, 44100, false);

		win.researchDone = Panel(ui, "Research Done", false);
		NGUITools.AddChild(win.researchDone.gameObject, node.gameObject);
		Back(win.researchDone.gameObject);

		// Trade: the outpost's agreements, the offers it was sent and has sent, and a new offer along its trade routes
		win.trade = Panel(ui, "Trade", false);
		UITradeWindow tw = win.trade.gameObject.AddComponent<UITradeWindow>();
		go = tw.gameObject;
		tw.rootPanel = win.trade;
		tw.activeTab = Tab(go, "Agreements", 20);
		tw.activeTab.startsActive = true;
		tw.offersTab = Tab(go, "Offers", 20);
		tw.offersIndicator = Sprite(tw.offersTab.gameObject, "New Offers", null).gameObject;
		tw.sentTab = Tab(go, "Sent", 20);
		tw.newTab = Tab(go, "New Offer", 20);
		tw.contentScrollView = Add<UIScrollView>(go, "Scroll View");
		tw.contentGrid = Add<UIGrid>(tw.contentScrollView.gameObject, "Content");
		tw.infoLabel = Label(go, "Info", "");
		tw.bottomButton = Button(go, "Trade Route");
		tw.bottomButtonLabel = tw.bottomButton.GetComponentInChildren<UILabel>(true);
		tw.headerPrefab = TradeLine("Trade Header");
		tw.itemPrefab = TradeLine("Trade Item");
		tw.captionPrefab = TradeLine("Trade Caption");
		Back(go);

		// The marketplace: what the outpost sells or buys, at its prices
		win.marketplace = Panel(ui, "Marketplace", false);
		UIMarketplace mp = win.marketplace.gameObject.AddComponent<UIMarketplace>();
		go = mp.gameObject;
		mp.buySell = Clickable<UIPopupList>(go, "Buy or Sell");
		mp.buySell.AddItem("Buy");
		mp.buySell.AddItem("Sell");
		mp.view = Add<UIScrollView>(go, "Scroll View");
		mp.grid = Add<UIGrid>(mp.view.gameObject, "Goods");
		mp.label = Label(go, "Nothing Listed", "Nothing listed");
		mp.creditsLabel = Label(go, "Credits", "");
		UIMarketplaceLine line = Add<UIMarketplaceLine>(prefabs, "Good");
		go = line.gameObject;
		line.label0 = Label(go, "Name", "");
		line.label1 = Label(go, "Available", "");
		line.label2 = Label(go, "Price", "");
		line.input = Input(go, "Amount");
		line.label4 = Label(go, "Total", "");
		line.button = Button(go, "Trade");
		line.buttonText = line.button.GetComponentInChildren<UILabel>(true);
		mp.linePrefab = go;
		Back(mp.gameObject);
	}

	/// <summary>
	/// A line of the trade window: a header (the other outpost, with its accept, decline and edit buttons), a good (its
	/// name, amounts, or the list to choose it from and the amount to type), or a caption.
	/// </summary>

	static GameObject TradeLine (string name)
	{
		UITradeResEntry e = Add<UITradeResEntry>(UIPrefabs(), name);
		GameObject go = e.gameObject;
		e.label0 = Label(go, "Name", "");
		e.label0.gameObject.AddComponent<UIHoverTooltip>();
		e.label1 = Label(go, "Amount", "");
		e.label2 = Label(go, "Volume", "");
		e.input = Input(go, "Amount Input");
		e.list = Clickable<UIPopupList>(go, "Goods");
		e.accept = Button(go, "Accept");
		e.decline = Button(go, "Decline");
		e.edit = Button(go, "Edit");
		return go;
	}

	/// <summary>
	/// A tab of a window: one of its group is on.
	/// </summary>

	static UIToggle Tab (GameObject parent, string name, int group)
	{
		UIToggle t = Toggle(parent, name);
		t.group = group;
		Label(t.gameObject, "Label", name);
		return t;
	}

	/// <summary>
	/// The construction menu, shown by the HUD's build button: the placeables, vehicles and parts the player can make,
	/// by category and kind. A vehicle or a part dropped on its inventory target is made into the player's inventory.
	/// </summary>

	static UIPanel Builder (GameObject ui)
	{
		UIPanel p = Panel(ui, "[5] Builder", false);
		UICraftableObjectList list = p.gameObject.AddComponent<UICraftableObjectList>();
		GameObject go = p.gameObject;
		GameObject prefabs = UIPrefabs();
		list.background = Sprite(go, "Background", null);
		list.loadingLabel = Label(go, "Loading", "Loading");
		list.categoryGrid = Add<UIGrid>(go, "Categories");
		list.subCategoryGrid = Add<UIGrid>(go, "Kinds");
		list.categoryTabPrefab = Clickable<UIToggle>(prefabs, "Tab").gameObject;
		list.subCategoryPrefab = list.categoryTabPrefab;
		TabIcon(list.categoryTabPrefab);
		list.view = Add<UIScrollView>(go, "Scroll View");
		list.grid = Add<UIGrid>(list.view.gameObject, "Prefabs");

		UICraftableObject item = Clickable<UICraftableObject>(prefabs, "Craftable");
		item.cloneOnDrag = true;
		item.texture = Add<UITexture>(item.gameObject, "Thumbnail");
		item.label = Label(item.gameObject, "Name", "");
		item.lockIcon = Sprite(item.gameObject, "Lock", null);
		list.prefab = item.gameObject;

		// Away from the menu's other controls, so that what is dropped there lands on it
		list.inventoryTarget = Sprite(go, "Inventory Target", null);
		list.inventoryTarget.gameObject.AddComponent<BoxCollider>();
		list.inventoryTarget.transform.localPosition = new Vector3(350f, -350f, 0f);
		list.rotateHint = Label(go, "Rotate Hint", "");
		list.heightHint = Label(go, "Height Hint", "");
		Back(go);
		return p;
	}

	/// <summary>
	/// The outpost HUD: the title and resources of the outpost the player is at, its capture, the buttons showing its
	/// information (its trade or its marketplace) and its options (its name, whether it is public), the buttons (and keys)
	/// opening the inventory and the builder, which the tutorial points at in its stages that open them (the inventory
	/// in stages 2 and 13, the builder in stage 8), and the timer of the player's trade trip.
	/// </summary>

	static void OutpostHUD (GameObject hud, UIPanel builder)
	{
		UIOutpostHUD oh = Add<UIOutpostHUD>(hud, "Outpost HUD");
		GameObject go = oh.gameObject;

		// The inventory windows of the player's vehicles, opened by the inventory button
		UIPlayerInventory inv = Add<UIPlayerInventory>(go, "Inventories");
		inv.transform.localPosition = new Vector3(-900f, 300f, 0f);
		inv.grid = Add<UIGrid>(inv.gameObject, "Windows");
		UIInventory w = Panel(UIPrefabs(), "Inventory Window", true).gameObject.AddComponent<UIInventory>();
		w.itemPrefab = ItemCell<UIInventoryItem>();
		w.attachmentPrefab = ItemCell<UIAttachmentPoint>();
		w.grid = Add<UIGrid>(w.gameObject, "Cells");
		w.titleLabel = Label(w.gameObject, "Title", "");
		w.infoLabel = Label(w.gameObject, "Info", "");
		w.capacityLabel = Label(w.gameObject, "Capacity", "");
		w.fillLabel = Label(w.gameObject, "Fill", "");
		w.envelop = Sprite(w.gameObject, "Background", null).gameObject.AddComponent<EnvelopContent>();
		w.envelop.targetRoot = w.grid.transform;
		inv.prefab = w.gameObject;

		oh.inventory = KeyButton(go, "Inventory", KeyCode.I).gameObject;
		UIWindowButton build = KeyButton(go, "Build", KeyCode.B).gameObject.AddComponent<UIWindowButton>();
		build.window = builder;
		build.action = UIWindowButton.Action.Toggle;
		TutorialPoint(oh.inventory, 2);
		TutorialPoint(build.gameObject, 8);
		TutorialPoint(oh.inventory, 13);

		UIWidget outpost = Add<UIWidget>(go, "Outpost");
		oh.rootTween = FadeIn(outpost);
		Button(outpost.gameObject, "Information").gameObject.AddComponent<ShowOutpostInformation>();
		Button(outpost.gameObject, "Options").gameObject.AddComponent<ShowOutpostOptions>();
		UIWidget title = Add<UIWidget>(outpost.gameObject, "Title");
		oh.titleRoot = title.gameObject;
		oh.titleTween = FadeIn(title);
		oh.titleLabel = Label(oh.titleRoot, "Name", "");
		oh.factionLabel = Label(oh.titleRoot, "Faction", "");
		oh.foundedLabel = Label(oh.titleRoot, "Founded", "");
		oh.resourcesLabel = Label(go, "Resources", "");
		oh.hoverInfo = Sprite(go, "Details", null).gameObject;
		oh.hoverInfo.AddComponent<BoxCollider>();

		oh.capRoot = Add<UIWidget>(outpost.gameObject, "Capture").gameObject;
		oh.capLeftLabel = Label(oh.capRoot, "Left", "");
		oh.capRightLabel = Label(oh.capRoot, "Right", "");
		oh.capLeftBar = Add<UIProgressBar>(oh.capRoot, "Left Bar");
		oh.capRightBar = Add<UIProgressBar>(oh.capRoot, "Right Bar");
		oh.capInfo = Label(oh.capRoot, "Info", "");
		oh.capInfo.gameObject.AddComponent<BoxCollider>();
		oh.capInfo.gameObject.AddComponent<UIHoverTooltip>();

		// The time of the player's trade trip, shown while it lasts; a click offers to cancel it
		UITradeTimer trip = Add<UITradeTimer>(go, "Trade Trip");
		UIWidget shown = Add<UIWidget>(trip.gameObject, "Shown");
		trip.root = shown.gameObject;
		trip.tween = FadeIn(shown);
		trip.label = Label(trip.root, "Time", "");
		trip.clickable = trip.label.gameObject;
		trip.clickable.AddComponent<BoxCollider>();
	}

	/// <summary>
	/// A point of the tutorial's stage beside the HUD control, on its right, where the tutorial's own pointers at the
	/// control stand.
	/// </summary>

	static void TutorialPoint (GameObject control, int stage)
	{
		UITutorialPOI p = Add<UITutorialPOI>(control, "Stage " + stage);
		p.transform.localPosition = new Vector3(25f, 0f, 0f);
		p.stage = stage;
		p.rotation = -90f;
	}

	/// <summary>
	/// The prefabs shipped in a folder of the game's Resources, which the scene lists among the prefab manager's own.
	/// </summary>

	static GameObject[] Shipped (string folder)
	{
		string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources"), folder), "*.txt");
		GameObject[] prefabs = new GameObject[files.Length];
		for (int i = 0; i < files.Length; ++i) prefabs[i] = Resources.Load<GameObject>(folder + "/" + System.IO.Path.GetFileNameWithoutExtension(files[i]));
		return prefabs;
	}

	/// <summary>
	/// A button with the key that clicks it, kept under its name in lower case as the player rebinds it.
	/// </summary>

	static UIButton KeyButton (GameObject parent, string name, KeyCode key)
	{
		UIButton btn = Button(parent, name);
		UIGameKeyBinding kb = btn.gameObject.AddComponent<UIGameKeyBinding>();
		kb.bindingName = name.ToLower();
		kb.visibleName = name;
		kb.keyCode = key;
		kb.modifier = UIKeyBinding.Modifier.None;
		return btn;
	}

	/// <summary>
	/// A fade from hidden to shown, played when asked.
	/// </summary>

	static UITweener FadeIn (UIWidget w)
	{
		w.alpha = 0f;
		TweenAlpha t = w.gameObject.AddComponent<TweenAlpha>();
		t.from = 0f;
		t.to = 1f;
		t.duration = 0.25f;
		t.enabled = false;
		return t;
	}

	/// <summary>
	/// The skill bar (the skills and parts of the player's vehicle, used by a click or their key), the buff bar (the
	/// effects on it, with the time they have left), and the holder of the vehicle's own HUD, made from its prefab.
	/// </summary>

	static void Bars (GameObject hud)
	{
		GameObject prefabs = UIPrefabs();
		UISkillBar skills = Add<UISkillBar>(hud, "Skill Bar");
		skills.transform.localPosition = new Vector3(0f, -500f, 0f);
		skills.grid = Add<UIGrid>(skills.gameObject, "Skills");
		UISkillBarIcon icon = Clickable<UISkillBarIcon>(prefabs, "Skill");
		icon.gameObject.AddComponent<UIGameKeyBinding>();
		icon.sprite = icon.GetComponent<UISprite>();
		icon.cooldown = Sprite(icon.gameObject, "Cooldown", null);
		icon.texture = Add<UITexture>(icon.gameObject, "Thumbnail");
		icon.infoRoot = Add<UIWidget>(icon.gameObject, "Info");
		icon.lbl = Label(icon.infoRoot.gameObject, "Text", "");
		skills.iconPrefab = icon.gameObject;

		UIBuffBar buffs = Add<UIBuffBar>(hud, "Buff Bar");
		buffs.transform.localPosition = new Vector3(800f, -500f, 0f);
		buffs.grid = Add<UIGrid>(buffs.gameObject, "Effects");
		UIBuffIcon b = Clickable<UIBuffIcon>(prefabs, "Effect");
		b.sprite = b.GetComponent<UISprite>();
		b.cooldown = Label(b.gameObject, "Time", "");
		buffs.iconPrefab = b.gameObject;
		Add<VehicleHUDRoot>(hud, "Vehicle HUD");
	}

	/// <summary>
	/// The radar: blips around the player for what their side's radars see, with the compass turning it and the
	/// player's heading on its arrow, and the marker over the target the player selected.
	/// </summary>

	static void Radar (GameObject hud)
	{
		GameObject prefabs = UIPrefabs();
		UIRadar radar = Add<UIRadar>(hud, "Radar");
		radar.transform.localPosition = new Vector3(800f, 400f, 0f);
		radar.blipPrefab = Sprite(prefabs, "Blip", "Circle");
		UITargetMarker marker = Add<UITargetMarker>(prefabs, "Target Marker");
		marker.content = Panel(marker.gameObject, "Content", true);
		marker.distance = Label(marker.content.gameObject, "Distance", "");
		marker.crosshairs = Sprite(marker.content.gameObject, "Crosshairs", null);
		radar.targetMarkerPrefab = marker;
		radar.gameObject.AddComponent<UICompass>().arrow = Sprite(radar.gameObject, "Arrow", null);
	}

	/// <summary>
	/// The game's menu, shown by the HUD's menu button (or its key, F10): the host's server options, the achievements
	/// and leaving the world. Beside it on the HUD stands the options button (GameOptions, and GlowingLights, which runs every
	/// GlowingLight by its light and shadow distance options), where its keys (the player
	/// list, hiding the HUD, screenshots) work while the player is in the world.
	/// </summary>

	static UIPanel Menu (GameObject ui, GameObject hud)
	{
		UIPanel menu = Panel(ui, "Menu", false);
		GameObject p = menu.gameObject;
		Button(p, "Server Options").gameObject.AddComponent<GameServerConfig>();
		WindowButton(Button(p, "Achievements"), Achievements(ui), UIWindowButton.Action.Show);
		Button(p, "Leave").gameObject.AddComponent<UIQuit>();
		Back(p);

		WindowButton(KeyButton(hud, "Menu", KeyCode.F10), menu, UIWindowButton.Action.Toggle);
		GameObject options = Button(hud, "Options").gameObject;
		options.AddComponent<GameOptions>();
		options.AddComponent<GlowingLights>();
		return menu;
	}

	/// <summary>
	/// Make the button show, hide or toggle the window.
	/// </summary>

	static void WindowButton (UIButton button, UIPanel window, UIWindowButton.Action action)
	{
		UIWindowButton wb = button.gameObject.AddComponent<UIWindowButton>();
		wb.window = window;
		wb.action = action;
	}

	/// <summary>
	/// The icons of a tab (of the construction menu's categories and kinds), the one shown while it is on and the one
	/// shown while it is off: the sprite its category names, or the engine icon where the atlas lacks it.
	/// </summary>

	static void TabIcon (GameObject tab)
	{
		UITabIcon icon = tab.AddComponent<UITabIcon>();
		icon.activeIcon = Sprite(tab, "Active Icon", null);
		icon.inactiveIcon = Sprite(tab, "Inactive Icon", null);
	}

	/// <summary>
	/// The achievements window: a tile for each achievement the configuration lists, six to a row, each joined by a
	/// line to the one it follows and coloured once earned.
	/// </summary>

	static UIPanel Achievements (GameObject ui)
	{
		UIPanel p = Panel(ui, "Achievements", false);
		DataNode list = Game.GetConfig("Achievements");

		for (int i = 0; i < list.children.size; ++i)
		{
			UIAchievement tile = Clickable<UIAchievement>(p.gameObject, list.children.buffer[i].name);
			tile.transform.localPosition = new Vector3((i % 6) * 100f - 250f, 200f - (i / 6) * 100f, 0f);
			tile.nameKey = tile.name;
			tile.sprite = tile.GetComponent<UISprite>();
			tile.label = Label(tile.gameObject, "Name", "");
			tile.line = Sprite(tile.gameObject, "Line", null);
			tile.line.enabled = false;
			tile.colorTinted = new UIWidget[] { tile.sprite };
			tile.affectedByMat = new UIWidget[0];
			tile.unlockedColor = new Color(1f, 0.8f, 0.2f);
		}
		Back(p.gameObject);
		return p;
	}

	/// <summary>
	/// The player list, shown by GameOptions' key: a line for each player, filled each time it is shown.
	/// </summary>

	static UIPanel PlayerList (GameObject ui)
	{
		UIPanel p = Panel(ui, "Player List", false);
		UIPlayerList list = p.gameObject.AddComponent<UIPlayerList>();
		list.grid = Add<UIGrid>(p.gameObject, "Players");
		list.grid.cellHeight = 30f;
		list.grid.maxPerLine = 1;

		UIPlayerListLine line = Clickable<UIPlayerListLine>(UIPrefabs(), "Player");
		GameObject go = line.gameObject;
		line.label0 = Label(go, "Name", "");
		line.label1 = Label(go, "Faction", "");
		line.label1b = Label(go, "Where", "");
		line.label2 = Label(go, "Note", "");
		line.label3 = Label(go, "Version", "");
		line.divider = Sprite(go, "Divider", null);
		line.platform = Sprite(go, "Platform", null);
		line.allyRequestColor = new Color(1f, 0.8f, 0.2f);
		list.linePrefab = go;
		Back(p.gameObject);
		return p;
	}

	/// <summary>
	/// The windows and widgets of the game scenes' HUD: the map, the colour picker, the tutorial window, the tutorial's
	/// pointer (a marker flashed at what a stage is about), the achievement alert and the radiation meter.
	/// </summary>

	static void HUDWindows (GameObject ui, GameObject hud)
	{
		Map(ui, hud);
		ColorPickerWindow(ui);
		TutorialWindow(ui);
		UIPanel pointer = Panel(UIPrefabs(), "Pointer", true);
		Sprite(pointer.gameObject, "Arrow", null);
		Add<UIPointOfInterest>(hud, "Point of Interest").prefab = pointer.gameObject;

		UIAchievementAlert alert = Add<UIAchievementAlert>(ui, "Achievement Alert");
		alert.panel = Panel(alert.gameObject, "Achievement", false);
		alert.label = Label(alert.panel.gameObject, "Text", "");
		alert.sprite = Sprite(alert.panel.gameObject, "Icon", null);
		alert.sprite.gameObject.AddComponent<BoxCollider>();
		alert.eventGO = alert.sprite.gameObject;

		UIRadiationMeter rad = Add<UIRadiationMeter>(hud, "Radiation");
		rad.transform.localPosition = new Vector3(800f, 150f, 0f);
		rad.lowLabel = Label(rad.gameObject, "Dose", "");
		rad.highRoot = Add<UIWidget>(rad.gameObject, "Warning");
		rad.highLabel = Label(rad.highRoot.gameObject, "Text", "");
		rad.gradient = new Gradient();
		rad.gradient.colorKeys = new GradientColorKey[] { new GradientColorKey(Color.yellow, 0f), new GradientColorKey(Color.red, 1f) };
	}

	/// <summary>
	/// The map of the world, shown by the HUD's map button (or its key, M): the player's place on it, the outposts they
	/// know, their faction's markers and the other players, listed beside it (filtered by name and kind); a right click
	/// places a marker (founding a faction first), goes to a marker, or leaves the instance the player is in.
	/// </summary>

	static void Map (GameObject ui, GameObject hud)
	{
		UIPanel p = Panel(ui, "Map", false);
		UIWorldMap map = p.gameObject.AddComponent<UIWorldMap>();
		GameObject go = p.gameObject;
		map.atlas = Atlas();
		map.texture = Add<UITexture>(go, "Map");
		map.texture.width = 512;
		map.texture.height = 512;
		map.texture.gameObject.AddComponent<BoxCollider>();
		map.collection = Add<UISpriteCollection>(map.texture.gameObject, "Markers");
		map.collection.width = 512;
		map.collection.height = 512;
		map.collection.gameObject.AddComponent<BoxCollider>();
		map.positionSprite = Sprite(map.texture.gameObject, "Position", "Circle");
		map.selectedSprite = Sprite(map.texture.gameObject, "Selection", "Circle");
		map.infoLabel = Label(go, "Info", "Loading");
		map.footnoteLabel = Label(go, "Footnote", "");
		map.btnLeaveInst = Button(go, "Leave Instance").gameObject;
		map.outpostSprite = "Outpost";
		map.ownedOutpostSprite = "Owned Outpost";
		map.markerSprite = "Map Marker";
		map.playerSprite = "Player";
		map.filterInput = Input(go, "Filter");
		map.filterType = Button(go, "Filter Type");
		map.grid = Add<UIGrid>(go, "List");
		map.grid.transform.localPosition = new Vector3(400f, 250f, 0f);
		map.grid.cellHeight = 25f;
		map.grid.maxPerLine = 1;

		UIMapMarkerListLine line = Clickable<UIMapMarkerListLine>(UIPrefabs(), "Marker");
		line.label0 = Label(line.gameObject, "Text", "");
		line.background = Sprite(line.gameObject, "Selected", null);
		map.markerListPrefab = line.gameObject;
		Back(go);
		WindowButton(KeyButton(hud, "Map", KeyCode.M), p, UIWindowButton.Action.Toggle);
	}

	/// <summary>
	/// The colour picker, opened on a vehicle or an outpost by its options: a tab for each of the scheme's four
	/// materials, its albedo and specular, the hue strip, the saturation-brightness square, the colour as hex, the
	/// metallic, smoothness and specular sliders, saving for the faction, and the clipboard's four saved schemes.
	/// </summary>

	static void ColorPickerWindow (GameObject ui)
	{
		ColorPicker cp = Add<ColorPicker>(ui, "Color Picker");
		cp.rootPanel = Panel(cp.gameObject, "Colors", false);
		cp.rootPanel.gameObject.AddComponent<EnableDisableListener>();
		GameObject p = cp.rootPanel.gameObject;

		cp.colors = SwatchTabs(p, "Materials", 4, 2, 250f, cp.OnMaterialTabPressed);
		cp.specularSwatch = new UISprite[4];
		for (int i = 0; i < 4; ++i) cp.specularSwatch[i] = Sprite(cp.colors[i].transform.parent.gameObject, "Specular", null);
		cp.propertyColors = SwatchTabs(p, "Properties", 2, 3, 190f, cp.OnPropertyTabPressed);

		UITexture strip = Add<UITexture>(p, "Hue");
		strip.width = 360;
		strip.height = 20;
		strip.transform.localPosition = new Vector3(0f, 130f, 0f);
		strip.gameObject.AddComponent<BoxCollider>();
		cp.hue = strip.gameObject.AddComponent<UIHuePicker>();
		cp.hue.selectionWidget = Sprite(cp.hue.gameObject, "Selection", null);
		EventDelegate.Add(cp.hue.onChange, cp.OnHueChanged);

		cp.saturationBrightness = Add<UITexture>(p, "Saturation Brightness");
		cp.saturationBrightness.gameObject.AddComponent<BoxCollider>();
		UISaturationBrightnessPicker sb = cp.saturationBrightness.gameObject.AddComponent<UISaturationBrightnessPicker>();
		sb.selectionWidget = Sprite(sb.gameObject, "Selection", null);
		EventDelegate.Add(sb.onChange, cp.OnSaturationBrightnessChanged);

		cp.hexColor = Input(p, "Hex");
		cp.hexColor.transform.localPosition = new Vector3(0f, -80f, 0f);
		EventDelegate.Add(cp.hexColor.onSubmit, cp.OnHexSubmitted);
		cp.metallic = Slider(p, "Metallic", -110f, cp.OnMetalChanged);
		cp.smoothness = Slider(p, "Smoothness", -140f, cp.OnSmoothnessChanged);
		cp.specularAlpha = Slider(Child(p, "Specular"), "Specular", -170f, cp.OnSpecularAlphaChanged);
		cp.saveFaction = Toggle(p, "Save for Faction");
		cp.saveFaction.transform.localPosition = new Vector3(0f, -200f, 0f);
		EventDelegate.Add(Button(p, "Save").onClick, cp.Save);
		Back(p);

		// The clipboard: four saved schemes, each loaded or saved over from its popup
		ColorClipboard clip = cp.gameObject.AddComponent<ColorClipboard>();
		cp.colorSwatchHolder = Add<UIWidget>(p, "Clipboard");
		clip.swatches = new ColorClipboardSwatch[4];

		for (int i = 0; i < 4; ++i)
		{
			ColorClipboardSwatch s = Clickable<ColorClipboardSwatch>(cp.colorSwatchHolder.gameObject, "Scheme " + i);
			s.transform.localPosition = new Vector3(250f, 150f - i * 60f, 0f);
			s.paletteIndex = i;
			s.colorSprites = new UISprite[4];
			for (int c = 0; c < 4; ++c) s.colorSprites[c] = Sprite(s.gameObject, "Color " + c, null);
			clip.swatches[i] = s;
		}
	}

	/// <summary>
	/// A row of numbered tabs of a group ("0", "1"...), the first one on, each with its colour swatch (returned), telling
	/// the callback of their changes.
	/// </summary>

	static UISprite[] SwatchTabs (GameObject parent, string name, int count, int group, float y, EventDelegate.Callback onChange)
	{
		GameObject row = Child(parent, name);
		UISprite[] swatches = new UISprite[count];

		for (int i = 0; i < count; ++i)
		{
			UIToggle tab = Tab(row, i.ToString(), group);
			tab.startsActive = (i == 0);
			tab.transform.localPosition = new Vector3((i - (count - 1) * 0.5f) * 60f, y, 0f);
			swatches[i] = Sprite(tab.gameObject, "Color", null);
			EventDelegate.Add(tab.onChange, onChange);
		}
		return swatches;
	}

	/// <summary>
	/// A slider of a window, telling the callback of its changes.
	/// </summary>

	static UISlider Slider (GameObject parent, string name, float y, EventDelegate.Callback onChange)
	{
		UISlider slider = Clickable<UISlider>(parent, name);
		slider.transform.localPosition = new Vector3(0f, y, 0f);
		EventDelegate.Add(slider.onChange, onChange);
		return slider;
	}

	/// <summary>
	/// The tutorial window, shown while the tutorial mode is on: the current lesson's picture (placeholders under
	/// Resources/Tutorials) and text, the picture of a lesson done, buttons to skip the lesson, minimize and restore the
	/// window or close the tutorial, and the notice of a new lesson while minimized.
	/// </summary>

	static void TutorialWindow (GameObject ui)
	{
		UITutorialManager tm = Add<UITutorialManager>(ui, "Tutorial Window");
		tm.rootPanel = Panel(tm.gameObject, "Tutorial", false);
		GameObject p = tm.rootPanel.gameObject;
		tm.window = Sprite(p, "Background", null);
		tm.window.height = 300;
		tm.content = Add<UIWidget>(p, "Content");
		tm.activeImage = Add<UITexture>(tm.content.gameObject, "Picture");
		tm.successImage = Add<UITexture>(tm.content.gameObject, "Done");
		tm.footer = Label(tm.content.gameObject, "Text", "");
		tm.success = Placeholder("Tutorial Done");
		EventDelegate.Add(Button(tm.content.gameObject, "Skip").onClick, tm.Skip);
		EventDelegate.Add(Button(p, "Close").onClick, tm.Close);
		UIButton min = Button(p, "Minimize");
		tm.minimize = min.GetComponent<UISprite>();
		EventDelegate.Add(min.onClick, tm.Minimize);
		UIButton restore = Button(p, "Restore");
		tm.restore = restore.GetComponent<UISprite>();
		EventDelegate.Add(restore.onClick, tm.Restore);
		restore.gameObject.SetActive(false);
		tm.newTutorial = Sprite(p, "New Lesson", null).gameObject;
	}

	/// <summary>
	/// The music, kept for the session: placeholder pieces (the intro, the achievement, combat and ambient music) played
	/// on its three sources (the piece playing, the one fading out, and one-off pieces).
	/// </summary>

	static void Music (GameObject game)
	{
		GameMusic music = Add<AudioSource>(game, "Game Music").gameObject.AddComponent<GameMusic>();
		music.primary = music.GetComponent<AudioSource>();
		music.secondary = Add<AudioSource>(music.gameObject, "Secondary");
		music.oneShot = Add<AudioSource>(music.gameObject, "One Shot");
		music.intro = Placeholder("Intro");
		music.achievement = Placeholder("Achievement");
		music.combat = new AudioClip[] { Placeholder("Combat") };
		music.ambient = new AudioClip[] { Placeholder("Ambient") };
	}

	/// <summary>
	/// A placeholder sound: a tenth of a second of silence (the game's sound files are not part of the build).
	/// </summary>

	static AudioClip Placeholder (string name) { return AudioClip.Create(name, 4410, 1, 44100, false); }

	/// <summary>
	/// The world generator with the world's biomes on its children, the same in the world map and the game. Each biome
	/// suits a climate (altitude, temperature and moisture, -1 to 1) and is picked where the world has it; it colours
	/// the map and the ground, warns a new player of its difficulty, sets the day's temperatures, grows its trees and
	/// grass, and plays its ambience while the player is in it. The desert's ground winds with dry riverbeds; the tundra
	/// and the mountains blend two sources of height each (their children).
	/// </summary>

	static void Generator (GameObject parent)
	{
		GameObject gen = Add<WorldGenerator>(parent, "World Generator").gameObject;
		Biome<SimplexBiome>(gen, "Grassland", new Vector3(-0.6f, 0.2f, 0f), new Color(0.36f, 0.5f, 0.24f), new Vector2(5f, 25f), 0.5f,
			"Fe", 1f, "Cu", 0.5f, "H2O", 0.5f);
		Biome<SimplexBillowBiome>(gen, "Forest", new Vector3(-0.55f, 0f, 0.7f), new Color(0.2f, 0.38f, 0.18f), new Vector2(0f, 20f), 0.8f,
			"Coal", 1f, "H2O", 1f, "Fe", 0.5f);
		Biome<VoronoiRiverBiome>(gen, "Desert", new Vector3(-0.4f, 0.8f, -0.8f), new Color(0.76f, 0.66f, 0.42f), new Vector2(15f, 45f), 0f,
			"Si", 1.5f, "Al", 0.5f, "Cu", 0.5f);

		// Plains broken by mounds: the higher of the two
		MaxBiome tundra = Biome<MaxBiome>(gen, "Tundra", new Vector3(0f, -0.8f, 0f), new Color(0.7f, 0.72f, 0.74f), new Vector2(-25f, 5f), 0.2f,
			"H2O", 1.5f, "Fe", 0.5f, "Ti", 0.25f);
		tundra.first = Add<SimplexBiome>(tundra.gameObject, "Plains");
		tundra.second = Add<SimplexBillowBiome>(tundra.gameObject, "Mounds");
		tundra.second.seedOffset = 1;

		// Hills with ridges rising on their heights
		MixBiomes mountains = Biome<MixBiomes>(gen, "Mountains", new Vector3(0.8f, -0.2f, 0f), new Color(0.5f, 0.48f, 0.45f), new Vector2(-15f, 10f), 0f,
			"Fe", 1f, "Cu", 0.5f, "Ti", 0.5f, "U", 0.25f);
		mountains.first = Add<SimplexBiome>(mountains.gameObject, "Hills");
		mountains.second = Add<SimplexRidgedBiome>(mountains.gameObject, "Ridges");
		mountains.second.seedOffset = 2;
		mountains.method = MixBiomes.Method.AddToHighlands;
		mountains.firstScale = 0.6f;
		mountains.secondScale = 0.5f;
	}

	/// <summary>
	/// A biome for the climate (altitude, temperature, moisture), with its colour, its night and day temperatures in
	/// Celsius, how densely trees and grass grow on it (none below 0.1), and the configuration's compounds it holds in
	/// abundance, each followed by its rate (its resource nodes and mining). The lower it lies, the easier it is for a
	/// new player. The trees and the ambience's loops are placeholders.
	/// </summary>

	static T Biome<T> (GameObject gen, string name, Vector3 climate, Color color, Vector2 temperatures, float growth, params object[] abundant) where T : TerrainBiome
	{
		T b = Add<T>(gen, name);
		b.abundant = new TerrainBiome.AbundantRecord[abundant.Length / 2];

		for (int i = 0; i < b.abundant.Length; ++i)
		{
			b.abundant[i].name = (string)abundant[i * 2];
			b.abundant[i].rate = (float)abundant[i * 2 + 1];
		}
		b.altitude = climate.x;
		b.temperature = climate.y;
		b.moisture = climate.z;
		b.mapColor = color;
		b.groundColor = Color.Lerp(color, Color.black, 0.5f);
		b.temperatureRange = temperatures;
		b.difficulty = (climate.x < -0.5f) ? TerrainBiome.Difficulty.Easy : (climate.x < 0.5f) ? TerrainBiome.Difficulty.Medium : TerrainBiome.Difficulty.Hard;

		b.ambience = b.gameObject.AddComponent<GameAmbience>();
		b.ambience.dayLoop = new GameSound();
		b.ambience.dayLoop.clip = AudioClip.Create(name + " Day", 4410, 1, 44100, false);
		b.ambience.nightLoop = new GameSound();
		b.ambience.nightLoop.clip = AudioClip.Create(name + " Night", 4410, 1, 44100, false);
		b.trees = new TerrainBiome.TreeEntry[0];
		if (growth < 0.1f) return b;

		TerrainBiome.TreeEntry tree = new TerrainBiome.TreeEntry();
		tree.prefab = Tree();
		tree.minHeight = 1f;
		tree.maxHeight = 25f;
		tree.chance = 1f;
		b.trees = new TerrainBiome.TreeEntry[] { tree };
		b.treeDensity = growth;

		TerrainBiome.DetailEntry grass = new TerrainBiome.DetailEntry();
		grass.heightRange = new Vector2(0f, 30f);
		grass.multiplier = growth;
		b.grass = new TerrainBiome.DetailEntry[] { grass };
		return b;
	}

	/// <summary>
	/// The placeholder tree the biomes grow, in shades picked from its gradient: its trunk and crown (a triangle each),
	/// merged into one mesh by its rig (made as the rig's Create makes it in the editor), which sways in the wind as an
	/// oak's does.
	/// </summary>

	static GameObject Tree ()
	{
		if (mTree == null)
		{
			GameObject rig = new GameObject("Tree Rig");
			GameObject model = Child(rig, "Model");
			Material mat = new Material(Shader.Find("Tree"));
			CreateRiggedTree ct = rig.AddComponent<CreateRiggedTree>();
			ct.tree = model;
			ct.trunk = Part(model, "Trunk", new Vector3(-0.15f, 0f, 0f), new Vector3(0f, 2f, 0f), new Vector3(0.15f, 0f, 0f), mat);
			Part(model, "Crown", new Vector3(-1f, 1.5f, 0f), new Vector3(0f, 4f, 0f), new Vector3(1f, 1.5f, 0f), mat);
			ct.makeTrunkBlack = true;
			ct.modification = CreateRiggedTree.TreeModification.Oak;
			ct.SendMessage("Create");
			rig.transform.parent = UnityTools.prefabRoot;

			mTree = rig.transform.Find("Trees [0]").gameObject;
			ColorTintedTree tint = mTree.AddComponent<ColorTintedTree>();
			tint.gradient = new Gradient();
			tint.gradient.colorKeys = new GradientColorKey[] { new GradientColorKey(new Color(0.3f, 0.5f, 0.2f), 0f), new GradientColorKey(new Color(0.55f, 0.6f, 0.25f), 1f) };
		}
		return mTree;
	}

	/// <summary>
	/// A part of a model: one triangle, white.
	/// </summary>

	static MeshFilter Part (GameObject parent, string name, Vector3 a, Vector3 b, Vector3 c, Material mat)
	{
		Mesh mesh = new Mesh();
		mesh.vertices = new Vector3[] { a, b, c };
		mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(0.5f, 1f), new Vector2(1f, 0f) };
		mesh.colors32 = new Color32[] { Color.white, Color.white, Color.white };
		mesh.triangles = new int[] { 0, 1, 2 };
		mesh.RecalculateNormals();
		MeshFilter mf = Add<MeshFilter>(parent, name);
		mf.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
		mf.sharedMesh = mesh;
		return mf;
	}

	/// <summary>
	/// A placeholder mesh: one upright triangle, a unit tall.
	/// </summary>

	static Mesh Triangle ()
	{
		Mesh mesh = new Mesh();
		mesh.vertices = new Vector3[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0.5f, 0f, 0f) };
		mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(0.5f, 1f), new Vector2(1f, 0f) };
		mesh.triangles = new int[] { 0, 1, 2 };
		mesh.RecalculateNormals();
		return mesh;
	}

	/// <summary>
	/// The terrain, built around the player from the world's heights and biomes, the ocean at the world's sea level (0:
	/// below it the ground is the sea floor), and the grass growing on the ground (the biomes' grass entries pick its one
	/// placeholder blade), with the wind it sways in and the mask of where it grows (tinted by pollution), each drawn from
	/// above around the player into a texture for the shaders.
	/// </summary>

	static void Terrain (GameObject world)
	{
		Add<Drararix.MeshTerrain>(world, "Terrain").material = new Material(Shader.Find("Terrain"));
		Add<Ceto.Ocean>(world, "Ocean").level = 0f;

		Drararix.Grass grass = Add<Drararix.Grass>(world, "Grass");
		grass.material = new Material(Shader.Find("Grass"));
		Drararix.Grass.Prefab blade = new Drararix.Grass.Prefab();
		blade.mesh = Triangle();
		blade.scale = new Vector2(0.5f, 1f);
		grass.prefabs = new Drararix.Grass.Prefab[] { blade };
		grass.windRenderers = new RenderToTexture[] { TopDown<RenderToTexture>(grass.gameObject, "Wind", "_GrassWind") };
		TopDown<GrassColorMask>(grass.gameObject, "Color Mask", "_GrassColorMask").shader = Shader.Find("Grass Mask");
	}

	/// <summary>
	/// A camera looking down from the ground's level, drawing the heights 100 units above and below it into the named
	/// shader texture (with its parameters beside it), and white where it has not drawn.
	/// </summary>

	static T TopDown<T> (GameObject parent, string name, string texture) where T : RenderToTexture
	{
		Camera cam = Add<Camera>(parent, name);
		cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
		cam.nearClipPlane = -100f;
		cam.farClipPlane = 100f;
		T rtt = cam.gameObject.AddComponent<T>();
		rtt.textureSize = 256;
		rtt.textureName = texture;
		rtt.paramsName = texture + "Params";
		rtt.offTexture = Texture2D.whiteTexture;
		return rtt;
	}

	/// <summary>
	/// The sky and the weather: the planet turning around the sun (PlanetaryCycle) with the player's place on it, which
	/// turns the local sun and its glaring disc; the atmosphere of the planet under the player, which colours the sun
	/// light by the sun's height and dims it by the fog's density; the ground colour of the biome the player is in, and
	/// the HUD's time of day and temperature. The weather follows the player (giving the shaders its place): its effects
	/// fade their fog layers, particles and sounds in as it turns to morning fog, rain, snow or a sandstorm, or as
	/// pollution rises; the biomes' ambient particles and a light shining at night go with it, over a constant haze. The
	/// main camera's fog draws the layers laid over each other. Pollution is read around the player.
	/// </summary>

	static void Sky (GameObject world, GameObject hud, Camera cam)
	{
		PlanetaryCycle cycle = Add<PlanetaryCycle>(world, "Planet");
		cycle.playerPosition = Child(cycle.gameObject, "Player Position").transform;
		cycle.playerRotation = Child(cycle.playerPosition.gameObject, "Player Rotation").transform;
		cycle.localSun = Child(world, "Local Sun").transform;

		// The sun's disc, in the sky along the sun light, within the camera's view distance as the local sun follows the
		// player
		cycle.localSun.gameObject.AddComponent<FollowOrigin>().ignoreY = false;
		GameObject sun = Child(cycle.localSun.gameObject, "Sun");
		sun.transform.localPosition = new Vector3(0f, 0f, -900f);
		sun.transform.localScale = new Vector3(40f, 40f, 40f);
		sun.AddComponent<MeshFilter>().sharedMesh = Triangle();
		sun.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sun"));
		sun.AddComponent<Sun>();

		// The planet's radius is the world's width, its centre under the player
		Atmosphere atm = Add<Atmosphere>(world, "Atmosphere");
		float radius = WorldGenerator.configuration.size.x;
		atm.transform.localPosition = new Vector3(0f, -radius, 0f);
		atm.transform.localScale = new Vector3(radius, radius, radius);
		atm.sunTransform = cycle.localSun;
		atm.mainLight = Add<Light>(world, "Sun Light");
		atm.distantLight = atm.mainLight;
		atm.sunColor = new Gradient();
		atm.sunColor.colorKeys = new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.45f, 0.2f), 0f), new GradientColorKey(new Color(1f, 0.96f, 0.9f), 1f) };
		cycle.atmosphere = atm;
		Add<SetGroundColor>(world, "Ground Color").atmosphere = atm;

		Weather weather = Add<Weather>(world, "Weather");
		weather.atmosphere = atm;
		GameObject w = weather.gameObject;
		w.AddComponent<FollowOrigin>();
		w.AddComponent<WeatherOrigin>();

		VolumetricFogAndMist.SimpleFogLayer haze = Add<VolumetricFogAndMist.SimpleFogLayer>(w, "Haze");
		haze.layer = Fog(new Color(0.7f, 0.75f, 0.8f, 0.1f), 0f, -100);

		WeatherEffect fog = Effect(w, "Morning Fog", Weather.Type.Fog, TerrainBiome.PrecipitationType.Automatic, 10);
		fog.fog = Fog(new Color(0.8f, 0.82f, 0.85f, 0.6f), 0.2f, 10);
		fog.time = Weather.TOD.Morning;

		WeatherEffect rain = Falling(w, "Rain", TerrainBiome.PrecipitationType.Rain, new Color(0.45f, 0.48f, 0.5f, 0.5f), 0.3f, 20, 2000f);
		rain.audioSource = Loop(rain.gameObject, "Rain");
		Falling(w, "Snow", TerrainBiome.PrecipitationType.Snow, new Color(0.85f, 0.88f, 0.9f, 0.5f), 0.3f, 20, 800f);
		WeatherEffect sand = Falling(w, "Sandstorm", TerrainBiome.PrecipitationType.Sand, new Color(0.76f, 0.6f, 0.4f, 0.8f), 0.6f, 30, 1500f);
		sand.audioSource = Loop(sand.gameObject, "Sandstorm");

		// Smog thickens between a fifth and three fifths of the most pollution a place can have
		WeatherEffect smog = Effect(w, "Smog", Weather.Type.Unspecified, TerrainBiome.PrecipitationType.Automatic, 0);
		smog.fog = Fog(new Color(0.5f, 0.45f, 0.35f, 0.6f), 0.4f, 5);
		smog.pollutionRange = new Vector2(0.2f, 0.6f);
		smog.system = Emitter(smog.gameObject, 300f, new Color(0.4f, 0.35f, 0.3f, 0.6f));

		// The biomes' ambient particles: pollen where trees grow, dust elsewhere
		WeatherParticles pollen = Particles(Child(w, "Pollen"), 50f, new Color(1f, 1f, 0.8f, 0.5f));
		WeatherParticles dust = Particles(Child(w, "Dust"), 50f, new Color(0.8f, 0.7f, 0.5f, 0.5f));
		foreach (TerrainBiome b in world.GetComponentsInChildren<TerrainBiome>(true))
			b.ambientParticles = (b.trees != null && b.trees.Length != 0) ? pollen : dust;

		// A light over the ground around the player, shining at night
		Light night = Add<Light>(w, "Night Light");
		night.transform.localPosition = new Vector3(0f, 20f, 0f);
		night.intensity = 0.5f;
		night.range = 80f;
		night.color = new Color(0.6f, 0.7f, 1f);
		night.gameObject.AddComponent<NightLight>();

		// The camera's fog draws the layers; its colour and density tint the atmosphere
		GameObject cg = cam.gameObject;
		VolumetricFogAndMist.VolumetricFog vf = cg.AddComponent<VolumetricFogAndMist.VolumetricFog>();
		vf.color = new Color(0.7f, 0.75f, 0.8f);
		vf.height = 60f;
		cg.AddComponent<VolumetricFogAndMist.VolumetricFogPosT>();
		cg.AddComponent<VolumetricFogAndMist.DrararixFog>().atmosphere = atm;
		cg.AddComponent<VolumetricFogAndMist.FogUpdater>();

		Add<Pollution>(world, "Pollution").pollutionColor = new Color(0.55f, 0.5f, 0.3f);
		Label(hud, "Time of Day", "").gameObject.AddComponent<UITimeOfDay>();
		Label(hud, "Temperature", "").gameObject.AddComponent<UITemperature>();
	}

	/// <summary>
	/// A weather effect, shown in the given weather (and, for precipitation, on biomes where it takes that form).
	/// </summary>

	static WeatherEffect Effect (GameObject weather, string name, Weather.Type type, TerrainBiome.PrecipitationType form, int priority)
	{
		WeatherEffect eff = Add<WeatherEffect>(weather, name);
		eff.weather = type;
		eff.precipitationType = form;
		eff.priority = priority;
		return eff;
	}

	/// <summary>
	/// Precipitation, shown in rain and storms on biomes where it takes the given form: its fog, and its particles
	/// falling in the fog's colour.
	/// </summary>

	static WeatherEffect Falling (GameObject weather, string name, TerrainBiome.PrecipitationType form, Color color, float density, int priority, float rate)
	{
		WeatherEffect eff = Effect(weather, name, Weather.Type.Rain, form, priority);
		eff.fog = Fog(color, density, priority);
		eff.particles = Particles(eff.gameObject, rate, color);
		return eff;
	}

	/// <summary>
	/// A layer of fog from the ground up to 60 units: its colour (alpha: its opacity) and the air's density in it.
	/// </summary>

	static VolumetricFogAndMist.FogLayer Fog (Color color, float density, int priority)
	{
		VolumetricFogAndMist.FogLayer layer = new VolumetricFogAndMist.FogLayer();
		layer.height = new Vector2(0f, 60f);
		layer.color = color;
		layer.density = density;
		layer.priority = priority;
		return layer;
	}

	/// <summary>
	/// A particle system emitting at the given rate; it doesn't play until shown.
	/// </summary>

	static ParticleSystem Emitter (GameObject go, float rate, Color color)
	{
		ParticleSystem ps = go.AddComponent<ParticleSystem>();
		ParticleSystem.EmissionModule em = ps.emission;
		em.rateOverTime = rate;
		ParticleSystem.MainModule main = ps.main;
		main.startColor = color;
		ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
		return ps;
	}

	static WeatherParticles Particles (GameObject go, float rate, Color color) { return Emitter(go, rate, color).gameObject.AddComponent<WeatherParticles>(); }

	/// <summary>
	/// A looping placeholder sound on the object.
	/// </summary>

	static AudioSource Loop (GameObject go, string name)
	{
		AudioSource src = go.AddComponent<AudioSource>();
		src.clip = AudioClip.Create(name, 4410, 1, 44100, false);
		src.loop = true;
		return src;
	}

	/// <summary>
	/// The windows every scene has: status bar, dialog, info and input windows, the shared popup list, the tooltip
	/// and the options window. Each window script sits beside its panel, which it shows and hides.
	/// </summary>

	static void Windows (GameObject ui)
	{
		UIStatusBar bar = Add<UIStatusBar>(ui, "Status Bar");
		bar.background = bar.gameObject.AddComponent<UIPanel>();
		bar.title = Label(bar.gameObject, "Title", "");
		bar.info = Label(bar.gameObject, "Info", "");

		UIDialogWindow dlg = Add<UIDialogWindow>(ui, "Dialog Window");
		dlg.panel = Panel(dlg.gameObject, "Dialog", false);
		GameObject p = dlg.panel.gameObject;
		dlg.titleLabel = Label(p, "Title", "");
		dlg.textLabel = Label(p, "Text", "");
		dlg.textLabel.gameObject.AddComponent<BoxCollider>();
		dlg.acceptButton = Button(p, "Accept").gameObject;
		dlg.cancelButton = Button(p, "Cancel").gameObject;
		dlg.okButton = Button(p, "OK").gameObject;

		UIInfoWindow info = Add<UIInfoWindow>(ui, "Info Window");
		info.panel = Panel(info.gameObject, "Info", false);
		p = info.panel.gameObject;
		info.titleLabel = Label(p, "Title", "");
		info.textLabel = Label(p, "Text", "");
		info.preview = Add<UITexture>(p, "Preview");
		info.previewLabel = Label(p, "Biome", "");
		info.difficulty = Sprite(p, "Difficulty", null);
		info.acceptButton = Button(p, "Accept").gameObject;
		info.cancelButton = Button(p, "Cancel").gameObject;

		UIInputWindow input = Add<UIInputWindow>(ui, "Input Window");
		input.panel = Panel(input.gameObject, "Input", false);
		p = input.panel.gameObject;
		input.titleLabel = Label(p, "Title", "");
		input.textLabel = Label(p, "Text", "");
		input.inputField = Input(p, "Text Input");
		input.acceptButton = Button(p, "Accept").gameObject;
		input.cancelButton = Button(p, "Cancel").gameObject;
		input.okButton = Button(p, "OK").gameObject;

		Panel(ui, "Popup List", true).gameObject.AddComponent<UIGenericPopupList>().openOn = UIPopupList.OpenOn.Manual;

		UIGameTooltip tip = Panel(ui, "Tooltip", true).gameObject.AddComponent<UIGameTooltip>();
		tip.panel = tip.GetComponent<UIPanel>();
		tip.background = Sprite(tip.gameObject, "Background", null);
		tip.icon = Add<UITexture>(tip.gameObject, "Icon");
		tip.title = Label(tip.gameObject, "Title", "");
		tip.subtitle = Label(tip.gameObject, "Subtitle", "");
		tip.text = Label(tip.gameObject, "Text", "");
		tip.footer = Label(tip.gameObject, "Footer", "");

		// The options window keeps its instance while hidden: it starts shown, faded out
		UIOptionsWindow opt = Panel(ui, "Options", true).gameObject.AddComponent<UIOptionsWindow>();
		opt.window = opt.GetComponent<UIPanel>();
		opt.window.alpha = 0f;
		p = opt.gameObject;
		opt.title = Label(p, "Title", "");
		opt.envelop = Sprite(p, "Background", null).gameObject.AddComponent<EnvelopContent>();
		opt.grid = Add<UIGrid>(p, "Options List");
		opt.envelop.targetRoot = opt.grid.transform;
		Back(p);
		GameObject prefabs = UnityTools.prefabRoot.gameObject;
		opt.labelPrefab = Caption(Label(prefabs, "Label Option", "").gameObject, null);
		opt.buttonPrefab = Button(prefabs, "Button Option").gameObject;
		opt.togglePrefab = Caption(Clickable<UIToggle>(prefabs, "Toggle Option").gameObject, null);
		opt.keybindPrefab = Caption(Clickable<UIButton>(prefabs, "Key Option").gameObject, "Text");
		opt.sliderPrefab = Caption(Clickable<UISlider>(prefabs, "Slider Option").gameObject, "Info");
		opt.inputPrefab = Caption(Input(prefabs, "Input Option").gameObject, "Text");
		opt.listPrefab = Caption(Clickable<UIPopupList>(prefabs, "List Option").gameObject, "Text");
	}

	/// <summary>
	/// The chat window of the game's scenes, with its two filter tabs: each shows its own lines, the kinds of message it
	/// is set to show (a right click on the tab sets them), and lights up when a line comes while another is shown.
	/// </summary>

	static void Chat (GameObject ui)
	{
		UIGameChat chat = Add<UIGameChat>(ui, "Chat");
		chat.panel = Panel(chat.gameObject, "Chat", true);
		chat.input = Input(chat.panel.gameObject, "Chat Input");

		for (int i = 2; i > 0; --i)
		{
			UIChatFilterTab tab = Tab(chat.panel.gameObject, "Tab " + i, 30).gameObject.AddComponent<UIChatFilterTab>();
			tab.transform.localPosition = new Vector3(i * 100f - 150f, 200f, 0f);
			tab.highlight = Sprite(tab.gameObject, "New Lines", null);
			chat.textList = tab.textList = Add<UITextList>(chat.panel.gameObject, "Lines " + i);
			tab.textList.textLabel = Label(tab.textList.gameObject, "Text", "");
		}
	}

	/// <summary>
	/// A line of the mod list: a toggle that turns the mod on and off, its name, status, version and marks.
	/// </summary>

	static GameObject ModLine ()
	{
		GameObject go = Clickable<UIToggle>(UnityTools.prefabRoot.gameObject, "Mod").gameObject;
		UIModListLine line = go.AddComponent<UIModListLine>();
		line.toggle = go.GetComponent<UIToggle>();
		line.label0 = Label(go, "Name", "");
		line.label1 = Label(go, "Status", "");
		line.label2 = Label(go, "Version", "");
		line.mark0 = Sprite(go, "Code", null);
		line.mark1 = Sprite(go, "Config", null);
		line.mark2 = Sprite(go, "Localization", null);
		line.mark3 = Sprite(go, "Assets", null);
		line.divider = Sprite(go, "Divider", null);
		return go;
	}

	/// <summary>
	/// A line of the online server list: the server's name, its second line and the player count.
	/// </summary>

	static GameObject ServerLine ()
	{
		UIServerListLine line = Clickable<UIServerListLine>(UnityTools.prefabRoot.gameObject, "Server");
		line.label0 = Label(line.gameObject, "Name", "");
		line.label1 = Label(line.gameObject, "Info", "");
		line.label2 = Label(line.gameObject, "Players", "");
		line.divider = Sprite(line.gameObject, "Divider", null);
		return line.gameObject;
	}

	/// <summary>
	/// The font the menu checks player names against: a placeholder holding the printable Latin-1 characters (the
	/// game's font file is not part of the build).
	/// </summary>

	static UIFont Font ()
	{
		if (mFont == null)
		{
			mFont = Add<UIFont>(UnityTools.prefabRoot.gameObject, "Font");

			for (int c = 32; c < 256; ++c)
			{
				if (c > 126 && c < 160) continue;
				BMGlyph g = new BMGlyph();
				g.index = c;
				mFont.bmFont.glyphs.Add(g);
			}
		}
		return mFont;
	}

	/// <summary>
	/// The atlas of the map's sprites: placeholders with the names the code asks for.
	/// </summary>

	static UIAtlas Atlas ()
	{
		if (mAtlas == null)
		{
			mAtlas = Add<UIAtlas>(UnityTools.prefabRoot.gameObject, "Atlas");
			string[] names = { "Player", "Map Marker", "Circle", "Respawn", "Checkmark", "X Mark", "Outpost", "Owned Outpost", "Engine Icon - Mini" };

			for (int i = 0; i < names.Length; ++i)
			{
				UISpriteData sd = new UISpriteData();
				sd.name = names[i];
				sd.width = 16;
				sd.height = 16;
				mAtlas.spriteList.Add(sd);
			}
		}
		return mAtlas;
	}

	/// <summary>
	/// The prefabs of the UI's windows and controls, on the UI layer as their copies are, so that the pointer finds them.
	/// </summary>

	static GameObject UIPrefabs ()
	{
		if (mUIPrefabs == null)
		{
			mUIPrefabs = Child(UnityTools.prefabRoot.gameObject, "UI");
			mUIPrefabs.layer = uiLayer;
		}
		return mUIPrefabs;
	}

	/// <summary>
	/// A new root object of the scene, inactive until the whole scene is built.
	/// </summary>

	static GameObject Root (string name)
	{
		GameObject go = new GameObject(name);
		go.SetActive(false);
		mRoots.Add(go);
		return go;
	}

	/// <summary>
	/// The UI root: its camera draws the UI layer, from 10 units before the root to 10 behind it, and sends the UI events.
	/// </summary>

	static GameObject UI ()
	{
		GameObject ui = Root("UI Root");
		ui.layer = uiLayer;
		ui.AddComponent<UIRoot>();
		Camera cam = Add<Camera>(ui, "UI Camera");
		cam.orthographic = true;
		cam.orthographicSize = 1f;
		cam.cullingMask = 1 << uiLayer;
		cam.clearFlags = CameraClearFlags.Depth;
		cam.depth = 1f;
		cam.nearClipPlane = -10f;
		cam.farClipPlane = 10f;
		cam.gameObject.AddComponent<UICamera>();
		return ui;
	}

	/// <summary>
	/// The camera the player sees the world through, under the given rig.
	/// </summary>

	static Camera MainCamera (GameObject parent)
	{
		Camera cam = Add<Camera>(parent, "Main Camera");
		cam.tag = "MainCamera";
		cam.gameObject.AddComponent<MainCamera>();
		return cam;
	}

	/// <summary>
	/// A child object on its parent's layer.
	/// </summary>

	static GameObject Child (GameObject parent, string name)
	{
		GameObject go = NGUITools.AddChild(parent, true);
		go.name = name;
		return go;
	}

	static T Add<T> (GameObject parent, string name) where T : Component { return Child(parent, name).AddComponent<T>(); }

	/// <summary>
	/// A window: a panel, shown or hidden.
	/// </summary>

	static UIPanel Panel (GameObject parent, string name, bool active)
	{
		UIPanel p = Add<UIPanel>(parent, name);
		p.gameObject.SetActive(active);
		return p;
	}

	static UILabel Label (GameObject parent, string name, string text)
	{
		UILabel lbl = Add<UILabel>(parent, name);
		lbl.text = text;
		return lbl;
	}

	static UISprite Sprite (GameObject parent, string name, string sprite)
	{
		UISprite sp = Add<UISprite>(parent, name);
		sp.atlas = Atlas();
		sp.spriteName = sprite;
		return sp;
	}

	/// <summary>
	/// A control the pointer can hit: its background sprite and collider, and the control's script.
	/// </summary>

	static T Clickable<T> (GameObject parent, string name) where T : Component
	{
		GameObject go = Sprite(parent, name, null).gameObject;
		go.AddComponent<BoxCollider>();
		return go.AddComponent<T>();
	}

	static UIButton Button (GameObject parent, string name)
	{
		UIButton btn = Clickable<UIButton>(parent, name);
		Label(btn.gameObject, "Label", name);
		return btn;
	}

	static UIInput Input (GameObject parent, string name)
	{
		UIInput input = Clickable<UIInput>(parent, name);
		input.gameObject.AddComponent<UIButton>();
		return input;
	}

	static UIToggle Toggle (GameObject parent, string name) { return Clickable<UIToggle>(parent, name); }

	/// <summary>
	/// A button that goes back to the previous window.
	/// </summary>

	static UIButton Back (GameObject parent)
	{
		UIWindowButton wb = Button(parent, "Back").gameObject.AddComponent<UIWindowButton>();
		wb.action = UIWindowButton.Action.GoBack;
		return wb.GetComponent<UIButton>();
	}

	/// <summary>
	/// An option control's prefab: the control with the label the options window writes the control's value or
	/// information to, if named, and its "Caption" label.
	/// </summary>

	static GameObject Caption (GameObject control, string valueLabel)
	{
		if (valueLabel != null) Label(control, valueLabel, "");
		Label(control, "Caption", "");
		return control;
	}
}

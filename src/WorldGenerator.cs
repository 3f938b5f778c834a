using System;
using UnityEngine;
using TNet;

/// <summary>
/// Generates the world from its seeded configuration and keeps what goes with it: the seed the server's world
/// was generated with, the biomes (the TerrainBiomes on the generator's children, picked by the world's climate),
/// the world map's texture, and the instance the player may be in (a channel of its own, such as a simulation,
/// that the player leaves to return to the open world).
/// </summary>

public class WorldGenerator : MonoBehaviour
{
	/// <summary>
	/// Kind of instance.
	/// </summary>

	public enum InstanceType
	{
		Simulation,
		Warfront,
	}

	/// <summary>
	/// A world map texture being made or made.
	/// </summary>

	class Map
	{
		public Texture2D tex;
		public Color32[] pixels;
		public int remaining;
		public bool done;
		public Action<Texture2D> onFinished;
	}

	/// <summary>
	/// Enabled world generator.
	/// </summary>

	[NonSerialized] static public WorldGenerator instance;

	/// <summary>
	/// The world's terrain: its seed, size and noise. It stays from one scene to the next, so a seed chosen on the
	/// world map is the one the game's scene generates.
	/// </summary>

	[NonSerialized] static public WorldTerrain configuration = new WorldTerrain();

	/// <summary>
	/// Channel of the instance the player is in, or 0 in the open world.
	/// </summary>

	[NonSerialized] static public int instanceID = 0;

	/// <summary>
	/// Kind of the current instance.
	/// </summary>

	[NonSerialized] static public InstanceType instanceType = InstanceType.Simulation;

	/// <summary>
	/// Difficulty tier of the current instance.
	/// </summary>

	[NonSerialized] static public int instanceTier = 0;

	/// <summary>
	/// Loot tier of the current instance quest's reward.
	/// </summary>

	[NonSerialized] static public int instanceQuestLootTier = 0;

	/// <summary>
	/// Loot tier of what enemies drop, or -1 for the usual tier (the instance's, or the player's in the open world).
	/// </summary>

	[NonSerialized] static public int instanceDropLootTier = -1;

	/// <summary>
	/// Whether the current instance's goal has been reached, so it can be left without asking.
	/// </summary>

	[NonSerialized] static public bool instanceIsFinished = false;

	/// <summary>
	/// Whether the current instance has been lost.
	/// </summary>

	[NonSerialized] static public bool instanceFailed = false;

	/// <summary>
	/// Called when the player leaves an instance; temporary objects made inside it destroy themselves.
	/// </summary>

	[NonSerialized] static public Action onLeaveInstance;

	/// <summary>
	/// Quest of the current instance, which it registers when it starts.
	/// </summary>

	[NonSerialized] static public QuestInstBase instanceQuest;

	/// <summary>
	/// The world's biomes, one on each of the generator's children.
	/// </summary>

	[NonSerialized] public TNet.List<TerrainBiome> biomes = new TNet.List<TerrainBiome>();

	// How many units the biomes raise the lowlands (see BiomeContributions.GetWorldHeight)
	const float relief = 4f;

	[NonSerialized] TNet.List<Map> mMaps = new TNet.List<Map>();
	[NonSerialized] int mRequest = 0;

	/// <summary>
	/// Once a world has been generated on the server, its seed is kept there and can no longer be changed.
	/// </summary>

	static public bool isSeedLocked { get { return TNManager.GetServerData("seed") != null; } }

	/// <summary>
	/// Seconds since the current instance started (its channel's "start" value, in seconds of server time).
	/// </summary>

	static public double instanceTime
	{
		get
		{
			if (instanceID == 0) return 0.0;
			return TNManager.serverTime / 1000 - TNManager.GetChannelData<long>(instanceID, "start");
		}
	}

	/// <summary>
	/// Size of the world in units (X and Z), which the world map spans.
	/// </summary>

	public Vector2 mapSize { get { return configuration.size; } }

	/// <summary>
	/// Biome contributing the most where the player is.
	/// </summary>

	public TerrainBiome dominantBiome { get { return ProceduralTerrain.currentBiomes.GetMostSignificant().biome; } }

	/// <summary>
	/// Night (X) and day (Y) temperature where the player is, in Kelvin: the biomes' ranges weighted by their
	/// contributions.
	/// </summary>

	public Vector2 temperatureRange
	{
		get
		{
			BiomeContributions bc = ProceduralTerrain.currentBiomes;
			Vector2 range = Vector2.zero;
			for (int i = 0, imax = bc.Count; i < imax; ++i) range += bc[i].biome.temperatureRange * bc[i].contribution;
			return range + new Vector2(273.15f, 273.15f);
		}
	}

	/// <summary>
	/// Whether a world map texture is still being made.
	/// </summary>

	public bool isGeneratingTexture
	{
		get
		{
			for (int i = 0; i < mMaps.size; ++i) if (!mMaps.buffer[i].done) return true;
			return false;
		}
	}

	void OnEnable ()
	{
		instance = this;
		biomes.Clear();

		foreach (Transform child in transform)
		{
			TerrainBiome b = child.GetComponent<TerrainBiome>();
			if (b != null) biomes.Add(b);
		}

		ProceduralTerrain.sampleFunc = SampleTile;
		TNManager.onSetServerData += OnSetServerData;
		TNManager.onJoinChannel += OnJoinChannel;
		GameChat.onMessage += OnCustomMsg;
		if (TNManager.isConnected) OnSetServerData(null, null);

		// A world the server has generated is generated here too, for its seed
		if (isSeedLocked) Init();
	}

	void OnDisable ()
	{
		if (instance == this) instance = null;
		TNManager.onSetServerData -= OnSetServerData;
		TNManager.onJoinChannel -= OnJoinChannel;
		GameChat.onMessage -= OnCustomMsg;
	}

	/// <summary>
	/// A server whose world has been generated gives its seed.
	/// </summary>

	void OnSetServerData (string path, DataNode node)
	{
		DataNode seed = TNManager.GetServerData("seed");
		if (seed != null) configuration.seed = seed.Get<int>();
	}

	/// <summary>
	/// Generate the world for the configuration's seed, which the server then keeps. A world set up this first time
	/// gets the configuration's NPC factions it lacks, in their order (the first of a world is faction 1).
	/// </summary>

	public void Init ()
	{
		if (TNManager.isConnected && !isSeedLocked)
		{
			Game.SetGlobal("seed", configuration.seed);
			DataNode factions = Game.GetConfig("Factions", true);

			for (int i = 0; i < factions.children.size; ++i)
			{
				DataNode f = factions.children.buffer[i];
				if (GameFaction.Find(f.name) != null) continue;
				DataNode data = new DataNode("Version", Game.version);
				for (int c = 0; c < f.children.size; ++c) data.children.Add(f.children.buffer[c].Clone());
				GameFaction.Create(f.name, false, data);
			}
		}
		int seed = configuration.seed;

		for (int i = 0; i < biomes.size; ++i)
		{
			TerrainBiome b = biomes.buffer[i];
			b.Create(seed + b.seedOffset);
			if (b.localizedBiomes == null) continue;

			for (int l = 0; l < b.localizedBiomes.Length; ++l)
			{
				TerrainBiome lb = b.localizedBiomes[l].biome;
				if (lb != null) lb.Create(seed + lb.seedOffset);
			}
		}
		Clear();
	}

	/// <summary>
	/// Sample the world at the specified position: the height is the ground's, in world units, and 'shore' is the
	/// shore factor (below 0 under water, 1 inland). Altitude, temperature and precipitation are the climate (0 to 1)
	/// that picks the biomes.
	/// </summary>

	public void SampleWorldHeight (double x, double z, out float height, out float shore, out float altitude,
		out float temperature, out float precipitation, out BiomeContributions bc)
	{
		Sample(configuration, x, z, out height, out shore, out altitude, out temperature, out precipitation, out bc);
		height = bc.GetWorldHeight(x, z, height, altitude, shore, relief);
	}

	/// <summary>
	/// Sample the world as its map shows it: the same as SampleWorldHeight, but the height is the continent's
	/// (-1 to 1, above 0 on land).
	/// </summary>

	public void SampleLocalHeight (float x, float z, out float height, out float shore, out float altitude,
		out float temperature, out float precipitation, out BiomeContributions bc)
	{
		Sample(configuration, x, z, out height, out shore, out altitude, out temperature, out precipitation, out bc);
	}

	/// <summary>
	/// The terrain tiles' sampling function (ProceduralTerrain.sampleFunc): height in world units.
	/// </summary>

	void SampleTile (double x, double z, out float height, out float shore, out float temperature,
		out float precipitation, out BiomeContributions bc)
	{
		float altitude;
		SampleWorldHeight(x, z, out height, out shore, out altitude, out temperature, out precipitation, out bc);
	}

	/// <summary>
	/// Sample the terrain's climate at the specified position and pick the biomes that suit it: each biome's
	/// requirements are a point in the climate's space (altitude, temperature and moisture, -1 to 1), and the
	/// nearer the climate is to it, the more the biome contributes, so that biomes blend where their climates meet.
	/// </summary>

	void Sample (WorldTerrain cfg, double x, double z, out float height, out float shore, out float altitude,
		out float temperature, out float precipitation, out BiomeContributions bc)
	{
		cfg.Sample(x, z, out height, out shore, out altitude, out temperature, out precipitation, cfg.size.y / 5000f);
		bc = new BiomeContributions();
		float a = altitude * 2f - 1f;
		float t = temperature * 2f - 1f;
		float m = precipitation * 2f - 1f;

		for (int i = 0; i < biomes.size; ++i)
		{
			TerrainBiome b = biomes.buffer[i];
			float da = b.altitude - a;
			float dt = b.temperature - t;
			float dm = b.moisture - m;
			float d = da * da + dt * dt + dm * dm;
			bc.Add(b, 1f / (d * d + 0.0001f));
		}
		bc.Normalize();
	}

	/// <summary>
	/// Position on the world sphere (radius 1) of the specified world position. The world covers the sphere's
	/// side 4, as the world map shows it.
	/// </summary>

	static public Vector3D ToSpherePos (double x, double z)
	{
		Vector2 size = configuration.size;
		return QuadSphere.UVsToNormal(4, x / size.x + 0.5, z / size.y + 0.5);
	}

	/// <summary>
	/// Forget the world map textures, so that they get made again for the current seed.
	/// </summary>

	public void Clear ()
	{
		// Workers still running for the old textures see a different request and drop their results
		++mRequest;
		for (int i = 0; i < mMaps.size; ++i) Destroy(mMaps.buffer[i].tex);
		mMaps.Clear();
	}

	/// <summary>
	/// World map texture of the specified size, made on worker threads, each filling a band of rows. The texture
	/// is returned at once and filled when done; the callback gets it then, or right away if it was already made.
	/// A texture may also be kept on disk, for worlds whose seed no longer changes.
	/// </summary>

	public Texture2D GetTexture (int width, int height, Action<Texture2D> onFinished = null, bool saveToDisk = false, int threads = 4)
	{
		for (int i = 0; i < mMaps.size; ++i)
		{
			Map m = mMaps.buffer[i];
			if (m.tex.width != width || m.tex.height != height) continue;

			if (onFinished != null)
			{
				if (m.done) onFinished(m.tex);
				else m.onFinished += onFinished;
			}
			return m.tex;
		}

		Map map = new Map();
		map.tex = new Texture2D(width, height, TextureFormat.RGB24, false);
		map.tex.name = configuration.fileName;
		map.onFinished = onFinished;
		mMaps.Add(map);

		string path = saveToDisk ? "Maps/" + configuration.fileName + "_" + width + "x" + height + ".png" : null;
		byte[] bytes = (path != null) ? Tools.ReadFile(path) : null;

		if (bytes != null && map.tex.LoadImage(bytes))
		{
			Finish(map, null);
			return map.tex;
		}

		int request = mRequest;
		WorldTerrain terrain = configuration;
		map.pixels = new Color32[width * height];
		map.remaining = threads;

		for (int t = 0; t < threads; ++t)
		{
			int y0 = height * t / threads;
			int y1 = height * (t + 1) / threads;

			WorkerThread.Create(delegate ()
			{
				Fill(terrain, map.pixels, width, height, y0, y1);
			},
			delegate ()
			{
				if (request == mRequest && --map.remaining == 0) Finish(map, path);
			});
		}
		return map.tex;
	}

	/// <summary>
	/// Fill the map's rows from y0 to y1 (worker thread). The map spans the world, its center in the middle.
	/// </summary>

	void Fill (WorldTerrain terrain, Color32[] pixels, int width, int height, int y0, int y1)
	{
		Vector2 size = terrain.size;
		float h, shore, altitude, temperature, precipitation;
		BiomeContributions bc;

		for (int y = y0; y < y1; ++y)
		{
			double z = ((y + 0.5) / height - 0.5) * size.y;

			for (int x = 0; x < width; ++x)
			{
				double wx = ((x + 0.5) / width - 0.5) * size.x;
				Sample(terrain, wx, z, out h, out shore, out altitude, out temperature, out precipitation, out bc);
				pixels[y * width + x] = GetMapColor(h, bc);
			}
		}
	}

	/// <summary>
	/// Color of the map for the specified height: the sea darkens with depth; land takes its biomes' map colors
	/// (gray without biomes), brightening with altitude.
	/// </summary>

	static Color32 GetMapColor (float height, BiomeContributions bc)
	{
		if (height < 0f) return Color.Lerp(new Color(0.18f, 0.35f, 0.52f), new Color(0.03f, 0.08f, 0.2f), -height);
		Color land = new Color(0.4f, 0.4f, 0.38f);

		if (bc.Count != 0)
		{
			land = Color.clear;
			for (int i = 0, imax = bc.Count; i < imax; ++i) land += bc[i].biome.mapColor * bc[i].contribution;
		}
		land.a = 1f;
		return Color.Lerp(land, Color.white, height);
	}

	/// <summary>
	/// The map's pixels are all there: show them (main thread).
	/// </summary>

	void Finish (Map map, string path)
	{
		if (map.pixels != null)
		{
			map.tex.SetPixels32(map.pixels);
			map.tex.Apply();
			map.pixels = null;
			if (path != null) Tools.WriteFile(path, map.tex.EncodeToPNG(), true);
		}

		map.done = true;
		Action<Texture2D> callback = map.onFinished;
		map.onFinished = null;
		if (callback != null) callback(map.tex);
	}

	/// <summary>
	/// Leave the current instance and return to the open world.
	/// </summary>

	static public void LeaveInstance ()
	{
		if (instanceID == 0) return;
		int id = instanceID;

		instanceID = 0;
		instanceType = InstanceType.Simulation;
		instanceTier = 0;
		instanceQuestLootTier = 0;
		instanceDropLootTier = -1;
		instanceIsFinished = false;
		instanceFailed = false;

		InstancePlayerRecord.DoFinalSync();
		if (TNManager.IsInChannel(id, true)) TNManager.LeaveChannel(id);
		if (TNManager.isConnected) TNManager.SetPlayerData("inst", 0);
		InstancePlayerRecord.OnLeaveInstance();
		if (onLeaveInstance != null) onLeaveInstance();
	}

	/// <summary>
	/// Join the specified instance, leaving the current one first. Its kind and tier are its channel's data.
	/// </summary>

	static void JoinInstance (int id)
	{
		LeaveInstance();
		instanceID = id;
		TNManager.SetPlayerData("inst", id);
		TNManager.JoinChannel(id, true);
	}

	/// <summary>
	/// Once in the instance's channel, take its kind and tier and start tracking the player's statistics there.
	/// </summary>

	void OnJoinChannel (int channelID, bool success, string message)
	{
		if (channelID != instanceID || instanceID == 0) return;

		if (!success)
		{
			LeaveInstance();
			return;
		}

		instanceType = (InstanceType)TNManager.GetChannelData<int>(channelID, "type");
		instanceTier = TNManager.GetChannelData<int>(channelID, "tier");
		InstancePlayerRecord.OnJoinInstance();
	}

	/// <summary>
	/// Invite the specified player to the instance the local player is in.
	/// </summary>

	static public void InvitePlayerToInstance (Player player)
	{
		if (instanceID != 0) GameChat.Send("instInvite", player.name, GameChat.MessageType.Custom);
	}

	/// <summary>
	/// Send the specified player out of the instance the local player hosts.
	/// </summary>

	static public void KickPlayerFromInstance (string playerName)
	{
		if (instanceID != 0 && TNManager.IsHosting(instanceID))
			GameChat.Send("instKick", playerName, GameChat.MessageType.Custom);
	}

	/// <summary>
	/// An invitation to another player's instance (the instance they are in), or a kick from the host of ours.
	/// </summary>

	static void OnCustomMsg (int playerID, string playerName, string pmName, string text, GameChat.MessageType type)
	{
		if (type != GameChat.MessageType.Custom) return;
		Player sender = TNManager.GetPlayer(playerID);
		if (sender == null) return;
		int inst = sender.Get<int>("inst");

		if (text == "instInvite")
		{
			if (inst == 0 || inst == instanceID || UIGameChat.IsIgnoring(sender.name)) return;

			GameWindows.ShowDialog(Localization.Get("InviteInst"), Localization.Format("InstInvite", sender.name),
				delegate () { JoinInstance(inst); }, null);
		}
		else if (text == "instKick")
		{
			if (instanceID != 0 && inst == instanceID && TNManager.GetHost(instanceID) == sender) LeaveInstance();
		}
	}
}

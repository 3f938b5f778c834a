using System;
using UnityEngine;
using TNet;

/// <summary>
/// Generates the world from its seeded configuration and keeps what goes with it: the seed the server's world
/// was generated with, the world map's texture, and the instance the player may be in (a channel of its own,
/// such as a simulation, that the player leaves to return to the open world).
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
		TNManager.onSetServerData += OnSetServerData;
		if (TNManager.isConnected) OnSetServerData(null, null);
	}

	void OnDisable ()
	{
		if (instance == this) instance = null;
		TNManager.onSetServerData -= OnSetServerData;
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
	/// Generate the world for the configuration's seed, which the server then keeps.
	/// </summary>

	public void Init ()
	{
		if (TNManager.isConnected && !isSeedLocked) Game.SetGlobal("seed", configuration.seed);
		Clear();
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

	static void Fill (WorldTerrain terrain, Color32[] pixels, int width, int height, int y0, int y1)
	{
		Vector2 size = terrain.size;

		for (int y = y0; y < y1; ++y)
		{
			double z = ((y + 0.5) / height - 0.5) * size.y;

			for (int x = 0; x < width; ++x)
			{
				double wx = ((x + 0.5) / width - 0.5) * size.x;
				pixels[y * width + x] = GetMapColor(terrain.GetHeight(wx, z));
			}
		}
	}

	/// <summary>
	/// Color of the map for the specified height: the sea darkens with depth, land brightens with altitude.
	/// </summary>

	static Color32 GetMapColor (float height)
	{
		if (height < 0f) return Color.Lerp(new Color(0.18f, 0.35f, 0.52f), new Color(0.03f, 0.08f, 0.2f), -height);
		return Color.Lerp(new Color(0.4f, 0.4f, 0.38f), Color.white, height);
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

		if (TNManager.IsInChannel(id, true)) TNManager.LeaveChannel(id);
		if (onLeaveInstance != null) onLeaveInstance();
	}
}

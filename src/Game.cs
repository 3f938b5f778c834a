using UnityEngine;
using TNet;

/// <summary>
/// Game-wide values and helpers: version, configuration, world scale and gravity, players, server globals,
/// achievements. Attach to an object of the first scene that is kept for the whole session.
/// </summary>

public class Game : MonoBehaviour
{
	/// <summary>
	/// Version of this build: major * 10000 + minor * 100 + build.
	/// </summary>

	public const int version = 10203;

	/// <summary>
	/// Oldest version whose saved worlds and servers this build can still use.
	/// </summary>

	public const int minVersion = 10200;

	/// <summary>
	/// Name of the game, used for its folders.
	/// </summary>

	public new const string name = "Game";

	/// <summary>
	/// Name of the server the player is on, shown to friends.
	/// </summary>

	static public string currentServerName;

	/// <summary>
	/// Whether friends may join the server the player is on.
	/// </summary>

	static public bool allowFriendsToJoin = false;

	/// <summary>
	/// Scene to load instead of the usual one after connecting, if set.
	/// </summary>

	static public string alternateSceneName;

	/// <summary>
	/// Scenic mode hides the player's own vehicle sounds and effects.
	/// </summary>

	static public bool scenicMode = false;

	/// <summary>
	/// Set once the application starts quitting, so objects being destroyed don't touch shared resources.
	/// </summary>

	static public bool isShuttingDown = false;

	/// <summary>
	/// Key sent to the server to claim administrator rights.
	/// </summary>

	static public string adminKey;

	/// <summary>
	/// Web page with information about the server the player joined.
	/// </summary>

	static public string serverInfoURL;

	/// <summary>
	/// Set by the server through the chat.
	/// </summary>

	static public bool shadow = false;

	// One world unit in meters: speeds in units per second are shown as km/h by multiplying them by 10.
	const double mMetersPerUnit = 10.0 / 3.6;

	static DataNode mConfig;

	/// <summary>
	/// The game's configuration (the shipped 'Configuration' resource, with the enabled mods' configurations merged into it).
	/// </summary>

	static public DataNode config
	{
		get
		{
			if (mConfig == null)
			{
				TextAsset ta = Resources.Load<TextAsset>("Configuration");
				if (ta != null) mConfig = DataNode.Read(ta.bytes);
				if (mConfig == null) mConfig = new DataNode("Configuration");
			}
			return mConfig;
		}
	}

	/// <summary>
	/// Section of the configuration with the given name, created empty if requested and missing.
	/// </summary>

	static public DataNode GetConfig (string name, bool createIfMissing = false) { return config.GetChild(name, createIfMissing); }

	/// <summary>
	/// Version as text: "1.2.3", or "1.2" without the build number.
	/// </summary>

	static public string FormatVersion (int ver, bool full = true)
	{
		string s = (ver / 10000) + "." + (ver / 100 % 100);
		return full ? s + "." + (ver % 100) : s;
	}

	/// <summary>
	/// Game time in seconds, the same for everyone connected to the server.
	/// </summary>

	static public double time { get { return TNManager.serverTime * 0.001; } }

	/// <summary>
	/// Direction in which gravity pulls.
	/// </summary>

	static public Vector3 gravityDirection { get { return Physics.gravity.normalized; } }

	/// <summary>
	/// Strength of gravity.
	/// </summary>

	static public float gravityMagnitude { get { return Physics.gravity.magnitude; } }

	/// <summary>
	/// Up is against gravity.
	/// </summary>

	static public Vector3 upDirection { get { return -gravityDirection; } }

	static public float UnitsToMeters (float units) { return (float)(units * mMetersPerUnit); }
	static public double UnitsToMeters (double units) { return units * mMetersPerUnit; }
	static public float MetersToUnits (float meters) { return (float)(meters / mMetersPerUnit); }

	/// <summary>
	/// Account ID of the specified player.
	/// </summary>

	static public ulong GetAccountID (Player p) { return (p != null) ? p.Get<ulong>("account") : 0; }

	/// <summary>
	/// Connected player (the local one included) with the specified account ID, or null.
	/// </summary>

	static public Player GetPlayer (ulong accountID)
	{
		if (accountID == 0) return null;
		if (GetAccountID(TNManager.player) == accountID) return TNManager.player;
		List<Player> list = TNManager.players;
		for (int i = 0; i < list.size; ++i) if (GetAccountID(list.buffer[i]) == accountID) return list.buffer[i];
		return null;
	}

	/// <summary>
	/// Connected player with the account ID written as text, or null.
	/// </summary>

	static public Player GetPlayer (string accountID)
	{
		ulong id;
		return ulong.TryParse(accountID, out id) ? GetPlayer(id) : null;
	}

	/// <summary>
	/// Server-wide value shared by all players.
	/// </summary>

	static public DataNode GetGlobal (string path) { return TNManager.GetServerData(path); }
	static public T GetGlobal<T> (string path, T defaultValue) { return TNManager.GetServerData<T>(path, defaultValue); }

	/// <summary>
	/// Change a server-wide value; null removes it.
	/// </summary>

	static public void SetGlobal (string path, object val) { TNManager.SetServerData(path, val); }

	/// <summary>
	/// First of the local player's quests (kept under "Quests" in the player's data) of the specified type, or null.
	/// </summary>

	static public T GetQuest<T> () where T : class
	{
		DataNode quests = TNManager.GetPlayerData("Quests");

		for (int i = 0; quests != null && i < quests.children.size; ++i)
		{
			T q = quests.children.buffer[i].value as T;
			if (q != null) return q;
		}
		return null;
	}

	/// <summary>
	/// Whether the local player has earned the achievement (kept on this machine).
	/// </summary>

	static public bool HasAchievement (string name) { return PlayerPrefs.GetInt("Achievement " + name, 0) != 0; }

	/// <summary>
	/// Award the achievement (on Steam too, when it is active), show it as earned on the achievement tiles and announce it
	/// in the achievement alert. Returns 'true' if it was not yet earned.
	/// </summary>

	static public bool UnlockAchievement (string name, bool sync = true)
	{
		if (HasAchievement(name)) return false;
		PlayerPrefs.SetInt("Achievement " + name, 1);
		Steam.UnlockAchievement(name, sync);
		UIAchievement.Unlock(name);
		UIAchievementAlert.Show(name);
		return true;
	}

	/// <summary>
	/// Report tampering detected by the caller to the server's log. Returns 'true' so it can end a check.
	/// </summary>

	static public bool MAC (string text)
	{
		TNManager.Log("[Cheat] " + TNManager.playerName + ": " + text);
		return true;
	}

	static string[] mStart = { "Ka", "Ro", "Ve", "Da", "Mi", "Sol", "Tor", "Ash", "Bel", "Cor", "Gri", "Ly", "Nor", "Pe", "Zan" };
	static string[] mMiddle = { "la", "ri", "no", "ve", "ta", "mi", "do", "sa", "ke", "lo" };
	static string[] mEnd = { "n", "ra", "th", "s", "ck", "x", "lla", "rin", "dor", "mas" };

	/// <summary>
	/// Random name, always the same for the same seed.
	/// </summary>

	static public string GenerateRandomName (uint seed) { return GenerateRandomName(new RandomGenerator(seed)); }

	/// <summary>
	/// Random name made with the specified generator (a new unseeded one if null).
	/// </summary>

	static public string GenerateRandomName (RandomGenerator rg)
	{
		if (rg == null) rg = new RandomGenerator();
		string s = mStart[rg.Range(mStart.Length)];
		for (int i = rg.Range(2); i > 0; --i) s += mMiddle[rg.Range(mMiddle.Length)];
		return s + mEnd[rg.Range(mEnd.Length)];
	}

	void OnEnable () { TNManager.onConnect += OnConnect; TNManager.onDisconnect += OnDisconnect; InvokeRepeating("SyncPosition", 1f, 1f); }
	void OnDisable () { TNManager.onConnect -= OnConnect; TNManager.onDisconnect -= OnDisconnect; CancelInvoke("SyncPosition"); }

	/// <summary>
	/// Once a second, the player's data keeps where the player's vehicle is ("pos"): the world map plays on there when the
	/// player comes back, and everyone's player list and map show the player there.
	/// </summary>

	void SyncPosition () { ControllableEntity ent = ControllableEntity.mine; if (ent != null) TNManager.SetPlayerData("pos", ent.truePosition); }

	/// <summary>
	/// Once connected, the player's data tells everyone the player's account (GetAccountID reads it there).
	/// </summary>

	static void OnConnect (bool success, string message) { if (success) TNManager.SetPlayerData("account", MyPlayer.accountID); }

	/// <summary>
	/// Leaving the world (or losing it) takes the player back to the main menu, unless the game is quitting.
	/// </summary>

	static void OnDisconnect () { if (!isShuttingDown) UnityEngine.SceneManagement.SceneManager.LoadScene("Main Menu"); }

	void OnApplicationQuit () { isShuttingDown = true; }
}

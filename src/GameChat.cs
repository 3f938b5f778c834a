using UnityEngine;
using TNet;

/// <summary>
/// Handles the in-game chat both logically and visually.
/// </summary>

public class GameChat : TNBehaviour
{
	static public GameChat instance;

	public const int channelID = 2147483647;

	/// <summary>
	/// Types of available chat messages.
	/// </summary>
	[DoNotObfuscate]
	public enum MessageType
	{
		Local,
		World,
		Global,
		Faction,
		Private,
		Custom,
		CustomLocal,
		Alliance,
	}

	/// <summary>
	/// Function delegate used for chat callbacks.
	/// </summary>

	public delegate void Callback (int playerID, string playerName, string pmName, string text, MessageType type);
	public delegate void ErrorCallback (string playerName);
	public delegate int GetFactionFunc();

	/// <summary>
	/// Get or set the chat message callback.
	/// </summary>

	static internal Callback onMessage;

	/// <summary>
	/// Get or set the error message callback.
	/// </summary>

	static internal ErrorCallback onError;

	[System.NonSerialized] static int mLastSubmit = 0;
	static public bool hideLogMessages = false;
	[System.NonSerialized] static System.Collections.Generic.HashSet<string> mErrors = new System.Collections.Generic.HashSet<string>();

	/// <summary>
	/// Create the chat panel for global communication.
	/// </summary>

	static public void Create ()
	{
		// The world channel was joined with the scene: the chat is made in it
		if (instance == null && TNManager.IsInChannel(channelID)) OnJoinChannel(channelID, true, null);
		else if (instance == null && !TNManager.IsInChannel(channelID) && !TNManager.IsJoiningChannel(channelID))
		{
			// Subscribe to the channel join event
			TNManager.onJoinChannel += OnJoinChannel;
			TNManager.onDisconnect += OnDisconnect;

			// Set the join channel timeout to 3 minutes
			TNManager.SetTimeout(180);

			// Join the main channel
			TNManager.JoinChannel(channelID, true);
		}
	}

	/// <summary>
	/// Response from the server after attempting to join the chat channel.
	/// </summary>

	static void OnJoinChannel (int id, bool success, string msg)
	{
		if (id == channelID && instance == null)
		{
			if (success)
			{
				mLastSubmit = 0;
				TNManager.SetTimeout(10);
				TNManager.Instantiate(id, "OnCreateChat", string.Empty, persistent: true);
				TNManager.onJoinChannel -= OnJoinChannel;
			}
			else if (UIInputWindow.isVisible &&
				mLastSubmit != 0)
			{
				mLastSubmit = 0;
				TNManager.Disconnect();
				UIStatusBar.ShowError(msg, 3f);
			}
			else
			{
				// Create an input windows requesting the password
				UIInputWindow.Show(Localization.Get("serverPassword"),
					Localization.Get("serverProtected"),
					string.Empty,
					delegate (string s, object o)
					{
						// Remember the last submit time
						mLastSubmit = Time.frameCount;

						TNManager.JoinChannel(channelID, null, true, 65535, s, false);
					},
					delegate (string s, object o)
					{
						TNManager.Disconnect();
					},
					null, true);
			}
		}
	}

	/// <summary>
	/// Clean up after disconnecting from the server.
	/// </summary>

	static void OnDisconnect ()
	{
		if (instance)
		{
			Destroy(instance.gameObject);
			instance = null;
		}

		TNManager.onJoinChannel -= OnJoinChannel;
		TNManager.onDisconnect -= OnDisconnect;
	}

	/// <summary>
	/// Incoming chat message.
	/// </summary>

	static void OnChat (Player player, string msg, bool isPrivate)
	{
		if (onMessage != null)
			onMessage(player != null ? player.id : 0, null, null, msg, isPrivate ? MessageType.Private : MessageType.World);
	}

	/// <summary>
	/// Callback function triggered by CreateChat().
	/// </summary>

	[RCC]
	protected static GameObject OnCreateChat (GameObject prefab)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		go.name = "Global";
		go.AddComponent<GameChat>();
		go.AddComponent<GameWind>();
		go.AddComponent<R2C>();
		go.AddComponent<EncounterManager>();
		return go;
	}

	/// <summary>
	/// Keep track of the instance and unsubscribe on destroy.
	/// </summary>

	protected override void Awake ()
	{
		if (instance == null)
		{
			base.Awake();
			instance = this;
			TNManager.onChat += OnChat;
			UnityEngine.Application.logMessageReceived += OnUnityError;
			TNManager.SetPacketHandler(Packet.ForwardTargetNotFound, OnPMFailed);
			DontDestroyOnLoad(gameObject);
		}
		else Destroy(gameObject);
	}

	void OnDestroy ()
	{
		// The handlers are static: a duplicate destroyed in Awake leaves them to the live instance,
		// and an instance OnDisconnect already let go of still takes them off.
		if (instance == this || instance == null)
		{
			TNManager.onChat -= OnChat;
			UnityEngine.Application.logMessageReceived -= OnUnityError;
		}

		if (instance == this)
		{
			instance = null;
			onMessage = null;
			onError = null;
		}
	}

	/// <summary>
	/// PM failure means that the player left or was invalid.
	/// </summary>

	static void OnPMFailed (Packet response, System.IO.BinaryReader reader, System.Net.IPEndPoint source)
	{
		// Log an error message
		ShowError(Localization.Format("Player not found", reader.ReadString()));
	}

	/// <summary>
	/// Make unhandled Unity exceptions show up ingame.
	/// </summary>

	static void OnUnityError (string condition, string stacktrace, LogType type)
	{
		// Ignore warnings and log messages
		if (type == LogType.Warning || type == LogType.Log) return;

		// Ignore some of the usual suspects (yay, Unity!)
		if (condition == "Invalid parameter because it was infinity or nan.") return;
		if (condition.Contains("PhysicsSDK")) return;
		if (condition.Contains("invalid object handle")) return;
		if (condition.Contains("DSP")) return;
		if (condition.Contains("this message is harmless")) return;
		if (condition.Contains("view frustum")) return;
		if (condition.Contains("collision failed")) return;
		if (condition.Contains("P2T")) return;

		if (!string.IsNullOrEmpty(stacktrace) && !mErrors.Contains(stacktrace))
		{
			mErrors.Add(stacktrace);
			string msg = condition + "\n" + stacktrace;

			GameTools.LogFile(msg);

			if (TNManager.isConnected && TNManager.GetServerData<bool>("logErrors", false))
			{
				NotifyAdmins(msg);
			}

			if (!hideLogMessages)
			{
				ShowError(type + ": " + condition);
			}
		}
	}

	/// <summary>
	/// Send some text to the specified type of chat.
	/// </summary>

	static public bool Send (InventoryItem item, MessageType type = MessageType.World) { return Send(item.GetClickableName(), type); }
	static public bool Send (InventoryItem item, string playerName, MessageType type = MessageType.World) { return Send(item.GetClickableName(), playerName, type); }

	static public bool Send (string text, MessageType type = MessageType.World, bool ignoreBeingAlone = false)
	{
		if (type == MessageType.Faction || type == MessageType.Alliance)
		{
			if (MyPlayer.factionID == 0)
			{
				if (onError != null)
					onError(Localization.Get("FacInvite7"));
				return false;
			}
		}

		if (type == MessageType.Global)
		{
			return GameLobby.Send(text);
		}

		int chan = (type == MessageType.Local || type == MessageType.CustomLocal) ? ProceduralTerrain.mainChannel : channelID;

		if (!ignoreBeingAlone && TNManager.GetPlayers(chan).size == 0)
		{
			// Warn the player that they are sending messages to themselvs
			if (onError != null)
				onError(Localization.Get((type == MessageType.Local) ? "No one here" : "No one server"));
		}
		else
		{
			if (type == MessageType.World)
			{
				// World messages are sent as regular server chat
				TNManager.SendChat(text);
				return true;
			}
			else if (instance != null)
			{
				// Non-world messages are routed through this script
				instance.tno.Send("OnMsg", Target.All, text, chan, type);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Send an achievement message.
	/// </summary>

	static public void SendAchievement (string text)
	{
		if (instance != null)
		{
			DataNode node = new DataNode();
			node.AddChild("type", "ach");
			uint faction = MyPlayer.factionID;
			if (faction != 0) node.AddChild("faction", faction);
			node.AddChild("text", NGUIText.StripSymbols(text));
			instance.tno.Send("OnMsg", Target.All, node.ToString(), channelID, MessageType.Custom);
		}
	}

	/// <summary>
	/// Send an alert for the specified faction.
	/// </summary>

	static public void SendAlert (uint factionID, string text)
	{
		if (factionID > 32767 && instance != null)
		{
			DataNode node = new DataNode();
			node.AddChild("type", "alert");
			node.AddChild("faction", factionID);
			node.AddChild("text", NGUIText.StripSymbols(text));
			instance.tno.Send("OnMsg", Target.All, node.ToString(), channelID, MessageType.Custom);
		}
	}

	/// <summary>
	/// Send an optionally localized alert for the specified faction.
	/// </summary>

	static public void SendAlert (uint factionID, string text, bool localized = false, params string[] args)
	{
		if (factionID > 32767 && instance != null)
		{
			DataNode node = new DataNode();
			node.AddChild("type", "alert");
			node.AddChild("faction", factionID);
			node.AddChild("text", NGUIText.StripSymbols(text));
			if (localized) node.AddChild("loc", localized);
			if (args != null && args.Length > 0) node.AddChild("args", args);
			instance.tno.Send("OnMsg", Target.All, node.ToString(), channelID, MessageType.Custom);
		}
	}

	/// <summary>
	/// Turn on shadows.
	/// </summary>

	[RFC] protected void SB ()
	{
		Game.shadow = true;
	}

	/// <summary>
	/// Send a message to the specified person.
	/// </summary>

	static public bool Send (string text, string playerName, MessageType type = MessageType.Private)
	{
		Player target = TNManager.FindPlayer(playerName);

		if (target != null)
		{
			if (type == MessageType.Global || type == MessageType.Private)
			{
				TNManager.SendPM(target, text);
				return true;
			}
			else if (instance != null)
			{
				instance.tno.Send("OnMsg", playerName, text, channelID, type);
				return true;
			}
		}
		else
		{
			int poundIndex = playerName.LastIndexOf(" #");

			if (poundIndex != -1)
			{
				int playerID = 0;

				if (int.TryParse(playerName.Substring(poundIndex + 2), out playerID))
				{
					GameLobby.Send(text, playerID);
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Incoming chat message.
	/// </summary>

	[RFC]
	protected void OnMsg (string text, int channelID, MessageType type)
	{
		if (TNManager.IsInChannel(channelID) && onMessage != null)
		{
			int playerID = TNManager.packetSourceID;
			Player from = TNManager.GetPlayer(playerID);

			// We should only receive this if we are on the same faction (verified by other users, not the server)
			if (type == MessageType.Faction)
			{
				if (from == null) return;

				GameFaction fac = GameFaction.Find(from);
				if (fac == null) return;
				if (fac != MyPlayer.faction) return;
			}
			else if (type == MessageType.Alliance)
			{
				if (from == null) return;

				GameFaction fac = GameFaction.Find(from);
				if (fac == null) return;

				GameFaction myFac = GameFaction.mine;
				if (myFac == null) return;

				if (fac != myFac)
				{
					if (!fac.IsAlliedWith(myFac.uid)) return;
					if (!myFac.IsAlliedWith(fac.uid)) return;
				}
			}

			string playerName = (from != null ? from.name : "Server");
			onMessage(playerID, playerName, playerName, text, type);
		}
	}

	/// <summary>
	/// Show an error message.
	/// </summary>

	static public void ShowError (string msg)
	{
		if (onError != null) onError(msg);
	}

	/// <summary>
	/// Send an error message to the server so that admins can see what's going on.
	/// </summary>

	static internal void NotifyAdmins (string text)
	{
		TNManager.Log(text);

		if (instance != null)
		{
			instance.tno.Send("OnAL", Target.Others, text);
		}
	}

	/// <summary>
	/// Print an error message to the chat window.
	/// </summary>

	[RFC]
	protected void OnAL (string text)
	{
		if (TNManager.isAdmin && onMessage != null)
			onMessage(TNManager.packetSourceID, null, null, text, MessageType.Private);
	}

	/// <summary>
	/// Request a version check.
	/// </summary>

	static public void DoVersionCheck ()
	{
		if (instance != null) instance.tno.Send("OnVC", Target.Others, Game.version);
	}

	/// <summary>
	/// Out of date version response.
	/// </summary>

	[RFC] protected void OnVC (int version)
	{
		if (version > Game.version)
		{
			string msg = Localization.Format("outOfDate",
				Game.FormatVersion(Game.version, false), Game.FormatVersion(version, false));

			if (onMessage != null) onMessage(0, null, null, msg, MessageType.Local);
		}
	}

	/// <summary>
	/// Sent by clients when they find out what version we're at.
	/// </summary>

	[RFC] protected void OnVC2 (int version) { }

	/// <summary>
	/// Rename the remote player with the specified name.
	/// </summary>

	static internal void ChangePlayerName (string name, string newName)
	{
		Player p = TNManager.FindPlayer(name, channelID);
		ChangePlayerName(p, newName);
	}

	/// <summary>
	/// Rename the player.
	/// </summary>

	static internal void ChangePlayerName (Player player, string newName)
	{
		if (TNManager.isAdmin && player != null) instance.tno.Send("ReqCN", player, newName);
	}

	/// <summary>
	/// Rename request received from the game admin.
	/// </summary>

	[RFC]
	protected void ReqCN (string newName)
	{
		if (string.IsNullOrEmpty(newName)) newName = "Player" + System.DateTime.UtcNow.Ticks / 10000L;

		Player from = TNManager.GetPlayer(TNManager.packetSourceID);
		UIGameChat.AddCurrent((from != null ? from.name : "Server") + " renamed you to " + newName + ".", Color.yellow);

		PlayerPrefs.SetString("username", newName);
		TNManager.playerName = newName;
	}
}

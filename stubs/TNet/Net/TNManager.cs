// Stand-in for the networking library's TNManager: the game's connection, talking in-process to the game server stand-in.

using System.IO;
using System.Net;
using System.Reflection;
using UnityEngine;

namespace TNet
{
	/// <summary>
	/// The game's network connection. Connect() joins the game server stand-in (TNServerInstance) running in this
	/// process as the local player; Connect(address) makes a real TCP attempt (TcpProtocol), which reports
	/// onConnect(false, reason) when nothing answers (the stand-in does not play remote worlds).
	/// Delivery, as a real connection to a local server would do it: what needs the server's answer — connecting,
	/// joining and leaving channels, creating objects, chat, exports — is answered on the next frame, from the
	/// update of a hidden "Network Manager" object; RFCs whose target includes the local player run at once, and
	/// data set with SetServerData/SetChannelData/SetPlayerData applies at once. On joining a channel, the level
	/// named, if any, loads, then the channel's objects are created in it through their RCCs, their saved data is
	/// set and their saved RFCs are replayed, and only then onJoinChannel is raised.
	/// </summary>

	public class TNManager : MonoBehaviour
	{
		public delegate void OnConnect (bool success, string message);
		public delegate void OnJoinChannel (int channelID, bool success, string message);
		public delegate void OnLeaveChannel (int channelID);
		public delegate void OnPlayerJoin (int channelID, Player p);
		public delegate void OnPlayerLeave (int channelID, Player p);
		public delegate void OnSetServerData (string path, DataNode node);
		public delegate void OnSetChannelData (Channel ch, string path, DataNode node);
		public delegate void OnSetPlayerData (Player p, string path, DataNode node);
		public delegate void OnChat (Player p, string message, bool isPrivate);
		public delegate void OnPacket (Packet response, BinaryReader reader, IPEndPoint source);

		/// <summary>
		/// Result of a connection attempt.
		/// </summary>

		static public OnConnect onConnect;

		/// <summary>
		/// The connection was closed.
		/// </summary>

		static public System.Action onDisconnect;

		/// <summary>
		/// Result of a channel join, raised once the channel's objects exist and their saved RFCs have run.
		/// </summary>

		static public OnJoinChannel onJoinChannel;

		/// <summary>
		/// A channel was left; its objects are gone.
		/// </summary>

		static public OnLeaveChannel onLeaveChannel;

		/// <summary>
		/// Another player joined one of our channels.
		/// </summary>

		static public OnPlayerJoin onPlayerJoin;

		/// <summary>
		/// Another player left one of our channels.
		/// </summary>

		static public OnPlayerLeave onPlayerLeave;

		/// <summary>
		/// Server data changed.
		/// </summary>

		static public OnSetServerData onSetServerData;

		/// <summary>
		/// Channel data changed.
		/// </summary>

		static public OnSetChannelData onSetChannelData;

		/// <summary>
		/// A player's data changed.
		/// </summary>

		static public OnSetPlayerData onSetPlayerData;

		/// <summary>
		/// Chat message from the server.
		/// </summary>

		static public OnChat onChat;

		/// <summary>
		/// Called every frame by the network manager.
		/// </summary>

		static public System.Action onUpdate;

		static TNManager mInstance;
		static GameClient mClient = new GameClient();
		static Player mPlayer = new Player();
		static bool mConnected = false;
		static bool mConnecting = false;
		static bool mLocal = false;
		static List<Channel> mChannels = new List<Channel>();
		static List<int> mJoining = new List<int>();
		static List<System.Action> mQueue = new List<System.Action>();
		static System.Collections.Generic.Dictionary<Packet, OnPacket> mHandlers = new System.Collections.Generic.Dictionary<Packet, OnPacket>();
		static System.Collections.Generic.Dictionary<string, MethodInfo> mRCCs;
		static System.Collections.Generic.Dictionary<int, MethodInfo> mRCCIDs;
		static IPEndPoint mFallback;
		static int mTimeout = 10;
		static long mConnectStart = 0;
		static float mDisconnectTime = -1f;
		static int mPacketSource = 0;
		static int mLastChannel = 0;
		static Buffer mSend;
		static GameObject mBlank;

		/// <summary>
		/// The connection's client: its protocol, stage and custom transport.
		/// </summary>

		static public GameClient client { get { return mClient; } }

		/// <summary>
		/// Custom transport of the connection.
		/// </summary>

		static public IConnection custom { get { return mClient.custom; } set { mClient.custom = value; } }

		/// <summary>
		/// Remote end point of a TCP connection.
		/// </summary>

		static public IPEndPoint tcpEndPoint { get { return mClient.protocol.tcpEndPoint; } }

		static public bool isConnected { get { return mConnected; } }
		static public bool isTryingToConnect { get { return mConnecting; } }
		static public bool isAdmin { get { return mConnected && mPlayer.isAdmin; } }
		static public bool isJoiningChannel { get { return mJoining.size != 0; } }

		/// <summary>
		/// The local player (also while offline, with ID 0).
		/// </summary>

		static public Player player { get { return mPlayer; } }
		static public int playerID { get { return mPlayer.id; } }
		static public string playerName { get { return mPlayer.name; } set { mPlayer.name = value; } }

		/// <summary>
		/// The local player's data.
		/// </summary>

		static public DataNode playerData { get { if (mPlayer.data == null) mPlayer.data = new DataNode(mPlayer.name); return mPlayer.data; } }

		/// <summary>
		/// Channels the local player is in.
		/// </summary>

		static public List<Channel> channels { get { return mChannels; } }

		/// <summary>
		/// Other players connected to the server.
		/// </summary>

		static public List<Player> players
		{
			get
			{
				List<Player> list = new List<Player>();
				if (!mLocal) return list;
				List<Player> all = TNServerInstance.players;
				for (int i = 0; i < all.size; ++i) if (all.buffer[i] != mPlayer) list.Add(all.buffer[i]);
				return list;
			}
		}

		/// <summary>
		/// Server answers not yet delivered.
		/// </summary>

		static public int incomingQueueSize { get { return mQueue.size; } }

		/// <summary>
		/// Current server time in milliseconds since 1970.
		/// </summary>

		static public long serverTime { get { return (System.DateTime.UtcNow.Ticks - 621355968000000000L) / 10000; } }

		/// <summary>
		/// Milliseconds since the server started.
		/// </summary>

		static public long serverUptime { get { return mLocal ? TNServerInstance.uptime : 0; } }

		/// <summary>
		/// Player who sent the RFC, RCC or chat message being handled.
		/// </summary>

		static public int packetSourceID { get { return mPacketSource; } }
		static public Player packetSourcePlayer { get { return GetPlayer(mPacketSource); } }

		/// <summary>
		/// Channel of the object being created or the RFC being handled.
		/// </summary>

		static public int lastChannelID { get { return mLastChannel; } }

		void Awake () { if (mInstance == null) mInstance = this; }

		/// <summary>
		/// Create the hidden network manager object whose update delivers the server's answers.
		/// </summary>

		static void Wake ()
		{
			if (mInstance != null) return;
			GameObject go = new GameObject("Network Manager");
			DontDestroyOnLoad(go);
			go.AddComponent<TNManager>();
		}

		static void Enqueue (System.Action a)
		{
			mQueue.Add(a);
			Wake();
		}

		#region Connection

		/// <summary>
		/// Connect to the game server stand-in running in this process.
		/// </summary>

		static public void Connect ()
		{
			if (mConnected || mConnecting) return;
			mConnecting = true;

			Enqueue(delegate ()
			{
				if (!mConnecting) return;
				mConnecting = false;

				if (!TNServerInstance.isActive)
				{
					if (onConnect != null) onConnect(false, "No local server is running");
					return;
				}

				TNServerInstance.Connect(mPlayer);
				mConnected = true;
				mLocal = true;
				mClient.stage = TcpProtocol.Stage.Connected;
				if (onConnect != null) onConnect(true, null);
			});
		}

		/// <summary>
		/// Connect to "host:port" (or "host", on the default port 5127).
		/// </summary>

		static public void Connect (string address)
		{
			int colon = address.LastIndexOf(':');
			int port = 5127;
			if (colon != -1 && int.TryParse(address.Substring(colon + 1), out port)) address = address.Substring(0, colon);
			else port = 5127;
			IPEndPoint ep = Tools.ResolveEndPoint(address, port);

			if (ep == null)
			{
				if (onConnect != null) onConnect(false, "Unable to resolve " + address);
			}
			else Connect(ep, null);
		}

		/// <summary>
		/// Connect over TCP to the external address, then to the internal one if that fails.
		/// </summary>

		static public void Connect (IPEndPoint externalIP, IPEndPoint internalIP)
		{
			if (mConnected || mConnecting) return;
			mConnecting = true;
			mFallback = (internalIP != null && !internalIP.Equals(externalIP)) ? internalIP : null;
			mConnectStart = System.DateTime.UtcNow.Ticks / 10000;
			mClient.protocol.name = mPlayer.name;
			mClient.protocol.Connect(externalIP);
			Wake();
		}

		/// <summary>
		/// Time in seconds a connection attempt may take.
		/// </summary>

		static public void SetTimeout (int seconds) { mTimeout = seconds; }

		/// <summary>
		/// Disconnect after the given number of seconds.
		/// </summary>

		static public void Disconnect (float delay)
		{
			if (delay > 0f) mDisconnectTime = Time.time + delay;
			else Disconnect();
		}

		/// <summary>
		/// Leave every channel (destroying their objects) and close the connection.
		/// </summary>

		static public void Disconnect ()
		{
			if (!mConnected && !mConnecting) return;
			bool was = mConnected;
			mConnected = false;
			mConnecting = false;
			mDisconnectTime = -1f;
			mQueue.Clear();
			mJoining.Clear();
			mClient.protocol.Close(false);

			for (int i = mChannels.size; i > 0; )
			{
				Channel ch = mChannels.buffer[--i];
				mChannels.RemoveAt(i);
				DestroyObjects(ch.id);
				if (onLeaveChannel != null) onLeaveChannel(ch.id);
			}

			if (mLocal) TNServerInstance.Disconnect(mPlayer);
			mLocal = false;
			mPlayer.id = 0;
			mPlayer.isAdmin = false;
			if (mPlayer.data != null) mPlayer.data = mPlayer.data.Clone();
			if (was && onDisconnect != null) onDisconnect();
		}

		/// <summary>
		/// Deliver the server's answers, read a TCP connection attempt's packets and call onUpdate.
		/// </summary>

		void Update ()
		{
			if (mInstance != this) return;
			int count = mQueue.size;

			if (count != 0)
			{
				System.Action[] list = new System.Action[count];
				System.Array.Copy(mQueue.buffer, list, count);
				mQueue.RemoveRange(0, count);
				for (int i = 0; i < count; ++i) list[i]();
			}

			Buffer buffer;

			while (mClient.protocol.ReceivePacket(out buffer))
			{
				BinaryReader reader = buffer.BeginReading();
				Packet response = (Packet)reader.ReadByte();

				if (response == Packet.ResponseID && mClient.protocol.VerifyResponseID(response, reader))
				{
					// Something answered, but only the local world is played by the stand-in.
					mClient.protocol.Disconnect();
					ConnectFailed("The remote server cannot be played");
				}
				else if (response == Packet.Error) ConnectFailed(reader.ReadString());
				else if (response == Packet.Disconnect) ConnectFailed("Disconnected");
				buffer.Recycle();
			}

			if (mConnecting && !mLocal && mClient.protocol.stage != TcpProtocol.Stage.NotConnected &&
				System.DateTime.UtcNow.Ticks / 10000 > mConnectStart + mTimeout * 1000L)
			{
				mClient.protocol.Close(false);
				ConnectFailed("Connection timed out");
			}

			if (mDisconnectTime >= 0f && Time.time >= mDisconnectTime) Disconnect();
			if (onUpdate != null) onUpdate();
		}

		static void ConnectFailed (string message)
		{
			if (!mConnecting) return;

			if (mFallback != null)
			{
				IPEndPoint ep = mFallback;
				mFallback = null;
				mClient.protocol.Connect(ep);
				return;
			}
			mConnecting = false;
			if (onConnect != null) onConnect(false, message);
		}

		#endregion
		#region Channels

		/// <summary>
		/// Join a channel, creating it if needed.
		/// </summary>

		static public void JoinChannel (int channelID, bool persistent = false, bool leaveCurrentChannel = false)
		{
			JoinChannel(channelID, null, persistent, 65535, null, leaveCurrentChannel);
		}

		/// <summary>
		/// Join a channel, loading the level first if one is named. A new channel takes the password and player limit given.
		/// </summary>

		static public void JoinChannel (int channelID, string levelName, bool persistent, int playerLimit, string password, bool leaveCurrentChannel)
		{
			if (!mConnected || IsInChannel(channelID) || mJoining.Contains(channelID)) return;
			mJoining.Add(channelID);

			Enqueue(delegate ()
			{
				if (!mJoining.Remove(channelID)) return;
				if (leaveCurrentChannel) for (int i = mChannels.size; i > 0; ) LeaveNow(mChannels.buffer[--i]);

				Channel ch;
				string error = TNServerInstance.JoinChannel(mPlayer, channelID, persistent, password, playerLimit, out ch);

				if (error != null)
				{
					if (onJoinChannel != null) onJoinChannel(channelID, false, error);
					return;
				}

				mChannels.Add(ch);
				// The objects the server holds as the player joins: one the level creates as it loads comes on its own
				TNServerInstance.SavedObject[] objs = ch.objects.ToArray();
				if (!string.IsNullOrEmpty(levelName))
				{
					// The level loads first, so the channel's objects are created in it
					UnityEngine.SceneManagement.SceneManager.LoadScene(levelName);
					UnityEngine.SceneManagement.SceneManager.Finish();
				}

				TNObject[] created = new TNObject[objs.Length];
				for (int i = 0; i < objs.Length; ++i) created[i] = Spawn(ch, objs[i]);
				for (int i = 0; i < objs.Length; ++i) if (created[i] != null) Replay(created[i], objs[i]);
				mLastChannel = channelID;
				if (onJoinChannel != null) onJoinChannel(channelID, true, null);
			});
		}

		/// <summary>
		/// Leave the channel, destroying its objects here.
		/// </summary>

		static public void LeaveChannel (int channelID)
		{
			Channel ch = GetChannel(channelID);
			if (ch != null) Enqueue(delegate () { if (mChannels.Contains(ch)) LeaveNow(ch); });
		}

		static void LeaveNow (Channel ch)
		{
			mChannels.Remove(ch);
			DestroyObjects(ch.id);
			TNServerInstance.LeaveChannel(mPlayer, ch);
			if (onLeaveChannel != null) onLeaveChannel(ch.id);
		}

		static void DestroyObjects (int channelID)
		{
			TNObject[] list = TNObject.GetAll();

			for (int i = 0; i < list.Length; ++i)
			{
				if (list[i].channelID != channelID) continue;
				list[i].Unregister();
				Object.Destroy(list[i].gameObject);
			}
		}

		/// <summary>
		/// Whether the local player is in the channel (or, with 'orJoining', on its way in).
		/// </summary>

		static public bool IsInChannel (int channelID, bool orJoining = false)
		{
			return GetChannel(channelID) != null || (orJoining && mJoining.Contains(channelID));
		}

		static public bool IsJoiningChannel (int channelID) { return mJoining.Contains(channelID); }

		/// <summary>
		/// One of the channels the local player is in, or null.
		/// </summary>

		static public Channel GetChannel (int channelID)
		{
			for (int i = 0; i < mChannels.size; ++i) if (mChannels.buffer[i].id == channelID) return mChannels.buffer[i];
			return null;
		}

		static public Player GetHost (int channelID) { Channel ch = GetChannel(channelID); return (ch != null) ? ch.host : null; }
		static public bool IsHosting (int channelID) { return mConnected && GetHost(channelID) == mPlayer; }

		/// <summary>
		/// Hand the hosting of the channel to another player in it (only the host can).
		/// </summary>

		static public void SetHost (int channelID, Player p)
		{
			Channel ch = GetChannel(channelID);
			if (ch != null && ch.host == mPlayer && ch.members.Contains(p)) ch.host = p;
		}

		/// <summary>
		/// Other players in the channel.
		/// </summary>

		static public List<Player> GetPlayers (int channelID)
		{
			Channel ch = GetChannel(channelID);
			return (ch != null) ? ch.players : new List<Player>();
		}

		/// <summary>
		/// A connected player by ID (the local player included).
		/// </summary>

		static public Player GetPlayer (int id)
		{
			if (id == mPlayer.id) return mPlayer;
			if (!mLocal) return null;
			List<Player> all = TNServerInstance.players;
			for (int i = 0; i < all.size; ++i) if (all.buffer[i].id == id) return all.buffer[i];
			return null;
		}

		/// <summary>
		/// A connected player by name.
		/// </summary>

		static public Player FindPlayer (string name)
		{
			if (mPlayer.name == name) return mPlayer;
			if (!mLocal) return null;
			List<Player> all = TNServerInstance.players;
			for (int i = 0; i < all.size; ++i) if (all.buffer[i].name == name) return all.buffer[i];
			return null;
		}

		/// <summary>
		/// A player in the channel by name.
		/// </summary>

		static public Player FindPlayer (string name, int channelID)
		{
			Channel ch = GetChannel(channelID);
			if (ch == null) return null;
			for (int i = 0; i < ch.members.size; ++i) if (ch.members.buffer[i].name == name) return ch.members.buffer[i];
			return null;
		}

		static public bool IsPlayerInChannel (int playerID, int channelID)
		{
			Channel ch = GetChannel(channelID);
			if (ch == null) return false;
			for (int i = 0; i < ch.members.size; ++i) if (ch.members.buffer[i].id == playerID) return true;
			return false;
		}

		#endregion
		#region Data

		static public DataNode GetServerData (string path) { return mLocal ? TNServerInstance.serverData.GetHierarchy(path) : null; }
		static public T GetServerData<T> (string path) { return mLocal ? TNServerInstance.serverData.GetHierarchy<T>(path) : default(T); }
		static public T GetServerData<T> (string path, T defaultValue) { return mLocal ? TNServerInstance.serverData.GetHierarchy<T>(path, defaultValue) : defaultValue; }

		/// <summary>
		/// Set a server value (null removes it).
		/// </summary>

		static public void SetServerData (string path, object val)
		{
			if (!mLocal) return;
			TNServerInstance.serverData.SetHierarchy(path, val);
			if (onSetServerData != null) onSetServerData(path, TNServerInstance.serverData.GetHierarchy(path));
		}

		/// <summary>
		/// Replace the server's node of the same name.
		/// </summary>

		static public void SetServerData (DataNode node)
		{
			if (!mLocal) return;
			TNServerInstance.serverData.RemoveChild(node.name);
			TNServerInstance.serverData.children.Add(node.Clone());
			if (onSetServerData != null) onSetServerData(node.name, node);
		}

		static public T GetChannelData<T> (int channelID, string path) { Channel ch = GetChannel(channelID); return (ch != null) ? ch.Get<T>(path) : default(T); }
		static public T GetChannelData<T> (int channelID, string path, T defaultValue) { Channel ch = GetChannel(channelID); return (ch != null) ? ch.Get<T>(path, defaultValue) : defaultValue; }

		/// <summary>
		/// Set a value of a channel the local player is in.
		/// </summary>

		static public void SetChannelData (int channelID, string path, object val)
		{
			Channel ch = GetChannel(channelID);
			if (ch == null) return;
			ch.data.SetHierarchy(path, val);
			if (onSetChannelData != null) onSetChannelData(ch, path, ch.data.GetHierarchy(path));
		}

		static public DataNode GetPlayerData (string path) { return playerData.GetHierarchy(path); }
		static public T GetPlayerData<T> (string path) { return mPlayer.Get<T>(path); }
		static public T GetPlayerData<T> (string path, T defaultValue) { return mPlayer.Get<T>(path, defaultValue); }

		/// <summary>
		/// Set a value of the local player's data, which the server keeps under the player's name.
		/// </summary>

		static public void SetPlayerData (string path, object val)
		{
			mPlayer.Set(path, val);
			if (onSetPlayerData != null) onSetPlayerData(mPlayer, path, mPlayer.data.GetHierarchy(path));
		}

		/// <summary>
		/// Make the local player an admin. An admin adds the key to the server's admin list; anyone else becomes
		/// an admin if the key is on it.
		/// </summary>

		static public void SetAdmin (string key)
		{
			if (!mLocal) return;
			DataNode admins = TNServerInstance.admins;
			if (mPlayer.isAdmin) { if (admins.GetChild(key) == null) admins.AddChild(key); }
			else if (admins.GetChild(key) != null) mPlayer.isAdmin = true;
		}

		/// <summary>
		/// Write a line to the server's log.
		/// </summary>

		static public void Log (string text) { Debug.Log("[Server] " + text); }

		#endregion
		#region Messages

		/// <summary>
		/// Handler for a packet the server sends back.
		/// </summary>

		static public void SetPacketHandler (Packet packet, OnPacket handler) { mHandlers[packet] = handler; }

		/// <summary>
		/// Chat to everyone on the server.
		/// </summary>

		static public void SendChat (string text)
		{
			if (!mLocal) return;
			Player from = mPlayer;
			Enqueue(delegate () { Chat(from, text, false); });
		}

		/// <summary>
		/// Private message. A player who is not on the server gets ForwardTargetNotFound back with the name.
		/// </summary>

		static public void SendPM (Player target, string text)
		{
			if (!mLocal) return;
			Player from = mPlayer;

			if (target == mPlayer) Enqueue(delegate () { Chat(from, text, true); });
			else Enqueue(delegate ()
			{
				OnPacket handler;
				if (!mHandlers.TryGetValue(Packet.ForwardTargetNotFound, out handler)) return;
				Buffer b = Buffer.Create();
				b.BeginWriting(false).Write(target != null ? target.name : "");
				handler(Packet.ForwardTargetNotFound, b.BeginReading(), null);
				b.Recycle();
			});
		}

		static void Chat (Player from, string text, bool isPrivate)
		{
			mPacketSource = from.id;
			if (onChat != null) onChat(from, text, isPrivate);
		}

		/// <summary>
		/// Begin a request to the server. Finish it with EndSend().
		/// </summary>

		static public BinaryWriter BeginSend (Packet type)
		{
			mSend = Buffer.Create();
			return mSend.BeginPacket(type);
		}

		/// <summary>
		/// Send the request begun with BeginSend() to the server.
		/// </summary>

		static public void EndSend ()
		{
			mSend.EndPacket();
			BinaryReader reader = mSend.BeginReading();
			reader.ReadInt32();
			Packet request = (Packet)reader.ReadByte();
			if (mLocal) TNServerInstance.OnRequest(mPlayer, request, reader);
			mSend.Recycle();
			mSend = null;
		}

		#endregion
		#region Objects

		/// <summary>
		/// Create an object in the channel through the RCC of that name.
		/// </summary>

		static public void Instantiate (int channelID, string funcName, string path, bool persistent, params object[] objs)
		{
			Instantiate(channelID, 0, funcName, path, persistent, objs);
		}

		/// <summary>
		/// Create an object in the channel through the RCC with that ID (or, for ID 0, that name). The RCC gets the
		/// prefab loaded from 'path' (a blank object with a TNObject if there is no path) followed by the arguments.
		/// Offline, it is created at once; in a channel not joined, a persistent one waits on the server for its joining.
		/// </summary>

		static public void Instantiate (int channelID, int rccID, string funcName, string path, bool persistent, params object[] objs)
		{
			if (objs == null) objs = new object[0];

			if (!mConnected)
			{
				TNServerInstance.SavedObject local = new TNServerInstance.SavedObject { rccID = rccID, rcc = funcName, prefab = path, args = objs };
				Spawn(null, local);
				return;
			}

			Channel ch = GetChannel(channelID);

			if (ch == null)
			{
				// A channel not joined keeps a persistent object on the server (opened for it): it is made for whoever joins
				if (persistent) TNServerInstance.CreateObject(TNServerInstance.OpenChannel(channelID), 0, rccID, funcName, path, true, TNServerInstance.Snapshot(objs));
				else Debug.LogWarning("Not in channel " + channelID + ": can't create " + funcName);
				return;
			}

			TNServerInstance.SavedObject obj = TNServerInstance.CreateObject(ch, mPlayer.id, rccID, funcName, path, persistent, TNServerInstance.Snapshot(objs));
			Enqueue(delegate () { if (mChannels.Contains(ch)) Spawn(ch, obj); });
		}

		/// <summary>
		/// Export the objects as RCC nodes (see TNServerInstance.Export), handed to the callback on the next frame.
		/// </summary>

		static public void ExportObjects (List<TNObject> list, System.Action<DataNode> callback)
		{
			DataNode node = new DataNode("Export");

			for (int i = 0; i < list.size; ++i)
			{
				TNServerInstance.SavedObject obj = mLocal ? TNServerInstance.FindObject(list.buffer[i].channelID, list.buffer[i].uid) : null;
				if (obj != null) node.children.Add(TNServerInstance.Export(obj));
			}
			Enqueue(delegate () { callback(node); });
		}

		/// <summary>
		/// Create the exported objects in the channel, with their saved RFCs.
		/// </summary>

		static public void ImportObjects (int channelID, DataNode data)
		{
			Channel ch = GetChannel(channelID);
			if (ch == null || data == null) return;

			for (int i = 0; i < data.children.size; ++i)
			{
				TNServerInstance.SavedObject obj = TNServerInstance.Import(ch, data.children.buffer[i], mPlayer.id);
				Enqueue(delegate () { if (!mChannels.Contains(ch)) return; TNObject tno = Spawn(ch, obj); if (tno != null) Replay(tno, obj); });
			}
		}

		/// <summary>
		/// Prefab given to RCCs called without a prefab path: an inactive object holding only a TNObject.
		/// </summary>

		static GameObject blankPrefab
		{
			get
			{
				if (mBlank == null)
				{
					mBlank = new GameObject("Network Object");
					mBlank.AddComponent<TNObject>();
					mBlank.SetActive(false);
					DontDestroyOnLoad(mBlank);
				}
				return mBlank;
			}
		}

		/// <summary>
		/// Create an object through its RCC and give it its network identity and saved data.
		/// </summary>

		static TNObject Spawn (Channel ch, TNServerInstance.SavedObject obj)
		{
			MethodInfo mi = FindRCC(obj.rccID, obj.rcc);

			if (mi == null)
			{
				Debug.LogError("RCC not found: " + (obj.rccID != 0 ? obj.rccID.ToString() : obj.rcc));
				return null;
			}

			object[] args = new object[obj.args.Length + 1];
			args[0] = string.IsNullOrEmpty(obj.prefab) ? blankPrefab : UnityTools.LoadPrefab(obj.prefab);
			System.Array.Copy(obj.args, 0, args, 1, obj.args.Length);
			mLastChannel = (ch != null) ? ch.id : 0;
			mPacketSource = obj.ownerID;
			GameObject go = new CachedFunc { mi = mi }.Execute(args) as GameObject;
			if (go == null || ch == null) return null;

			TNObject tno = go.GetComponent<TNObject>();
			if (tno == null) tno = go.AddComponent<TNObject>();
			tno.Register(obj.uid, ch.id, obj.ownerID);

			if (obj.data != null)
			{
				tno.dataNode = obj.data.Clone();
				if (tno.onDataChanged != null) tno.onDataChanged(tno.dataNode);
			}
			return tno;
		}

		static void Replay (TNObject tno, TNServerInstance.SavedObject obj)
		{
			for (int i = 0; i < obj.rfcs.size && !tno.hasBeenDestroyed; ++i)
			{
				TNServerInstance.SavedRFC r = obj.rfcs.buffer[i];
				tno.Execute(r.id, r.name, r.args, obj.ownerID);
			}
		}

		/// <summary>
		/// Find a static [RCC] function of any loaded assembly by ID, or by name for ID 0.
		/// </summary>

		static internal MethodInfo FindRCC (int id, string name)
		{
			MethodInfo mi = null;

			for (int pass = 0; pass < 2; ++pass)
			{
				if (mRCCs == null || pass == 1) CollectRCCs();
				if (id != 0 ? mRCCIDs.TryGetValue(id, out mi) : (name != null && mRCCs.TryGetValue(name, out mi))) return mi;
			}
			return null;
		}

		static void CollectRCCs ()
		{
			mRCCs = new System.Collections.Generic.Dictionary<string, MethodInfo>();
			mRCCIDs = new System.Collections.Generic.Dictionary<int, MethodInfo>();
			Assembly mine = typeof(RCCAttribute).Assembly;

			foreach (Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				if (asm != mine && !References(asm, mine)) continue;
				System.Type[] types;
				try { types = asm.GetTypes(); }
				catch (ReflectionTypeLoadException ex) { types = ex.Types; }

				foreach (System.Type t in types)
				{
					if (t == null) continue;

					foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						RCCAttribute rcc = (RCCAttribute)System.Attribute.GetCustomAttribute(m, typeof(RCCAttribute));
						if (rcc == null) continue;
						mRCCs[m.Name] = m;
						if (rcc.id != 0) mRCCIDs[rcc.id] = m;
					}
				}
			}
		}

		static bool References (Assembly asm, Assembly target)
		{
			foreach (AssemblyName an in asm.GetReferencedAssemblies()) if (an.Name == target.GetName().Name) return true;
			return false;
		}

		internal static void SetSource (int playerID, int channelID) { mPacketSource = playerID; mLastChannel = channelID; }

		#endregion
	}

	/// <summary>
	/// The connection behind TNManager: its TCP protocol, stage and custom transport.
	/// </summary>

	public class GameClient
	{
		/// <summary>
		/// TCP protocol used for connecting to an address.
		/// </summary>

		public TcpProtocol protocol = new TcpProtocol();

		/// <summary>
		/// Connection stage.
		/// </summary>

		public TcpProtocol.Stage stage { get { return protocol.stage; } set { protocol.stage = value; } }

		/// <summary>
		/// Custom transport used instead of the socket.
		/// </summary>

		public IConnection custom { get { return protocol.custom; } set { protocol.custom = value; } }

		/// <summary>
		/// Ask the server to check that its value at 'name' is 'val'. A player whose client claims a setting the
		/// server does not have is disconnected.
		/// </summary>

		public void Validate (string name, object val)
		{
			if (!TNManager.isConnected) return;
			DataNode node = TNManager.GetServerData(name);

			if (!Equals(node != null ? node.value : null, val))
			{
				TNManager.Log(TNManager.playerName + " failed the '" + name + "' check");
				TNManager.Disconnect();
			}
		}
	}
}

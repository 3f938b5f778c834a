// Stand-in for the networking library's TNServerInstance: the game server stand-in, an in-process world server that keeps its world in a file.

using System.IO;

namespace TNet
{
	/// <summary>
	/// The game server stand-in. It runs in the game's own process: TNManager.Connect() joins it as the local player
	/// and talks to it through plain calls, no socket. It keeps the server data, each player's data (by name), the
	/// channels with their data and password, the objects created in them and their saved RFCs. Stop() writes all
	/// of it (persistent channels only) to the world file in the root directory as a binary DataNode; the next
	/// Start() with that file reads it back, so a world hosted, left and hosted again comes back as it was.
	/// Started with a port, it accepts remote players through AddPlayer (such as peer-to-peer links); it does not
	/// serve them, as the game server itself is not rebuilt, and it maps no router port.
	/// </summary>

	static public class TNServerInstance
	{
		/// <summary>
		/// A remote function call the server keeps for players joining later.
		/// </summary>

		internal class SavedRFC
		{
			public string name;
			public int id;
			public object[] args;
		}

		/// <summary>
		/// An object created with an RCC, as the server keeps it.
		/// </summary>

		internal class SavedObject
		{
			public uint uid;
			public int ownerID;
			public string rcc;
			public int rccID;
			public string prefab;
			public bool persistent;
			public object[] args;
			public DataNode data;
			public List<SavedRFC> rfcs = new List<SavedRFC>();
		}

		static string mRoot = "";
		static string mFile;
		static int mPort = 0;
		static bool mActive = false;
		static long mStartTime = 0;
		// IDs up to 32767 belong to the objects placed in scenes; the objects created at run time are numbered above them
		const uint mLastStaticUID = 32767;
		static uint mNextUID = mLastStaticUID;
		static int mNextPlayerID = 0;
		static System.Collections.Generic.Dictionary<int, Channel> mChannels = new System.Collections.Generic.Dictionary<int, Channel>();
		static List<TcpProtocol> mRemote = new List<TcpProtocol>();

		static internal DataNode serverData = new DataNode("Server");
		static internal DataNode savedPlayers = new DataNode("Players");
		static internal DataNode admins = new DataNode("Admins");
		static internal List<Player> players = new List<Player>();

		/// <summary>
		/// Whether the server is running.
		/// </summary>

		static public bool isActive { get { return mActive; } }

		/// <summary>
		/// Whether the server runs in this process (the stand-in always does while it is active).
		/// </summary>

		static public bool isLocal { get { return mActive; } }

		/// <summary>
		/// Whether the server was started with a port and accepts remote players.
		/// </summary>

		static public bool isListening { get { return mActive && mPort > 0; } }

		/// <summary>
		/// Milliseconds since the server started.
		/// </summary>

		static internal long uptime { get { return mActive ? System.DateTime.UtcNow.Ticks / 10000 - mStartTime : 0; } }

		/// <summary>
		/// Folder the world file is kept in.
		/// </summary>

		static public void SetRootDirectory (string path) { mRoot = path; }

		/// <summary>
		/// Start a world without a port, loading it from the file in the root directory if it exists. Returns false
		/// if that file can't be read.
		/// </summary>

		static public bool Start (string fileName) { return Start(0, 0, fileName, false); }

		/// <summary>
		/// Start a world on a port, loading it from the file in the root directory if it exists. There is no UDP
		/// and no router port mapping here, so the UDP port and 'openPort' have no effect.
		/// </summary>

		static public bool Start (int tcpPort, int udpPort, string fileName, bool openPort)
		{
			Stop();
			mNextPlayerID = 0; // a server started again gives out the same IDs, from the first
			mPort = tcpPort;
			mFile = string.IsNullOrEmpty(fileName) ? null : Path.Combine(mRoot, fileName);
			mStartTime = System.DateTime.UtcNow.Ticks / 10000;
			if (mFile != null && File.Exists(mFile))
			{
				DataNode root = DataNode.Read(mFile);
				if (root == null) return false;
				Load(root);
			}
			mActive = true;
			return true;
		}

		/// <summary>
		/// Stop the server: the local player is disconnected and the world is written to its file.
		/// </summary>

		static public void Stop ()
		{
			if (!mActive) return;
			mActive = false;
			TNManager.Disconnect();
			for (int i = 0; i < mRemote.size; ++i) mRemote.buffer[i].Close(false);
			mRemote.Clear();
			if (mFile != null) Save().Write(mFile, DataNode.SaveType.Binary);
			mPort = 0;
			mChannels.Clear();
			players.Clear();
			serverData = new DataNode("Server");
			savedPlayers = new DataNode("Players");
			admins = new DataNode("Admins");
			mNextUID = mLastStaticUID;
		}

		/// <summary>
		/// Accept a remote player arriving through a custom connection. Returns the protocol its data goes to.
		/// </summary>

		static public TcpProtocol AddPlayer (IConnection conn)
		{
			if (!isListening) return null;
			TcpProtocol tc = new TcpProtocol();
			tc.custom = conn;
			tc.stage = TcpProtocol.Stage.Verifying;
			lock (mRemote) mRemote.Add(tc);
			return tc;
		}

		/// <summary>
		/// The local player connects: it gets an ID, the data saved under its name (or keeps its own, saved from now on)
		/// and admin rights over its own world.
		/// </summary>

		static internal void Connect (Player p)
		{
			p.id = ++mNextPlayerID;
			DataNode saved = savedPlayers.GetChild(p.name);

			if (saved != null) p.data = saved;
			else
			{
				p.data = (p.data != null) ? p.data : new DataNode();
				savedPlayers.children.Add(p.data);
			}
			p.data.name = p.name;
			p.isAdmin = true;
			players.Add(p);
		}

		/// <summary>
		/// A player leaves the server, leaving every channel it is in.
		/// </summary>

		static internal void Disconnect (Player p)
		{
			foreach (Channel ch in new System.Collections.Generic.List<Channel>(mChannels.Values))
				if (ch.members.Contains(p)) LeaveChannel(p, ch);
			players.Remove(p);
		}

		/// <summary>
		/// Find an open channel.
		/// </summary>

		static internal Channel GetChannel (int id)
		{
			Channel ch;
			return mChannels.TryGetValue(id, out ch) ? ch : null;
		}

		/// <summary>
		/// The channel, opened (persistent) if it isn't.
		/// </summary>

		static internal Channel OpenChannel (int id)
		{
			Channel ch = GetChannel(id);
			if (ch == null) mChannels[id] = ch = new Channel { id = id, persistent = true };
			return ch;
		}

		/// <summary>
		/// A player joins a channel, opening it if needed. Returns an error message, or null on success.
		/// </summary>

		static internal string JoinChannel (Player p, int id, bool persistent, string password, int playerLimit, out Channel ch)
		{
			ch = GetChannel(id);

			if (ch == null)
			{
				ch = new Channel();
				ch.id = id;
				ch.password = password ?? "";
				ch.playerLimit = playerLimit;
				mChannels[id] = ch;
			}
			else if (!string.IsNullOrEmpty(ch.password) && ch.password != password) return "Wrong password";
			else if (ch.members.size >= ch.playerLimit) return "The channel is full";

			if (persistent) ch.persistent = true;

			if (!ch.members.Contains(p))
			{
				ch.members.Add(p);

				if (ch.host == null)
				{
					ch.host = p;
					for (int i = 0; i < ch.objects.size; ++i)
						if (ch.objects.buffer[i].ownerID == 0) ch.objects.buffer[i].ownerID = p.id;
				}
			}
			return null;
		}

		/// <summary>
		/// A player leaves a channel. Its temporary objects go, the others pass to the next host, and a
		/// channel that is not persistent closes with its last player.
		/// </summary>

		static internal void LeaveChannel (Player p, Channel ch)
		{
			ch.members.Remove(p);
			if (ch.host == p) ch.host = (ch.members.size > 0) ? ch.members.buffer[0] : null;
			int newOwner = (ch.host != null) ? ch.host.id : 0;

			for (int i = ch.objects.size; i > 0; )
			{
				SavedObject obj = ch.objects.buffer[--i];
				if (obj.ownerID != p.id) continue;
				if (obj.persistent) obj.ownerID = newOwner;
				else ch.objects.RemoveAt(i);
			}

			if (ch.members.size == 0 && !ch.persistent) mChannels.Remove(ch.id);
		}

		/// <summary>
		/// Record a new object created in the channel.
		/// </summary>

		static internal SavedObject CreateObject (Channel ch, int ownerID, int rccID, string rcc, string prefab, bool persistent, object[] args)
		{
			SavedObject obj = new SavedObject();
			obj.uid = ++mNextUID;
			obj.ownerID = ownerID;
			obj.rccID = rccID;
			obj.rcc = rcc;
			obj.prefab = prefab;
			obj.persistent = persistent;
			obj.args = args;
			ch.objects.Add(obj);
			return obj;
		}

		/// <summary>
		/// Find an object of the channel.
		/// </summary>

		static internal SavedObject FindObject (int channelID, uint uid)
		{
			Channel ch = GetChannel(channelID);
			if (ch == null) return null;
			for (int i = 0; i < ch.objects.size; ++i)
				if (ch.objects.buffer[i].uid == uid) return ch.objects.buffer[i];
			return null;
		}

		/// <summary>
		/// Forget an object and its saved RFCs.
		/// </summary>

		static internal void DestroyObject (int channelID, uint uid)
		{
			SavedObject obj = FindObject(channelID, uid);
			if (obj != null) GetChannel(channelID).objects.Remove(obj);
		}

		/// <summary>
		/// Move an object and its saved RFCs into another channel.
		/// </summary>

		static internal void TransferObject (int channelID, int newChannelID, uint uid)
		{
			SavedObject obj = FindObject(channelID, uid);
			Channel ch = GetChannel(newChannelID);
			if (obj == null || ch == null) return;
			GetChannel(channelID).objects.Remove(obj);
			ch.objects.Add(obj);
		}

		/// <summary>
		/// Keep a call for players joining later, replacing an earlier call of the same function.
		/// </summary>

		static internal void SaveRFC (int channelID, uint uid, int id, string name, object[] args)
		{
			SavedObject obj = FindObject(channelID, uid);
			if (obj == null) return;
			RemoveSavedRFC(obj, id, name);
			obj.rfcs.Add(new SavedRFC { id = id, name = name, args = Snapshot(args) });
		}

		/// <summary>
		/// Copies of the arguments as the server receives them (as DataNode.Clone copies a value), so later changes
		/// the game makes to the objects it passed are not seen here.
		/// </summary>

		static internal object[] Snapshot (object[] args)
		{
			object[] copy = new object[args.Length];
			for (int i = 0; i < args.Length; ++i) copy[i] = new DataNode(null, args[i]).Clone().value;
			return copy;
		}

		/// <summary>
		/// Forget the saved call of the function.
		/// </summary>

		static internal void RemoveSavedRFC (SavedObject obj, int id, string name)
		{
			for (int i = obj.rfcs.size; i > 0; )
			{
				SavedRFC r = obj.rfcs.buffer[--i];
				if (id != 0 ? r.id == id : r.name == name) obj.rfcs.RemoveAt(i);
			}
		}

		/// <summary>
		/// A player's request sent with TNManager.BeginSend/EndSend.
		/// </summary>

		static internal void OnRequest (Player p, Packet request, BinaryReader reader)
		{
			if (request == Packet.RequestSetPassword && p.isAdmin)
			{
				Channel ch = GetChannel(reader.ReadInt32());
				string pass = reader.ReadString();
				if (ch != null) ch.password = pass;
			}
			else if (request == Packet.RequestSetName) p.name = reader.ReadString();
		}

		/// <summary>
		/// Write an object as an RCC node: the function's name (or ID) as its value, the prefab, the arguments
		/// under "Args" named after the function's parameters, and the saved RFCs under "RFCs".
		/// </summary>

		static internal DataNode Export (SavedObject obj)
		{
			DataNode node = new DataNode("RCC", obj.rccID != 0 ? (object)obj.rccID : obj.rcc);
			node.AddChild("prefab", obj.prefab);
			System.Reflection.MethodInfo mi = TNManager.FindRCC(obj.rccID, obj.rcc);
			System.Reflection.ParameterInfo[] pis = (mi != null) ? mi.GetParameters() : null;
			WriteArgs(node.AddChild("Args"), obj.args, pis, 1);
			DataNode rfcs = node.AddChild("RFCs");

			for (int i = 0; i < obj.rfcs.size; ++i)
			{
				SavedRFC r = obj.rfcs.buffer[i];
				DataNode rn = rfcs.AddChild("RFC", r.id != 0 ? (object)(byte)r.id : r.name);
				TNObject tno = TNObject.Find(obj.uid);
				CachedFunc f = (tno == null) ? null : (r.id != 0 ? tno.FindFunction((byte)r.id) : tno.FindFunction(r.name));
				WriteArgs(rn, r.args, (f != null) ? f.mi.GetParameters() : null, 0);
			}
			return node;
		}

		static void WriteArgs (DataNode node, object[] args, System.Reflection.ParameterInfo[] pis, int offset)
		{
			for (int i = 0; i < args.Length; ++i)
				node.AddChild((pis != null && i + offset < pis.Length) ? pis[i + offset].Name : "Arg", args[i]);
		}

		/// <summary>
		/// Record an object from an RCC node written by Export.
		/// </summary>

		static internal SavedObject Import (Channel ch, DataNode node, int ownerID)
		{
			DataNode args = node.GetChild("Args");
			object[] list = new object[(args != null) ? args.children.size : 0];
			for (int i = 0; i < list.Length; ++i) list[i] = args.children.buffer[i].value;
			SavedObject obj = CreateObject(ch, ownerID, (node.value is int) ? (int)node.value : 0, node.value as string,
				node.GetChild<string>("prefab"), true, Snapshot(list));
			DataNode rfcs = node.GetChild("RFCs");

			if (rfcs != null)
			{
				for (int i = 0; i < rfcs.children.size; ++i)
				{
					DataNode rn = rfcs.children.buffer[i];
					object[] ra = new object[rn.children.size];
					for (int b = 0; b < ra.Length; ++b) ra[b] = rn.children.buffer[b].value;
					obj.rfcs.Add(new SavedRFC { id = (rn.value is string) ? 0 : System.Convert.ToInt32(rn.value), name = rn.value as string, args = Snapshot(ra) });
				}
			}
			return obj;
		}

		/// <summary>
		/// The world as a DataNode.
		/// </summary>

		static DataNode Save ()
		{
			DataNode root = new DataNode("World");
			root.AddChild("uid", mNextUID);
			root.children.Add(serverData);
			root.children.Add(admins);
			root.children.Add(savedPlayers);
			DataNode chs = root.AddChild("Channels");

			foreach (Channel ch in mChannels.Values)
			{
				if (!ch.persistent) continue;
				DataNode cn = chs.AddChild("Channel", ch.id);
				cn.AddChild("password", ch.password);
				cn.children.Add(ch.data);
				DataNode objs = cn.AddChild("Objects");

				for (int i = 0; i < ch.objects.size; ++i)
				{
					SavedObject obj = ch.objects.buffer[i];
					if (!obj.persistent) continue;
					DataNode on = Export(obj);
					on.AddChild("uid", obj.uid);
					if (obj.data != null) on.AddChild("Data").children.Add(obj.data);
					objs.children.Add(on);
				}
			}
			return root;
		}

		/// <summary>
		/// Restore the world written by Save.
		/// </summary>

		static void Load (DataNode root)
		{
			mNextUID = System.Math.Max(root.GetChild<uint>("uid"), mLastStaticUID);
			serverData = root.GetChild("Server", true);
			admins = root.GetChild("Admins", true);
			savedPlayers = root.GetChild("Players", true);
			DataNode chs = root.GetChild("Channels", true);

			for (int i = 0; i < chs.children.size; ++i)
			{
				DataNode cn = chs.children.buffer[i];
				Channel ch = new Channel();
				ch.id = cn.Get<int>();
				ch.persistent = true;
				ch.password = cn.GetChild<string>("password");
				ch.data = cn.GetChild("Channel", true);
				mChannels[ch.id] = ch;
				DataNode objs = cn.GetChild("Objects", true);

				for (int b = 0; b < objs.children.size; ++b)
				{
					DataNode on = objs.children.buffer[b];
					SavedObject obj = Import(ch, on, 0);
					obj.uid = on.GetChild<uint>("uid");
					DataNode data = on.GetChild("Data");
					if (data != null && data.children.size > 0) obj.data = data.children.buffer[0];
				}
			}
		}
	}
}

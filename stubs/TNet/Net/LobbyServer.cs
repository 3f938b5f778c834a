// The lobby stand-in: a small TCP lobby server on 127.0.0.1 that lists registered game servers and relays chat.

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TNet
{
	/// <summary>
	/// Lobby server listening on the loopback address on the given port. It answers RequestID with ResponseID,
	/// RequestServerList with the servers registered under the asked game ID, and relays RequestSendChat as
	/// ResponseSendChat: to every connected client for player ID 0, else privately to that player.
	/// The game finds it through GameLobby's remoteAddress and remotePort.
	/// </summary>

	public class LobbyServer
	{
		TcpListener mListener;
		Thread mThread;
		List<TcpProtocol> mClients = new List<TcpProtocol>();
		System.Collections.Generic.Dictionary<ushort, ServerList> mServers = new System.Collections.Generic.Dictionary<ushort, ServerList>();
		int mNextID = 0;
		volatile bool mRunning = false;

		/// <summary>
		/// Port the lobby listens on.
		/// </summary>

		public int port { get; private set; }

		/// <summary>
		/// Start listening on 127.0.0.1 at the given port (0 picks a free one).
		/// </summary>

		public void Start (int listenPort)
		{
			mListener = new TcpListener(IPAddress.Loopback, listenPort);
			mListener.Start();
			port = ((IPEndPoint)mListener.LocalEndpoint).Port;
			mRunning = true;
			mThread = new Thread(ThreadFunction);
			mThread.IsBackground = true;
			mThread.Start();
		}

		/// <summary>
		/// Stop listening and drop every client.
		/// </summary>

		public void Stop ()
		{
			mRunning = false;
			if (mThread != null) mThread.Join();
			mThread = null;
			mListener.Stop();
			for (int i = 0; i < mClients.size; ++i) mClients.buffer[i].Close(false);
			mClients.Clear();
		}

		/// <summary>
		/// Register a game server under the given game ID.
		/// </summary>

		public void AddServer (ushort gameID, string name, int playerCount, IPEndPoint internalAddress, IPEndPoint externalAddress)
		{
			lock (mServers)
			{
				ServerList sl;
				if (!mServers.TryGetValue(gameID, out sl)) mServers[gameID] = sl = new ServerList();
				sl.list.Add(new ServerList.Entry { name = name, playerCount = playerCount, internalAddress = internalAddress, externalAddress = externalAddress });
			}
		}

		void ThreadFunction ()
		{
			while (mRunning)
			{
				while (mListener.Pending())
				{
					TcpProtocol tc = new TcpProtocol();
					tc.StartReceiving(mListener.AcceptSocket());
					mClients.Add(tc);
				}

				for (int i = mClients.size; i > 0; )
				{
					TcpProtocol tc = mClients.buffer[--i];
					Buffer buffer;

					while (tc.ReceivePacket(out buffer))
					{
						if (buffer.size > 0 && !Process(tc, buffer.BeginReading()))
						{
							mClients.RemoveAt(i);
							tc.Close(false);
							buffer.Recycle();
							break;
						}
						buffer.Recycle();
					}
				}
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Handle one packet from a client. Returns false when the client is to be dropped.
		/// </summary>

		bool Process (TcpProtocol tc, BinaryReader reader)
		{
			Packet request = (Packet)reader.ReadByte();

			if (tc.stage != TcpProtocol.Stage.Connected && request != Packet.RequestID) return false;

			switch (request)
			{
				case Packet.RequestID:
				{
					int clientVersion = reader.ReadInt32();
					tc.name = reader.ReadString();
					tc.id = ++mNextID;
					BinaryWriter w = tc.BeginSend(Packet.ResponseID);
					w.Write(TcpProtocol.version);
					w.Write(tc.id);
					tc.EndSend();
					if (clientVersion != TcpProtocol.version) return false;
					tc.stage = TcpProtocol.Stage.Connected;
					return true;
				}
				case Packet.RequestSetName: tc.name = reader.ReadString(); return true;
				case Packet.RequestSetAlias: reader.ReadString(); return true; // Aliases only matter to account look-ups, which the stand-in has none of.
				case Packet.RequestServerList:
				{
					ushort gameID = reader.ReadUInt16();
					ServerList sl;
					BinaryWriter w = tc.BeginSend(Packet.ResponseServerList);
					lock (mServers) { if (mServers.TryGetValue(gameID, out sl)) sl.WriteTo(w); else w.Write(0); }
					tc.EndSend();
					return true;
				}
				case Packet.RequestSendChat:
				{
					int target = reader.ReadInt32();
					string text = reader.ReadString();
					bool sent = false;

					for (int i = 0; i < mClients.size; ++i)
					{
						TcpProtocol other = mClients.buffer[i];
						if (!other.isConnected || (target != 0 && other.id != target)) continue;
						BinaryWriter w = other.BeginSend(Packet.ResponseSendChat);
						w.Write(tc.id);
						w.Write(tc.name);
						w.Write(text);
						w.Write(target != 0);
						other.EndSend();
						sent = true;
					}

					if (!sent)
					{
						tc.BeginSend(Packet.Error).Write("Player not found");
						tc.EndSend();
					}
					return true;
				}
			}
			return false;
		}
	}
}

// Stand-in for the networking library's TcpProtocol: real TCP with length-framed packets, a connection stage and an incoming queue.

using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TNet
{
	/// <summary>
	/// One end of a TCP connection. Every packet is a 4-byte length followed by that many bytes, the first of
	/// which is the Packet type. On connecting, the client sends RequestID (version, name) and waits for
	/// ResponseID, checked by VerifyResponseID. Received packets, errors (Packet.Error) and a lost connection
	/// (Packet.Disconnect) are queued for ReceivePacket, to be read on the game's thread.
	/// </summary>

	public class TcpProtocol
	{
		/// <summary>
		/// Connection stage.
		/// </summary>

		public enum Stage
		{
			NotConnected,
			Connecting,
			Verifying,
			Connected,
		}

		/// <summary>
		/// Protocol version exchanged in RequestID and ResponseID.
		/// </summary>

		public const int version = 20171213;

		/// <summary>
		/// Current stage of the connection.
		/// </summary>

		public Stage stage = Stage.NotConnected;

		/// <summary>
		/// Name sent with RequestID (client), or the name the remote end sent (server).
		/// </summary>

		public string name = "Guest";

		/// <summary>
		/// Player ID given by the server.
		/// </summary>

		public int id = 0;

		/// <summary>
		/// Custom transport used instead of the socket, if set.
		/// </summary>

		public IConnection custom;

		/// <summary>
		/// Remote end point of the socket.
		/// </summary>

		public IPEndPoint tcpEndPoint;

		Socket mSocket;
		byte[] mTemp = new byte[8192];
		byte[] mRecv = new byte[8192];
		int mRecvSize = 0;
		Buffer mOut;
		System.Collections.Generic.Queue<Buffer> mIn = new System.Collections.Generic.Queue<Buffer>();

		/// <summary>
		/// Whether the connection has been verified.
		/// </summary>

		public bool isConnected { get { return stage == Stage.Connected; } }

		/// <summary>
		/// Start connecting to the specified end point. The result arrives later: the handshake, or an Error packet.
		/// </summary>

		public void Connect (IPEndPoint ep)
		{
			Close(false);
			tcpEndPoint = ep;

			// A broadcast or unspecified address is no TCP destination: it is reported as an error and never dialed.
			if (ep == null || ep.Address.Equals(IPAddress.Broadcast) || ep.Address.Equals(IPAddress.Any))
			{
				AddError("Invalid address: " + ep);
				return;
			}

			stage = Stage.Connecting;
			Socket s = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			mSocket = s;

			try { s.BeginConnect(ep, OnConnectResult, s); }
			catch (System.Exception ex) { OnConnectFailed(s, ex.Message); }
		}

		void OnConnectResult (System.IAsyncResult result)
		{
			Socket s = (Socket)result.AsyncState;

			try { s.EndConnect(result); }
			catch (System.Exception ex) { OnConnectFailed(s, ex.Message); return; }

			if (s != mSocket) { s.Close(); return; }
			stage = Stage.Verifying;
			BinaryWriter w = BeginSend(Packet.RequestID);
			w.Write(version);
			w.Write(string.IsNullOrEmpty(name) ? "Guest" : name);
			EndSend();
			StartReceiving(s);
		}

		void OnConnectFailed (Socket s, string message)
		{
			s.Close();
			if (s != mSocket) return;
			mSocket = null;
			stage = Stage.NotConnected;
			AddError(message);
		}

		/// <summary>
		/// Start receiving on an accepted or connected socket (used by servers for the sockets they accept).
		/// </summary>

		internal void StartReceiving (Socket s)
		{
			mSocket = s;
			if (tcpEndPoint == null) tcpEndPoint = (IPEndPoint)s.RemoteEndPoint;
			if (stage == Stage.NotConnected) stage = Stage.Verifying;

			try { s.BeginReceive(mTemp, 0, mTemp.Length, SocketFlags.None, OnReceiveResult, s); }
			catch (System.Exception) { if (s == mSocket) Close(true); }
		}

		void OnReceiveResult (System.IAsyncResult result)
		{
			Socket s = (Socket)result.AsyncState;
			int bytes = 0;

			try { bytes = s.EndReceive(result); }
			catch (System.Exception) { bytes = 0; }

			if (s != mSocket) return;
			if (bytes <= 0) { Close(true); return; }
			OnReceive(mTemp, 0, bytes);

			try { s.BeginReceive(mTemp, 0, mTemp.Length, SocketFlags.None, OnReceiveResult, s); }
			catch (System.Exception) { if (s == mSocket) Close(true); }
		}

		/// <summary>
		/// Add received bytes. Each complete packet is queued for ReceivePacket.
		/// </summary>

		public void OnReceive (byte[] data, int offset, int size)
		{
			lock (mIn)
			{
				if (mRecvSize + size > mRecv.Length) System.Array.Resize(ref mRecv, (mRecvSize + size) * 2);
				System.Array.Copy(data, offset, mRecv, mRecvSize, size);
				mRecvSize += size;
				int start = 0;

				while (mRecvSize - start >= 4)
				{
					int length = System.BitConverter.ToInt32(mRecv, start);
					if (mRecvSize - start - 4 < length) break;
					Buffer b = Buffer.Create();
					b.BeginWriting(false).Write(mRecv, start + 4, length);
					b.EndWriting();
					mIn.Enqueue(b);
					start += 4 + length;
				}

				if (start != 0)
				{
					mRecvSize -= start;
					System.Array.Copy(mRecv, start, mRecv, 0, mRecvSize);
				}
			}
		}

		/// <summary>
		/// Take the next received packet. The caller recycles it.
		/// </summary>

		public bool ReceivePacket (out Buffer buffer)
		{
			lock (mIn)
			{
				if (mIn.Count != 0)
				{
					buffer = mIn.Dequeue();
					return true;
				}
			}
			buffer = null;
			return false;
		}

		/// <summary>
		/// Queue an error packet carrying the message, read back like any received packet.
		/// </summary>

		public void AddError (string error) { Enqueue(Packet.Error, error); }

		void Enqueue (Packet type, string text)
		{
			Buffer b = Buffer.Create();
			BinaryWriter w = b.BeginWriting(false);
			w.Write((byte)type);
			if (text != null) w.Write(text);
			b.EndWriting();
			lock (mIn) mIn.Enqueue(b);
		}

		/// <summary>
		/// Begin a packet to send. Finish it with EndSend().
		/// </summary>

		public BinaryWriter BeginSend (Packet type)
		{
			System.Threading.Monitor.Enter(this);
			mOut = Buffer.Create();
			return mOut.BeginPacket(type);
		}

		/// <summary>
		/// Send the packet begun with BeginSend().
		/// </summary>

		public void EndSend ()
		{
			try
			{
				int bytes = mOut.EndPacket();

				if (custom != null) custom.SendPacket(mOut);
				else if (mSocket != null)
				{
					try { mSocket.Send(mOut.buffer, 0, bytes, SocketFlags.None); }
					catch (System.Exception) { }
				}
				mOut.Recycle();
				mOut = null;
			}
			finally { System.Threading.Monitor.Exit(this); }
		}

		/// <summary>
		/// Check the server's reply to RequestID. On a matching version the connection is verified and the
		/// player ID read; otherwise an error is queued and the connection closed.
		/// </summary>

		public bool VerifyResponseID (Packet packet, BinaryReader reader)
		{
			int serverVersion = (packet == Packet.ResponseID) ? reader.ReadInt32() : 0;

			if (serverVersion == version)
			{
				id = reader.ReadInt32();
				stage = Stage.Connected;
				return true;
			}
			AddError("Version mismatch: " + serverVersion + " instead of " + version);
			Close(false);
			return false;
		}

		/// <summary>
		/// Tell the remote end we are leaving, then close the connection.
		/// </summary>

		public void Disconnect (bool notify = false)
		{
			if (stage == Stage.Connected && (mSocket != null || custom != null))
			{
				BeginSend(Packet.Disconnect);
				EndSend();
			}
			Close(notify);
		}

		/// <summary>
		/// Close the connection at once. With 'notify', a Disconnect packet is queued for the reader.
		/// </summary>

		public void Close (bool notify)
		{
			Stage was = stage;
			Socket s = mSocket;
			mSocket = null;
			stage = Stage.NotConnected;
			lock (mIn) mRecvSize = 0;

			if (s != null)
			{
				try { if (s.Connected) s.Shutdown(SocketShutdown.Both); }
				catch (System.Exception) { }
				s.Close();
			}

			if (custom != null) custom.OnDisconnect();
			if (notify && was != Stage.NotConnected) Enqueue(Packet.Disconnect, null);
		}
	}
}

// Stand-in for the networking library's ServerList: the servers a lobby knows, written to and read from packets.

using System.IO;
using System.Net;

namespace TNet
{
	/// <summary>
	/// List of game servers, as sent by a lobby server in ResponseServerList.
	/// </summary>

	public class ServerList
	{
		/// <summary>
		/// One game server.
		/// </summary>

		public class Entry
		{
			public string name;
			public int playerCount;
			public IPEndPoint internalAddress;
			public IPEndPoint externalAddress;

			/// <summary>
			/// Time (ms) the entry was last received.
			/// </summary>

			[System.NonSerialized] public long recordTime;
		}

		/// <summary>
		/// Known servers.
		/// </summary>

		public List<Entry> list = new List<Entry>();

		/// <summary>
		/// Forget all servers.
		/// </summary>

		public void Clear () { lock (list) list.Clear(); }

		/// <summary>
		/// Most players first.
		/// </summary>

		public void SortByPlayers ()
		{
			lock (list) list.Sort(delegate (Entry a, Entry b) { return b.playerCount.CompareTo(a.playerCount); });
		}

		/// <summary>
		/// Write the list: a count, then each entry's name, player count and both addresses.
		/// </summary>

		public void WriteTo (BinaryWriter writer)
		{
			lock (list)
			{
				writer.Write(list.size);

				for (int i = 0; i < list.size; ++i)
				{
					Entry e = list.buffer[i];
					writer.Write(e.name ?? "");
					writer.Write(e.playerCount);
					WriteAddress(writer, e.internalAddress);
					WriteAddress(writer, e.externalAddress);
				}
			}
		}

		/// <summary>
		/// Add the entries written by WriteTo, stamped with the given time (ms).
		/// </summary>

		public void ReadFrom (BinaryReader reader, long time)
		{
			int count = reader.ReadInt32();

			lock (list)
			{
				for (int i = 0; i < count; ++i)
				{
					Entry e = new Entry();
					e.name = reader.ReadString();
					e.playerCount = reader.ReadInt32();
					e.internalAddress = ReadAddress(reader);
					e.externalAddress = ReadAddress(reader);
					e.recordTime = time;
					list.Add(e);
				}
			}
		}

		static void WriteAddress (BinaryWriter writer, IPEndPoint ep)
		{
			writer.Write(ep != null ? ep.Address.ToString() : "");
			writer.Write(ep != null ? ep.Port : 0);
		}

		static IPEndPoint ReadAddress (BinaryReader reader)
		{
			string addr = reader.ReadString();
			int port = reader.ReadInt32();
			return (addr.Length != 0) ? new IPEndPoint(IPAddress.Parse(addr), port) : null;
		}
	}
}

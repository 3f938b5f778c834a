// Stand-in for the networking library's Channel: a channel's ID, host, players and data, plus what the server keeps for it.

namespace TNet
{
	/// <summary>
	/// A channel: a group of players sharing objects, saved RFCs and channel data. The same instance is the local
	/// world server stand-in's record and what TNManager hands to the game.
	/// </summary>

	public class Channel
	{
		/// <summary>
		/// Channel's ID.
		/// </summary>

		public int id;

		/// <summary>
		/// Player hosting the channel: the one who joined first, or the one set with TNManager.SetHost.
		/// </summary>

		public Player host;

		/// <summary>
		/// Players in the channel other than the local one.
		/// </summary>

		public List<Player> players = new List<Player>();

		/// <summary>
		/// Channel's data.
		/// </summary>

		public DataNode data = new DataNode("Channel");

		// What the server keeps: whether the channel outlives its last player, its password,
		// the players in it and the objects created in it (with their saved RFCs).
		internal bool persistent = false;
		internal string password = "";
		internal int playerLimit = 65535;
		internal List<Player> members = new List<Player>();
		internal List<TNServerInstance.SavedObject> objects = new List<TNServerInstance.SavedObject>();

		/// <summary>
		/// Value at the given data path, or the type's default.
		/// </summary>

		public T Get<T> (string path) { return data.GetHierarchy<T>(path); }

		/// <summary>
		/// Value at the given data path, or the specified default.
		/// </summary>

		public T Get<T> (string path, T defaultValue) { return data.GetHierarchy<T>(path, defaultValue); }
	}
}

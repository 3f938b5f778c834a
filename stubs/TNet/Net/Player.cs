// Stand-in for the networking library's Player: a connected player's ID, name and data tree.

namespace TNet
{
	/// <summary>
	/// A player connected to the server.
	/// </summary>

	public class Player
	{
		/// <summary>
		/// Unique ID given by the server.
		/// </summary>

		public int id = 0;

		/// <summary>
		/// Player's name.
		/// </summary>

		public string name = "Guest";

		/// <summary>
		/// Player's data, kept by the server and saved under the player's name.
		/// </summary>

		public DataNode data;

		/// <summary>
		/// Whether the player may change the server's settings.
		/// </summary>

		[System.NonSerialized] public bool isAdmin = false;

		/// <summary>
		/// Value at the given data path, or the type's default.
		/// </summary>

		public T Get<T> (string path) { return (data != null) ? data.GetHierarchy<T>(path) : default(T); }

		/// <summary>
		/// Value at the given data path, or the specified default.
		/// </summary>

		public T Get<T> (string path, T defaultValue) { return (data != null) ? data.GetHierarchy<T>(path, defaultValue) : defaultValue; }

		/// <summary>
		/// Set the value at the given data path (null removes it).
		/// </summary>

		public void Set (string path, object val)
		{
			if (data == null) data = new DataNode(name);
			data.SetHierarchy(path, val);
		}
	}
}

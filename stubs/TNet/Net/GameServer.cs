// Stand-in for the networking library's GameServer: only the game ID the lobby files servers under.

namespace TNet
{
	/// <summary>
	/// Game server settings shared with the lobby.
	/// </summary>

	static public class GameServer
	{
		/// <summary>
		/// ID of the game; a lobby only lists servers registered under the ID a client asks for.
		/// </summary>

		static public ushort gameID = 1;
	}
}

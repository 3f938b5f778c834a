/// <summary>
/// Discord client support. The game counts as running under Discord only once Discord's client library has started
/// it and confirmed that the player owns it; that library is not part of this build, so, as with Steam's client,
/// 'isActive' stays false and the main menu's Steam-or-Discord check stays refused.
/// </summary>

static public class Discord
{
	/// <summary>
	/// Whether the game runs under the Discord client (never: its client library is not here).
	/// </summary>

	static public bool isActive { get { return false; } }
}

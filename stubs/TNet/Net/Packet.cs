// Stand-in for the networking library's packet identifiers: the first byte of every framed packet.

namespace TNet
{
	/// <summary>
	/// Packet types spoken between the game, the lobby stand-in and the local world server stand-in.
	/// </summary>

	public enum Packet
	{
		Error,
		Disconnect,
		RequestID,
		ResponseID,
		RequestSetName,
		RequestSetAlias,
		RequestServerList,
		ResponseServerList,
		RequestSendChat,
		ResponseSendChat,
		RequestSetPassword,
		ForwardTargetNotFound,
	}
}

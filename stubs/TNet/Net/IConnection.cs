// Stand-in for the networking library's IConnection: a custom transport a TcpProtocol can send through.

namespace TNet
{
	/// <summary>
	/// Custom connection (such as a peer-to-peer link) used by a TcpProtocol instead of its socket.
	/// </summary>

	public interface IConnection
	{
		/// <summary>
		/// Whether the connection is still open.
		/// </summary>

		bool isConnected { get; }

		/// <summary>
		/// Send the framed packets held by the buffer. Returns false if nothing could be sent.
		/// </summary>

		bool SendPacket (Buffer buffer);

		/// <summary>
		/// Retrieve the next packet received by the connection, or null.
		/// </summary>

		void ReceivePacket (out Buffer buffer);

		/// <summary>
		/// The connection is being closed.
		/// </summary>

		void OnDisconnect ();
	}
}

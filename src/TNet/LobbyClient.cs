using UnityEngine;
using System.Net.Sockets;

namespace TNet {
	/// <summary>
	/// Base class for the lobby client.
	/// </summary>

	public abstract class LobbyClient : MonoBehaviour {
		/// <summary>
		/// Listeners take no arguments and must read knownServers themselves.
		/// </summary>
		public delegate void OnListChange ();

		/// <summary>
		/// Notification triggered when the list of servers gets changed.
		/// </summary>

		static public OnListChange onChange;

		/// <summary>
		/// Error during a call to the lobby server.
		/// </summary>

		static public string errorString = string.Empty;

		/// <summary>
		/// List of known servers.
		/// </summary>

		static public ServerList knownServers = new ServerList();

		/// <summary>
		/// Whether the LobbyClient is currently enabled.
		/// </summary>

		static public bool isActive = false;

		/// <summary>
		/// Address of the lobby server.
		/// </summary>

		public string remoteAddress;

		/// <summary>
		/// Port on which the lobby server is running.
		/// </summary>

		public int remotePort = 5129;

		/// <summary>
		/// Static state is shared by every LobbyClient, so disabling any one instance wipes the
		/// error and server list for all of them. Subclasses overriding this should call the base
		/// so the shared state still resets.
		/// </summary>
		virtual protected void OnDisable () {
			errorString = string.Empty;
			knownServers.Clear();
		}
	}
}

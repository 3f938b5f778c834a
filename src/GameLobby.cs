/*
 * Keeps a TCP link to a lobby server beside the game connection and turns its packets into chat
 * and server-list state. Update retries the connection at most every five seconds while it is
 * down, then reads every waiting packet in the same frame. Once the server's ID response checks
 * out, it registers the account and device aliases and asks for the server list. Lobby chat goes
 * to GameChat.onMessage, and onChange fires after list, error or disconnect packets. The static
 * Send methods write through the last started instance.
 */
using System.IO;
using System.Net;
using UnityEngine;
using TNet;

/// <summary>
/// Game server connection driver.
/// </summary>

[AddComponentMenu("TNet/_Internal/Game Lobby")]
public class GameLobby : LobbyClient
{
	/// <summary>
	/// Set by Start; Send and OnDisable act only through this one object.
	/// </summary>
	static GameLobby mInst;

	TcpProtocol mTcp = new TcpProtocol();
	IPEndPoint mRemoteAddress;
	/// <summary>
	/// Earliest time, in milliseconds, for the next connect attempt; 0 lets the first Update try at
	/// once.
	/// </summary>
	long mNextConnect = 0;

	void Start ()
	{
		mInst = this;

		// Resolve the remote address
		if (mRemoteAddress == null)
		{
			// An empty remoteAddress leaves this null, and Update then never tries to connect.
			mRemoteAddress = string.IsNullOrEmpty(remoteAddress) ? null :
				Tools.ResolveEndPoint(remoteAddress, remotePort);

			if (mRemoteAddress == null && !string.IsNullOrEmpty(remoteAddress))
				mTcp.AddError("Invalid address: " + remoteAddress + ":" + remotePort);
		}

		TNManager.onConnect += OnConnect;
	}

	void OnDestroy ()
	{
		TNManager.onConnect -= OnConnect;
	}

	void OnConnect (bool success, string message)
	{
		// The name is pushed to the lobby only if the lobby link is already up when the game
		// connection succeeds.
		if (success && mTcp.isConnected)
		{
			mTcp.BeginSend(Packet.RequestSetName).Write(TNManager.playerName);
			mTcp.EndSend();
		}
	}

	protected override void OnDisable()
	{
		if (mInst == this)
		{
			// Inactive state and onChange let listeners see that the lobby is gone.
			isActive = false;
			mTcp.Disconnect(false);
			base.OnDisable();
			if (onChange != null) onChange();
		}
	}

	/// <summary>
	/// Send a chat message.
	/// </summary>

	static public bool Send (string text, int playerID = 0)
	{
		if (mInst != null)
		{
			BinaryWriter writer = mInst.mTcp.BeginSend(Packet.RequestSendChat);
			writer.Write(playerID);
			writer.Write(text);
			mInst.mTcp.EndSend();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Send a chat message.
	/// </summary>

	static public bool Send (string text, string playerName)
	{
		if (mInst != null)
		{
			// Encoded names end in " #id", so "Bob #42" sends to player 42; a name without a
			// numeric suffix returns false.
			int poundIndex = playerName.LastIndexOf(" #");

			if (poundIndex != -1)
			{
				int playerID = 0;

				if (int.TryParse(playerName.Substring(poundIndex + 2), out playerID))
				{
					return Send(text, playerID);
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Print the player's name.
	/// </summary>

	static public string GetPlayerName (string encodedName)
	{
		if (!string.IsNullOrEmpty(encodedName))
		{
			// Drops the " #id" suffix, so "Bob #42" prints as "Bob".
			int idx = encodedName.LastIndexOf(" #");
			if (idx != -1) return encodedName.Substring(0, idx);
		}
		return encodedName;
	}

	void Update ()
	{
		Buffer buffer;
		bool serverList = false;

		if (mRemoteAddress != null && mTcp.stage == TcpProtocol.Stage.NotConnected)
		{
			// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
			long now = System.DateTime.UtcNow.Ticks / 10000;

			if (mNextConnect < now)
			{
				// At now = 100000 the next try waits until after 105000, five seconds later.
				mNextConnect = now + 5000;
				mTcp.name = TNManager.playerName;
				mTcp.Connect(mRemoteAddress);
			}
		}

		// Each buffer is recycled after handling, even when parsing threw.
		while (mTcp.ReceivePacket(out buffer))
		{
			if (buffer.size > 0)
			{
				try
				{
					BinaryReader reader = buffer.BeginReading();
					Packet response = (Packet)reader.ReadByte();

					if (response == Packet.ResponseID)
					{
						if (mTcp.VerifyResponseID(response, reader))
						{
							isActive = true;

							// Register using both the account name and the device ID. This is needed so that players can connect to each other via device ID.
							// If the player doesn't sign in using a unique client, he won't be able to sign in on other devices such as his mobile phone.
							string account		= MyPlayer.accountID.ToString();
							string deviceID		= MyPlayer.deviceID;

							mTcp.BeginSend(Packet.RequestSetAlias).Write(account);
							mTcp.EndSend();

							// Skips a second alias when the device ID matches the account.
							if (account != deviceID)
							{
								mTcp.BeginSend(Packet.RequestSetAlias).Write(deviceID);
								mTcp.EndSend();
							}

							mTcp.BeginSend(Packet.RequestServerList).Write(GameServer.gameID);
							mTcp.EndSend();
						}
					}
					else if (response == Packet.ResponseSendChat)
					{
						int id = reader.ReadInt32();
						string name = reader.ReadString();
						string msg = reader.ReadString();
						bool isPrivate = reader.ReadBoolean();

						// pmName carries "name #id" so a reply through Send(text, playerName) can
						// recover the lobby ID.
						if (GameChat.onMessage != null)
							GameChat.onMessage(0, name, name + " #" + id, msg, isPrivate ? GameChat.MessageType.Private : GameChat.MessageType.Global);
					}
					else if (response == Packet.Disconnect)
					{
						knownServers.Clear();
						isActive = false;
						serverList = true;
						errorString = string.Empty;
					}
					else if (response == Packet.ResponseServerList)
					{
						// Old entries are cleared under the list's lock before the packet's
						// entries are read in, stamped with the time in milliseconds.
						lock (knownServers.list)
						{
							knownServers.list.Clear();
						}
						knownServers.ReadFrom(reader, System.DateTime.UtcNow.Ticks / 10000);
						serverList = true;
						errorString = string.Empty;
					}
					else if (response == Packet.Error)
					{
						errorString = reader.ReadString();
						UIGameChat.AddCurrent(Localization.Get(errorString), Color.yellow);
						serverList = true;
					}
				}
				catch (System.Exception ex)
				{
					// A packet that fails to parse closes the link and keeps its message in
					// errorString.
					errorString = ex.Message;
					Debug.LogWarning(ex.Message + "\n" + ((ex.InnerException != null) ? ex.InnerException.StackTrace : ex.StackTrace));
					mTcp.Close(false);
				}
			}
			buffer.Recycle();
		}

		// Fires at most once per frame, after all packets are handled.
		if (serverList && onChange != null) onChange();
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;

/// <summary>
/// Steamworks initialization and callback management script. Steamworks is Valve's API for Steam.
/// </summary>

public class Steam : MonoBehaviour
{
	/// <summary>
	/// Custom callback delegate.
	/// </summary>

	public delegate void ResultCallback (bool success, string errMsg);

	/// <summary>
	/// Called when the list of subscribed items on the server has changed.
	/// </summary>

	[System.NonSerialized] static public System.Action onSubscriptionChange;

	// Local instance
	static string mCountry = null;
	static ulong mID = 0;
	static Steam mInst = null;
	static bool mIsActive = false;
	static string mUsername = null;
	static CSteamID mUserID;
	static bool mLicense = true;
	static bool mLicenseCheckDone = false;
	static bool mPrivate = false;
	static bool mVACBan = false;

	// Cached friends list
	[System.NonSerialized] static bool mFriendsCached = false;
	[System.NonSerialized] static Dictionary<string, string> mFriends0 = new Dictionary<string, string>();
	[System.NonSerialized] static Dictionary<ulong, string> mFriends1 = new Dictionary<ulong, string>();

	// Open connections
	[System.NonSerialized] static Dictionary<CSteamID, TNet.TcpProtocol> mOpen = new Dictionary<CSteamID, TNet.TcpProtocol>();
	[System.NonSerialized] static HashSet<CSteamID> mClosed = new HashSet<CSteamID>();

	// Callbacks
	TNet.List<object> mCallbacks = new TNet.List<object>();
	Dictionary<ulong, ResultCallback> mOnDownload = new Dictionary<ulong, ResultCallback>();
	TNet.List<ulong> mDownloads = new TNet.List<ulong>();
	int mCompletedDownloads = 0;

	/// <summary>
	/// Whether Steam is installed (and subsequently initialized).
	/// </summary>

	static public bool isActive { get { return mIsActive; } }

	/// <summary>
	/// Steam UserID, if known.
	/// </summary>

	static public ulong userID
	{
		get
		{
			// When Steam is inactive, a fixed placeholder ID is used. The value is cached on first
			// read, so it does not change within a session.
			if (mID == 0) mID = (mIsActive ? (ulong)mUserID : 12345678901234567890);
			return mID;
		}
	}

	/// <summary>
	/// Steam username, if known.
	/// </summary>

	static public string username
	{
		get
		{
			// The name is read once and cached. When Steam is inactive it is "Guest".
			if (string.IsNullOrEmpty(mUsername))
			{
				mUsername = (mIsActive ? SteamFriends.GetPersonaName() : "Guest");
			}
			return mUsername;
		}
	}

	/// <summary>
	/// Country in which the user resides
	/// </summary>

	static public string countryCode
	{
		get
		{
			// This stays null while Steam is inactive.
			if (mIsActive && string.IsNullOrEmpty(mCountry))
			{
				mCountry = SteamUtils.GetIPCountry();
			}
			return mCountry;
		}
	}

	/// <summary>
	/// Whether the license check has finished.
	/// </summary>

	static internal bool licenseCheckDone { get { return mLicenseCheckDone; } }

	/// <summary>
	/// Whether the player owns a license for the game.
	/// </summary>

	static public bool license { get { return mLicense; } }

	/// <summary>
	/// Whether the player is using a valid legal copy of the game.
	/// </summary>

	static public bool hasValidLicense { get { return mLicense || mPrivate; } }

	/// <summary>
	/// Whether the player can play on listen servers.
	/// </summary>

	static public bool allowOnlinePlay { get { return !isKnownHacker && licenseCheckDone; } }

	/// <summary>
	/// Whether the player is flagged as private.
	/// </summary>

	static public bool isPrivate { get { return mPrivate; } }

	/// <summary>
	/// Whether the local player has a VAC ban.
	/// </summary>

	static public bool isVACBanned { get { return mVACBan; } }

	/// <summary>
	/// Whether the player is a known hacker.
	/// </summary>

	static internal bool isKnownHacker
	{
		get
		{
			if (mIsActive)
			{
				ulong id = userID;

				// Listed account IDs are reported as known hackers. allowOnlinePlay is false for
				// them.
				if (id == 76561198022066592 ||
					id == 76561198046792874)
				{
					return true;
				}
				else if (id == 76561198144444628 ||
						 id == 76561198125811484 ||
						 id == 76561198900284610)
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Find a friend's name by their steam ID.
	/// </summary>

	static internal string GetFriendName (string steamID)
	{
		if (isActive)
		{
			if (!mFriendsCached) CacheFriends();
			string name;
			if (mFriends0.TryGetValue(steamID, out name)) return name;
		}
		return null;
	}

	/// <summary>
	/// Find a friend's name by their steam ID.
	/// </summary>

	static internal string GetFriendName (ulong steamID)
	{
		if (isActive)
		{
			if (!mFriendsCached) CacheFriends();
			string name;
			if (mFriends1.TryGetValue(steamID, out name)) return name;
		}
		return null;
	}

	/// <summary>
	/// Cache the friends list.
	/// </summary>

	static void CacheFriends()
	{
		// The flag is set before filling, and the lists are never refreshed. Friends added later
		// in the session are not found by name.
		mFriendsCached = true;
		int friendCount = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagAll);

		for (int i = 0; i < friendCount; i++)
		{
			CSteamID steamIdFriend = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagAll);
			string pchName = SteamFriends.GetFriendPersonaName(steamIdFriend);
			mFriends0.Add(steamIdFriend.ToString(), pchName);
			mFriends1.Add((ulong)steamIdFriend, pchName);
		}
	}

	/// <summary>
	/// Whether the local user has this friend marked.
	/// </summary>

	static internal bool HasFriend (ulong steamID)
	{
		// Only immediate friends and clan members count. Pending or blocked relationships do not.
		return isActive && SteamFriends.HasFriend(new CSteamID(steamID), EFriendFlags.k_EFriendFlagImmediate | EFriendFlags.k_EFriendFlagClanMember);
	}

	/// <summary>
	/// Whether the local user has this friend marked.
	/// </summary>

	static internal bool HasFriend (string steamID)
	{
		ulong id;

		if (isActive && ulong.TryParse(steamID, out id))
		{
			return SteamFriends.HasFriend(new CSteamID(id), EFriendFlags.k_EFriendFlagImmediate | EFriendFlags.k_EFriendFlagClanMember);
		}
		return false;
	}

	/// <summary>
	/// Whether the local user has this friend marked.
	/// </summary>

	static internal bool HasFriend (CSteamID steamID)
	{
		return isActive && SteamFriends.HasFriend(steamID, EFriendFlags.k_EFriendFlagImmediate | EFriendFlags.k_EFriendFlagClanMember);
	}

	/// <summary>
	/// Open the specified URL, using the Steam in-game overlay when Steam is active.
	/// </summary>

	static public void OpenURL (string url)
	{
		if (!string.IsNullOrEmpty(url))
		{
			if (mIsActive) SteamFriends.ActivateGameOverlayToWebPage(url);
			else Application.OpenURL(url);
		}
	}

	/// <summary>
	/// Single instance of the Steam script is a good idea.
	/// </summary>

	void Awake ()
	{
		// Only the first instance survives scene loads. Later copies destroy their whole
		// GameObject.
		if (mInst != null)
		{
			Destroy(gameObject);
			return;
		}
		DontDestroyOnLoad(gameObject);
		mInst = this;

		// Both Steamworks.NET self-checks must pass before SteamAPI.Init is attempted. If either
		// fails, mIsActive stays false.
		if (!Packsize.Test())
		{
			Debug.LogError("Steamworks.Packsize.Test() fail!");
			return;
		}

		if (!DllCheck.Test())
		{
			Debug.LogError("Steamworks.DllCheck.Test() fail!");
			return;
		}

		mIsActive = false;

		try
		{
			mIsActive = SteamAPI.Init();
		}
		catch (Exception)
		{
			// Happens when steam_api.dll is missing
		}

		// Without Steam, the license is false and the check counts as done. The component removes
		// itself, so callbacks are never pumped.
		if (!mIsActive)
		{
			mLicense = false;
			mVACBan = false;
			mPrivate = false;
			mLicenseCheckDone = true;
			// mInst is cleared so a later Steam object can try initializing again.
			mInst = null;
			Destroy(this);
			return;
		}

		mUserID = SteamUser.GetSteamID();

		// Listen for events right away
		RegisterListeners();

		// These usernames don't get a license
		if (username == "ALI213" || username == "SGi")
		{
			mVACBan = false;
			mLicense = false;
			mLicenseCheckDone = true;
			mPrivate = false;
			return;
		}

		// IDs past this value don't get a license
		ulong steamID = 76561199999999999;
		ulong myID = userID;

		// Same early return: no license, no callback pump, no downloads.
		if (myID > steamID)
		{
			mVACBan = false;
			mLicense = false;
			mPrivate = false;
			mLicenseCheckDone = true;
			return;
		}

		mLicense = true;
		mLicenseCheckDone = true;

		// Steam callbacks only fire from RunCallbacks. This pumps them every 0.1 s for the life of
		// the object.
		InvokeRepeating("RunCallbacks", 0.001f, 0.1f);
		DownloadAllItems(false);
	}

	/// <summary>
	/// Steam callbacks must be executed.
	/// </summary>

	[TNet.DoNotObfuscate]
	void RunCallbacks () { SteamAPI.RunCallbacks(); }

	/// <summary>
	/// Listen to all events.
	/// </summary>

	void RegisterListeners ()
	{
		// Called when the item has been downloaded and it's no longer in 'downloading' state.
		mCallbacks.Add(Callback<DownloadItemResult_t>.Create(delegate (DownloadItemResult_t val)
		{
			ResultCallback del;
			ulong id = val.m_nPublishedFileId.m_PublishedFileId;

			// A download's callbacks fire at most once, then are removed.
			if (mOnDownload.TryGetValue(id, out del) && del != null)
			{
				if (val.m_eResult == EResult.k_EResultOK) del(true, null);
				else del(false, "Download failed: " + val.m_eResult.ToString());
				mOnDownload.Remove(id);
			}
			mDownloads.Remove(id);

			// mCompletedDownloads counts items finished while others are still queued. It resets
			// to 0 once the queue empties.
			if (mDownloads.size == 0) mCompletedDownloads = 0;
			else mCompletedDownloads++;
		}));

		// Called on subscription change.
		mCallbacks.Add(Callback<RemoteStoragePublishedFileSubscribed_t>.Create(delegate (RemoteStoragePublishedFileSubscribed_t val)
		{
			// Subscription events for other apps are ignored. A new subscription to an item for
			// this app is force-downloaded.
			if (val.m_nAppID == SteamUtils.GetAppID())
			{
				DownloadItem(val.m_nPublishedFileId.m_PublishedFileId, OnDownloadFinished, true);

				if (onSubscriptionChange != null)
					onSubscriptionChange();
			}
		}));

		// Called on unsubscription change.
		mCallbacks.Add(Callback<RemoteStoragePublishedFileUnsubscribed_t>.Create(delegate (RemoteStoragePublishedFileUnsubscribed_t val)
		{
			if (val.m_nAppID == SteamUtils.GetAppID() && onSubscriptionChange != null)
				onSubscriptionChange();
		}));

		EnableNetworkingSupport();

		// Stats and achievements need to be synchronized at start
		SteamUserStats.RequestCurrentStats();
	}

	/// <summary>
	/// Called when a mod is downloaded when it's subscribed to from within a browser.
	/// </summary>

	static void OnDownloadFinished (bool success, string errMsg) { if (success && onSubscriptionChange != null) onSubscriptionChange(); }

	/// <summary>
	/// Enable support for P2P networking and callbacks.
	/// </summary>

	void EnableNetworkingSupport ()
	{
		// Register a callback to automatically accept friend connections.
		mCallbacks.Add(Callback<P2PSessionRequest_t>.Create(delegate (P2PSessionRequest_t val)
		{
			// Invoked when we recieve a new connection from somebody.
			if (TNet.TNServerInstance.isListening && HasFriend(val.m_steamIDRemote))
			{
				// Auto-accept the connection.
				SteamNetworking.AcceptP2PSessionWithUser(val.m_steamIDRemote);
			}
		}));

		// Callback on connection issues
		mCallbacks.Add(Callback<P2PSessionConnectFail_t>.Create(delegate (P2PSessionConnectFail_t val)
		{
			if (TNet.TNServerInstance.isListening)
			{
				CSteamID id = val.m_steamIDRemote;
				TNet.TcpProtocol prot;

				if (mOpen.TryGetValue(id, out prot))
				{
					P2PConnection con = (prot.custom as P2PConnection);
					if (con != null) con.OnDisconnect();
				}
			}
			// On a P2P failure the pending timeout is dropped and the cancel runs at once.
			CancelInvoke("CancelConnect");
			CancelConnect();
		}));

		// Callback to respond to friend ping (TNet setting 'link')
		mCallbacks.Add(Callback<GameRichPresenceJoinRequested_t>.Create(delegate (GameRichPresenceJoinRequested_t val)
		{
			if (!TNet.TNManager.isConnected && !TNet.TNManager.isTryingToConnect)
			{
				UIStatusBar.Show(Localization.Get("Connecting", true), Localization.Get("Please wait", true), 1000f);
				// Symbols are stripped and square brackets swapped for braces, so the name cannot
				// carry NGUI markup.
				TNet.TNManager.playerName = NGUIText.StripSymbols(PlayerPrefs.GetString("username", username))
					.Replace('[', '{').Replace(']', '}');

				// Connect to server
				string url = val.m_rgchConnect;
				// The join string carries the "+connect " prefix written by AllowFriendsToJoin.
				// Removing it leaves either a Steam ID or an endpoint.
				url = url.Replace("+connect ", string.Empty);

				if (!Steam.Connect(url))
				{
					TNet.TNManager.Connect(url);
				}
			}
			else GameAudio.PlayError();
		}));

		TNet.TNManager.onDisconnect += OnDisconnect;
		TNet.TNManager.onConnect += OnConnect;
		TNet.TNManager.onUpdate += OnUpdate;
	}

	/// <summary>
	/// Handle connection successes and failures.
	/// </summary>

	static void OnConnect (bool success, string msg)
	{
		// Presence shows the server name only on success. Joining is allowed only if the game
		// setting also permits it.
		if (success) SetPresence("Server", Game.currentServerName);
		AllowFriendsToJoin(success && Game.allowFriendsToJoin);
	}

	/// <summary>
	/// Handle disconnects.
	/// </summary>

	static void OnDisconnect ()
	{
		// Close the channel with peers when the connection closes
		if (mIsActive && TNet.TNServerInstance.isActive)
		{
			// When hosting, the peer link stored on the manager is told to disconnect.
			P2PConnection conn = (TNet.TNManager.custom as P2PConnection);
			if (conn != null) conn.OnDisconnect();
		}

		AllowFriendsToJoin(false);
		SetPresence("Server", string.Empty);
	}

	/// <summary>
	/// Connection has failed to anything -- hide the status bar and cancel the connection.
	/// </summary>

	void CancelConnect ()
	{
		P2PConnection con = (TNet.TNManager.custom as P2PConnection);

		// Only a P2P attempt still marked as connecting is cancelled. An established link is left
		// alone.
		if (con != null && con.connecting)
		{
			TNet.TNManager.client.stage = TNet.TcpProtocol.Stage.NotConnected;
			// onConnect(false) goes through OnConnect, so friend-join presence is also switched
			// off.
			TNet.TNManager.onConnect(false, "Unable to connect");
			TNet.TNManager.custom = null;
		}
	}

	/// <summary>
	/// Connect to the specified server. "str" can be either a friends's user ID or an IP address.
	/// </summary>

	static public bool Connect (string str)
	{
		ulong id;

		// A string with no dot that parses as a ulong is treated as a Steam ID and connected over
		// P2P. An IP or host string returns false, and the caller falls back to a normal TNet
		// connect.
		if (mInst != null && isActive && !str.Contains(".") && ulong.TryParse(str, out id))
		{
			mInst.ConnectP2P(new CSteamID(id));
			return true;
		}
		return false;
	}

	/// <summary>
	/// Attempt to connect via a P2P protocol.
	/// </summary>

	void ConnectP2P (CSteamID id)
	{
		// Only one connection attempt at a time. Nothing happens if a custom connection exists or
		// TNet is already connected or connecting.
		if (TNet.TNManager.custom == null && !TNet.TNManager.isConnected && !TNet.TNManager.isTryingToConnect && mInst != null)
		{
			// Any earlier timeout is cleared so that only one CancelConnect timer is pending.
			CancelInvoke("CancelConnect");
			TNet.TNManager.custom = new P2PConnection { id = id, connecting = true };

			// The client is put into the verifying stage by hand, because no TCP handshake takes
			// place over P2P.
			TNet.TNManager.client.stage = TNet.TcpProtocol.Stage.Verifying;

			// Write the Connect packet
			BinaryWriter writer = BeginSend(TNet.Packet.RequestID);
			writer.Write(20171213);
			writer.Write(TNet.TNManager.playerName);
			TNet.Serialization.Write(writer, TNet.TNManager.playerData);
			EndSend(id);
			// If no reply arrives within 8 seconds, CancelConnect reports the attempt as failed.
			Invoke("CancelConnect", 8f);
		}
	}

	/// <summary>
	/// Synchronous send used by SteamNetworking. Buffer size must match the size parameter.
	/// IMPORTANT: Buffer can actually have a size that is larger than the value returned by 'size' parameter.
	/// </summary>

	static bool Send (CSteamID id, byte[] data, int offset, int size)
	{
		// SendP2PPacket always reads from index 0 of the array. Data that starts at 0 can be sent
		// in place.
		if (offset == 0)
		{
			bool success = SteamNetworking.SendP2PPacket(id, data, (uint)size, EP2PSend.k_EP2PSendReliable, 0);

			if (!success)
			{
				Debug.LogError("P2P failed to send the packet (" + size + " bytes)");
			}
			return success;
		}

		// Copy the needed chunk into the buffer
		TNet.Buffer buffer = TNet.Buffer.Create();
		BinaryWriter writer = buffer.BeginWriting(false);
		writer.Write(data, offset, size);
		buffer.EndWriting();

		// Send the chunk
		bool sent = SteamNetworking.SendP2PPacket(id, buffer.buffer, (uint)size, EP2PSend.k_EP2PSendReliable, 0);

		if (!sent)
		{
			Debug.LogError("P2P failed to send the packet (" + size + " bytes)");
		}

		// Done
		buffer.Recycle(true);
		return sent;
	}

	/// <summary>
	/// Buffer used by the begin-end send functions.
	/// </summary>

	static TNet.Buffer mTempBuffer = null;

	/// <summary>
	/// Since Steam doesn't have a way to prepend packets, we can't just use any of the BeginSend(Packet) functions.
	/// Because of this, we have to use a temporary buffer and then send it with EndSend().
	/// </summary>

	static BinaryWriter BeginSend (TNet.Packet packet)
	{
		// mTempBuffer is a single static slot. Every BeginSend must be followed by EndSend before
		// the next BeginSend, or the earlier buffer is replaced and never sent.
		mTempBuffer = TNet.Buffer.Create();
		return mTempBuffer.BeginPacket(packet);
	}

	/// <summary>
	/// Send the specified packet to the steam ID.
	/// </summary>

	static bool EndSend (CSteamID id)
	{
		if (mTempBuffer != null)
		{
			// EndPacket returns the full packet size. Send then transmits it from offset 0 in one
			// reliable packet.
			int bytes = mTempBuffer.EndPacket();
			bool sent = Send(id, mTempBuffer.buffer, 0, bytes);
			mTempBuffer.Recycle(true);
			mTempBuffer = null;
			return sent;
		}
		// EndSend without a matching BeginSend sends nothing and returns false.
		return false;
	}

	/// <summary>
	/// Steam update function handles channels opening and closing.
	/// </summary>

	static void OnUpdate ()
	{
		// We want to handle the callbacks as quickly as possible while connected via steam
		if (TNet.TNServerInstance.isListening || (TNet.TNManager.custom as P2PConnection) != null)
			SteamAPI.RunCallbacks();

		// Continuously check for incoming packets
		uint size;

		if (!SteamNetworking.IsP2PPacketAvailable(out size, 0))
			return;

		// The read loop holds the mOpen lock, so AddPacketP2P can change the connection tables
		// while the server iterates them.
		lock (mOpen)
		{
			for (; ; )
			{
				// The receive buffer only ever grows, with a 4096-byte minimum. Example: a
				// 10000-byte packet replaces a 4096-byte array with a 10000-byte one, which is
				// then reused for later packets.
				if (mTemp == null || mTemp.Length < size)
				{
					mTemp = new byte[(size < 4096) ? 4096 : (int)size];
				}

				CSteamID id;

				// size goes in as the expected length and comes back as the number of bytes
				// actually read. Only that many bytes are handed on.
				if (SteamNetworking.ReadP2PPacket(mTemp, size, out size, out id, 0))
					AddPacketP2P(id, mTemp, size);

				// Every queued packet is drained in one update. The loop exits only when Steam
				// reports nothing left.
				if (!SteamNetworking.IsP2PPacketAvailable(out size, 0))
					return;
			}
		}
	}

	/// <summary>
	/// Temporary buffer used to store incoming packets.
	/// </summary>

	[System.NonSerialized] static byte[] mTemp = null;

	/// <summary>
	/// Lobby has sent a new P2P packet. Open connection if needed.
	/// </summary>

	static void AddPacketP2P (CSteamID id, byte[] data, uint size)
	{
		TNet.TcpProtocol tc;

		// A peer already in mOpen is known. Its first packet back confirms the link and clears the
		// connecting flag.
		if (mOpen.TryGetValue(id, out tc))
		{
			// The connection has been confirmed
			P2PConnection conn = (tc.custom as P2PConnection);

			if (conn != null && conn.connecting)
			{
				conn.connecting = false;
			}
		}
		else if (TNet.TNServerInstance.isListening)
		{
			// If we're the server, it could be a new connection we haven't heard of before
			P2PConnection pl = new P2PConnection();
			pl.id = id;

			// We need to prevent modifications while TNServer is iterating
			lock (mOpen)
			{
				tc = TNet.TNServerInstance.AddPlayer(pl);
				mOpen[id] = tc;
				mClosed.Remove(id);
			}
		}
		else if (TNet.TNManager.custom != null)
		{
			P2PConnection con = (TNet.TNManager.custom as P2PConnection);
			if (con == null) return;
			con.id = id;

			// This is a new connection
			tc = TNet.TNManager.client.protocol;

			// We need to prevent modifications while TNServer is iterating
			lock (mOpen)
			{
				mOpen[id] = tc;
				mClosed.Remove(id);
			}
		}
		else
		{
			// We're not a server -- this must be one of the old packages not yet processed
			return;
		}

		// Add the packet without interpreting the data just yet
		tc.OnReceive(data, 0, (int)size);
	}

	/// <summary>
	/// Command-line argument that follows "+connect", if there is one.
	/// </summary>

	static internal string autoConnectString
	{
		get
		{
			try
			{
				bool connect = false;
				string[] args = Environment.GetCommandLineArgs();

				if (args != null)
				{
					for (int i = 0; i < args.Length; ++i)
					{
						string val = args[i];
						if (connect) return val;
						if (val == "+connect") connect = true;
					}
				}
			}
			catch (Exception) { }
			return null;
		}
	}

	/// <summary>
	/// Clean up, but only if this is the owner instance.
	/// </summary>

	void OnDestroy ()
	{
		// Only the owning instance shuts Steam down, so destroying a duplicate leaves the active
		// API running.
		if (mInst == this)
		{
			TNet.TNManager.onDisconnect -= OnDisconnect;
			TNet.TNManager.onConnect -= OnConnect;
			TNet.TNManager.onUpdate -= OnUpdate;
			mInst = null;

			// Close all communication channels
			foreach (var p in mOpen) SteamNetworking.CloseP2PSessionWithUser(p.Key);
			foreach (var h in mClosed) SteamNetworking.CloseP2PSessionWithUser(h);
			mClosed.Clear(); mOpen.Clear();

			// Shut down the steam API
			SteamAPI.Shutdown();
			mIsActive = false;
		}
	}

	#region Downloads

	/// <summary>
	/// Number of downloads currently being tracked.
	/// </summary>

	static internal int currentDownloads { get { return mIsActive ? mInst.mDownloads.size : 0; } }

	/// <summary>
	/// Download progress of all queued items.
	/// </summary>

	static internal float downloadProgress
	{
		get
		{
			if (mIsActive && mInst.mDownloads.size != 0)
			{
				// Progress combines finished items with the state of each tracked item. Example:
				// nothing finished yet, two tracked, one at 0.5 and one pending: (0.5 + 0) / 2 =
				// 0.25.
				float totalDone = mInst.mCompletedDownloads;

				for (int i = 0; i < mInst.mDownloads.size; ++i)
				{
					ulong id = mInst.mDownloads.buffer[i];
					uint state = GetItemState(id);

					// Items with no state or an unrecognised state count as fully done. Pending
					// items and items that need an update count as 0.
					if (state == (uint)EItemState.k_EItemStateNone)
					{
						totalDone += 1f;
					}
					else if ((state & (uint)EItemState.k_EItemStateDownloading) != 0)
					{
						totalDone += GetItemDownloadProgress(id);
					}
					else if ((state & (uint)EItemState.k_EItemStateDownloadPending) != 0)
					{
					}
					else if ((state & (uint)EItemState.k_EItemStateNeedsUpdate) != 0)
					{
						// Nothing here
					}
					else
					{
						totalDone += 1f;
					}
				}
				return totalDone / (float)(mInst.mCompletedDownloads + mInst.mDownloads.size);
			}
			// With nothing tracked, or Steam inactive, progress is reported as complete.
			return 1f;
		}
	}

	#endregion
	#region Statistics and achievements

	/// <summary>
	/// Increment an integer stat.
	/// </summary>

	static internal int IncrementStat (string name, bool sync = true)
	{
		// The increment starts from the Steam stat when it is readable, otherwise from
		// PlayerPrefs.
		int val = GetInt(name, 0) + 1;
		SetInt(name, val, sync);
		return val;
	}

	/// <summary>
	/// Get an integer stored on the server. If Steam is not active, will fall back on playerprefs.
	/// </summary>

	static internal int GetInt (string name, int val = 0)
	{
		if (mIsActive)
		{
			int iVal = 0;
			if (SteamUserStats.GetStat(name, out iVal)) return iVal;
		}
		return PlayerPrefs.GetInt(name, val);
	}

	/// <summary>
	/// Get a float stored on the server. If Steam is not active, will fall back on playerprefs.
	/// </summary>

	static internal float GetFloat (string name, float val = 0f)
	{
		if (mIsActive)
		{
			float iVal = 0f;
			if (SteamUserStats.GetStat(name, out iVal)) return iVal;
		}
		return PlayerPrefs.GetFloat(name, val);
	}

	/// <summary>
	/// Set an integer stat.
	/// </summary>

	static internal void SetInt (string name, int val, bool sync = true)
	{
		// PlayerPrefs is always written, so the value survives as a fallback when Steam is
		// inactive or SetStat fails.
		PlayerPrefs.SetInt(name, val);

		if (mIsActive && SteamUserStats.SetStat(name, val))
		{
			if (sync) SteamUserStats.StoreStats();
		}
	}

	/// <summary>
	/// Set a float stat.
	/// </summary>

	static internal void SetFloat (string name, float val, bool sync = true)
	{
		PlayerPrefs.SetFloat(name, val);

		if (mIsActive && SteamUserStats.SetStat(name, val))
		{
			if (sync) SteamUserStats.StoreStats();
		}
	}

	/// <summary>
	/// Unlock a specific achievement.
	/// </summary>

	static internal bool UnlockAchievement (string name, bool sync = true)
	{
		if (mIsActive)
		{
			// If the achievement has already been unlocked, don't do it again
			if (GetAchievement(name)) return false;

			if (SteamUserStats.SetAchievement(name))
			{
				if (sync) SteamUserStats.StoreStats();
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Update the progress of the specified achievement.
	/// </summary>

	static internal void ShowAchievementProgress (string name, int current, int max, bool sync = true)
	{
		if (mIsActive)
		{
			// If the achievement has already been unlocked, don't do it again
			if (GetAchievement(name)) return;

			if (SteamUserStats.IndicateAchievementProgress(name, (uint)current, (uint)max))
			{
				if (sync) SteamUserStats.StoreStats();
			}
		}
	}

	/// <summary>
	/// Clear the specified achievement.
	/// </summary>

	static internal void ClearAchievement (string name)
	{
		if (mIsActive)
		{
			SteamUserStats.ClearAchievement(name);
			SteamUserStats.StoreStats();
		}
	}

	/// <summary>
	/// Send all pending stats and achievements to Steam's servers.
	/// </summary>

	static internal void SyncStatsAndAchievements ()
	{
		if (mIsActive)
		{
			SteamUserStats.StoreStats();
		}
	}

	/// <summary>
	/// Checks the state of an achievement.
	/// </summary>

	static internal bool GetAchievement (string name)
	{
		if (mIsActive)
		{
			bool unlocked;

			if (SteamUserStats.GetAchievement(name, out unlocked))
			{
				return unlocked;
			}
		}
		return false;
	}

	#endregion
	#region Overlay

	/// <summary>
	/// Activates Steam in-game overlay with an optional dialog to open.
	/// </summary>

	static internal void ShowOverlay (string type = "Friends")
	{
		SteamFriends.ActivateGameOverlay(type);
	}

	#endregion
	#region Cloud Computing

	/// <summary>
	/// Save the specified file.
	/// </summary>

	static internal bool SaveFile (string filename, byte[] bytes)
	{
		if (!mIsActive || !SteamRemoteStorage.IsCloudEnabledForApp() || !SteamRemoteStorage.IsCloudEnabledForAccount())
			return false;

		// Null or empty data deletes the cloud file. That counts as success.
		if (bytes != null && bytes.Length > 0)
		{
			return SteamRemoteStorage.FileWrite(filename, bytes, bytes.Length);
		}
		else SteamRemoteStorage.FileDelete(filename);
		return true;
	}

	/// <summary>
	/// Save the specified file.
	/// </summary>

	static internal bool SaveFile (string filename, string localFilePath, bool allowConfigAccess = false)
	{
		if (!mIsActive || !SteamRemoteStorage.IsCloudEnabledForApp() || !SteamRemoteStorage.IsCloudEnabledForAccount())
			return false;

		// An unreadable or empty local file also deletes the cloud copy.
		var bytes = TNet.Tools.ReadFile(localFilePath, allowConfigAccess);

		if (bytes != null && bytes.Length > 0)
		{
			return SteamRemoteStorage.FileWrite(filename, bytes, bytes.Length);
		}
		else SteamRemoteStorage.FileDelete(filename);
		return true;
	}

	/// <summary>
	/// Check to see if the specified file exists.
	/// </summary>

	static internal bool HasFile (string filename)
	{
		string[] files = GetFiles();

		if (files != null)
		{
			foreach (string s in files)
			{
				if (s == filename) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Load the specified file.
	/// </summary>

	static internal byte[] ReadFile (string filename)
	{
		byte[] bytes = null;
		if (!mIsActive) return null;

		if (SteamRemoteStorage.IsCloudEnabledForApp() && SteamRemoteStorage.IsCloudEnabledForAccount())
		{
			int size = SteamRemoteStorage.GetFileSize(filename);
			// A missing or empty cloud file returns null.
			if (size == 0) return null;

			bytes = new byte[size];
			SteamRemoteStorage.FileRead(filename, bytes, bytes.Length);
		}
		return bytes;
	}

	/// <summary>
	/// Delete the specified file.
	/// </summary>

	static internal void DeleteFile (string filename)
	{
		if (mIsActive) SteamRemoteStorage.FileDelete(filename);
	}

	/// <summary>
	/// Get a list of all files on the server.
	/// </summary>

	static internal string[] GetFiles ()
	{
		if (!mIsActive) return null;

		if (!SteamRemoteStorage.IsCloudEnabledForApp() || !SteamRemoteStorage.IsCloudEnabledForAccount())
			return null;

		int count = SteamRemoteStorage.GetFileCount();
		// No cloud files yields null, not an empty array.
		if (count == 0) return null;
		string[] files = new string[count];

		for (int i = 0; i < count; i++)
		{
			int size;
			files[i] = SteamRemoteStorage.GetFileNameAndSize(i, out size);
		}
		return files;
	}

	#endregion
	#region Networking

	/// <summary>
	/// Set the key/value pair, where the key is shown as %key% in the text.
	/// </summary>

	static internal void SetPresence (string key, string text)
	{
		if (!mIsActive) return;
		if (string.IsNullOrEmpty(key)) return;
		// Null text is sent as empty, which clears the value.
		if (string.IsNullOrEmpty(text)) text = string.Empty;
		if (mIsActive) SteamFriends.SetRichPresence(key, text);
	}

	/// <summary>
	/// Adjust the Rich Presence "connect" status.
	/// </summary>

	static void AllowFriendsToJoin (bool allow)
	{
		if (mIsActive)
		{
			if (allow)
			{
				// Open listening port
				if (TNet.TNServerInstance.isActive)
				{
					if (TNet.TNServerInstance.isListening)
					{
						// Friends joining a listening host get this user's Steam ID. Joining a P2P
						// client gets the remote host's ID. A plain TNet connection gets its TCP
						// endpoint.
						SteamFriends.SetRichPresence("connect", "+connect " + mUserID);
					}
					else
					{
						SteamFriends.SetRichPresence("connect", string.Empty);
					}
				}
				else if (TNet.TNManager.client != null && TNet.TNManager.client.custom != null)
				{
					P2PConnection conn = (TNet.TNManager.client.custom as P2PConnection);
					if (conn != null)
					{
						SteamFriends.SetRichPresence("connect", "+connect " + conn.id);
					}
					else
					{
						SteamFriends.SetRichPresence("connect", string.Empty);
					}
				}
				else if (TNet.TNManager.isConnected)
				{
					SteamFriends.SetRichPresence("connect", "+connect " + TNet.TNManager.tcpEndPoint);
				}
				else
				{
					SteamFriends.SetRichPresence("connect", string.Empty);
				}
			}
			else SteamFriends.SetRichPresence("connect", string.Empty);
		}
	}

	#endregion
	#region Workshop

	/// <summary>
	/// Whether there is an upload in progress.
	/// </summary>

	static public bool isUploadInProgress { get { return (mOnUpload != null); } }

	/// <summary>
	/// Get the upload progress values.
	/// </summary>

	static public float workshopUploadPercent
	{
		get
		{
			if (isUploadInProgress)
			{
				ulong current, total;
				SteamUGC.GetItemUpdateProgress(mUpdate, out current, out total);
				// The value returned is current / total. Example: current 30, total 100
				// gives 0.3.
				return (total != 0) ? (float)((double)current / (double)total) : 0f;
			}
			return 1f;
		}
	}

	static UGCUpdateHandle_t mUpdate;

	/// <summary>
	/// Retrieve the upload progress.
	/// </summary>

	static internal bool GetWorkshopUploadProgress (out int current, out int total)
	{
		if (isUploadInProgress)
		{
			ulong c, t;
			SteamUGC.GetItemUpdateProgress(mUpdate, out c, out t);
			// The 64-bit counts are cast to int.
			current = (int)c;
			total = (int)t;
			return true;
		}
		current = 0;
		total = 0;
		return false;
	}

	/// <summary>
	/// Upload the specified mod to the Steam Workshop.
	/// </summary>
	/// <param name="modName">The name of the mod as it's referenced in Documents/Mods folder.</param>
	/// <param name="callback">Completion callback.</param>

	static public void UploadToWorkshop (string modName, ResultCallback callback)
	{
		if (mIsActive)
		{
			string path = TNet.Tools.GetDocumentsPath("Mods/" + modName);
			string filename = Path.Combine(path, "info.txt");

			// Load the existing configuration file, if there is one
			TNet.DataNode node = TNet.DataNode.Read(filename, false);

			if (node == null)
			{
				node = new TNet.DataNode("Version", 0);
				node.SetChild("name", modName);
			}
			// The version number in info.txt is raised and saved before the upload starts, so it
			// goes up even if the upload fails.
			node.value = node.Get<int>() + 1;
			node.Write(filename, TNet.DataNode.SaveType.Text, false, false);

			// "Content" is a relative path of where the actual content is. It doesn't need to be there.
			node.SetChild("content", path);
			UploadToWorkshop(node, callback, filename);
		}
		else if (callback != null) callback(false, "Steam is not active");
	}

	static void UploadToWorkshop (TNet.DataNode config, ResultCallback callback, string configPath = null)
	{
		// Only one upload or preview update can run at a time. mOnUpload doubles as the
		// in-progress flag.
		if (mOnUpload != null)
		{
			if (callback != null) callback(false, "Upload is already in progress");
			return;
		}

		string path = config.GetChild<string>("content");

		if (string.IsNullOrEmpty(path))
		{
			if (callback != null) callback(false, "Missing the 'content' field in the configuration");
			return;
		}

		string preview = Path.Combine(path, config.GetChild<string>("preview", "preview.png"));
		// preview.png is tried first, then the same name ending in .jpg. If neither exists,
		// preview is null and no preview is set.
		preview = TNet.Tools.FindFile(preview, false) ?? TNet.Tools.FindFile(preview.Replace(".png", ".jpg"), false);

		string title = config.GetChild<string>("name");
		string details = config.GetChild<string>("details");
		string[] tags = config.GetChild<string[]>("tags");
		// Without a "note" entry, the change note is "Version N" for the new version.
		string note = config.GetChild<string>("note") ?? ("Version " + config.Get<int>());
		ulong fileID = config.GetChild<ulong>("fileID");

		UploadToWorkshop(path, title, details, preview, tags, note, fileID, delegate (bool success, string errMsg)
		{
			if (success && !string.IsNullOrEmpty(configPath))
			{
				// Remove the 'content' tag, as it's local information
				config.RemoveChild("content");

				// Remember the file ID for future uploads
				config.SetChild("fileID", mFileID);
				config.Write(configPath, TNet.DataNode.SaveType.Text, false, false);
			}
			if (callback != null) callback(success, errMsg);
		});
	}

	/// <summary>
	/// Upload the specified content to the Steam Workshop as a new file or an update to an existing file.
	/// </summary>

	static internal void UploadToWorkshop (string path, string title, string details, string preview, string[] tags, string note, ulong fileID, ResultCallback callback)
	{
		if (!mIsActive)
		{
			callback(false, "Steam is not active");
			return;
		}

		if (mOnUpload != null)
		{
			callback(false, "Upload is already in progress");
			return;
		}

		// First filter out irrelevant files
		string[] files = ModManager.FilterFiles(path, TNet.Tools.FindFiles(path, "*.*", false));

		if (files == null || files.Length == 0)
		{
			callback(false, "No files found at the specified path");
			return;
		}

		// Create a new path and copy all files to it
		string newPath = Path.Combine(Application.temporaryCachePath, "Upload").Replace('\\', '/');
		// The staging folder is emptied on every upload, so files from an earlier mod cannot be
		// included.
		if (Directory.Exists(newPath)) Directory.Delete(newPath, true);

		path = path.Replace('\\', '/');
		// The trailing slashes of both paths are made to match, so Replace maps the source prefix
		// onto the staging folder.
		if (path.EndsWith("/") && !newPath.EndsWith("/")) newPath += "/";
		else if (!path.EndsWith("/") && newPath.EndsWith("/")) newPath = newPath.Substring(0, newPath.Length - 1);

		for (int i = 0; i < files.Length; ++i)
		{
			string file = files[i];
			// Example: source "A/mod" and staging "T/Upload" turn "A/mod/x.txt" into
			// "T/Upload/x.txt".
			string copyPath = file.Replace(path, newPath);
			TNet.Tools.CreatePath(copyPath);
			File.Copy(file, copyPath);
		}

		path = newPath;

		// Open a connection
		mFileID = fileID;
		// mOnUpload and mFileID are static state read by the async result handlers. Both handlers
		// clear mOnUpload when they finish.
		mOnUpload = callback;

		// Start building an update
		if (mFileID == 0)
		{
			// Create a new item, or retrieve existing info
			SteamAPICall_t call = SteamUGC.CreateItem(SteamUtils.GetAppID(), EWorkshopFileType.k_EWorkshopFileTypeFirst);

			mOnCreateWorkshopItem = CallResult<CreateItemResult_t>.Create(delegate(CreateItemResult_t val, bool fail)
			{
				if (fail || val.m_eResult != EResult.k_EResultOK)
				{
					mOnUpload(false, "Failed to create a new workshop item: " + val.m_eResult);
					mOnUpload = null;
				}
				else
				{
					mFileID = val.m_nPublishedFileId.m_PublishedFileId;
					UpdateItem(path, title, details, preview, tags, note);
				}
			});
			mOnCreateWorkshopItem.Set(call);
		}
		else
		{
			// For an existing item, title and details are cleared so that only content, preview,
			// tags and note change.
			title = null;
			details = null;
			UpdateItem(path, title, details, preview, tags, note);
		}
	}

	/// <summary>
	/// Update the workshop item associated with this entry.
	/// </summary>

	static void UpdateItem (string path, string title, string details, string preview, string[] tags, string note)
	{
		// Update the mod
		mUpdate = SteamUGC.StartItemUpdate(SteamUtils.GetAppID(), new PublishedFileId_t(mFileID));
		// Paths are switched to backslashes before Steam receives them.
		path = path.Replace('/', '\\');

		if (!string.IsNullOrEmpty(preview))
		{
			preview = preview.Replace("/", "\\");
		}
		if (!string.IsNullOrEmpty(title))
		{
			SteamUGC.SetItemTitle(mUpdate, title);
			// Visibility is only set when a title is given, which happens for newly created items.
			// Those items start private.
			SteamUGC.SetItemVisibility(mUpdate, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate);
		}
		if (!string.IsNullOrEmpty(details))
		{
			SteamUGC.SetItemDescription(mUpdate, details);
		}
		SteamUGC.SetItemUpdateLanguage(mUpdate, Localization.language);

		if (!string.IsNullOrEmpty(preview))
		{
			SteamUGC.SetItemPreview(mUpdate, preview);
		}
		if (tags != null && tags.Length > 0)
		{
			SteamUGC.SetItemTags(mUpdate, tags);
		}
		if (!string.IsNullOrEmpty(path))
		{
			SteamUGC.SetItemContent(mUpdate, path);
		}
		mOnSubmitWorkshopItem = CallResult<SubmitItemUpdateResult_t>.Create(OnSubmitItemUpdateResult);
		mOnSubmitWorkshopItem.Set(SteamUGC.SubmitItemUpdate(mUpdate, note));
	}

	/// <summary>
	/// Update the preview image of the specified mod.
	/// </summary>

	static public void UpdatePreview (ulong fileID, string path, ResultCallback callback)
	{
		if (!mIsActive)
		{
			callback(false, "Steam is not active");
			return;
		}

		if (mOnUpload != null)
		{
			callback(false, "Upload is already in progress");
			return;
		}

		// Make sure the file exists
		if (!File.Exists(path) || !(path.EndsWith(".png") || path.EndsWith(".jpg")))
		{
			callback(false, path + " is not a valid image file");
			return;
		}

		// Open a connection
		mFileID = fileID;
		mOnUpload = callback;

		mUpdate = SteamUGC.StartItemUpdate(SteamUtils.GetAppID(), new PublishedFileId_t(fileID));
		SteamUGC.SetItemPreview(mUpdate, path);

		mOnSubmitWorkshopItem = CallResult<SubmitItemUpdateResult_t>.Create(OnSubmitItemUpdateResult);
		mOnSubmitWorkshopItem.Set(SteamUGC.SubmitItemUpdate(mUpdate, "Preview texture update"));
	}

	/// <summary>
	/// Called when SteamUGC.SubmitItemUpdate has finished.
	/// </summary>

	static void OnSubmitItemUpdateResult (SubmitItemUpdateResult_t val, bool fail)
	{
		if (fail || val.m_eResult != EResult.k_EResultOK)
		{
			// Failure because the Workshop legal agreement has not been accepted reports an error.
			// It also offers to open the Workshop page for this app.
			if (val.m_bUserNeedsToAcceptWorkshopLegalAgreement)
			{
				mOnUpload(false, "Legal agreement not yet accepted");
				UIDialogWindow.Show("Steam Workshop", "Before publishing items on Steam, you must first agree to the Steam Workshop Legal Agreement.", delegate ()
				{
					OpenURL("steam://url/CommunityFilePage/" + SteamUtils.GetAppID());
				}, null);
			}
			else
			{
				mOnUpload(false, val.m_eResult.ToString());
			}
		}
		else
		{
			PublishedFileId_t pid = new PublishedFileId_t(mFileID);
			// After a successful submit the uploader is subscribed to the item.
			SteamUGC.SubscribeItem(pid);
			mOnUpload(true, null);
		}
		mOnUpload = null;
		mOnSubmitWorkshopItem = null;
	}

	#endregion
	#region Downloads

	/// <summary>
	/// Number of subscribed items on the server.
	/// </summary>

	static internal int subscribedItemCount { get { return mIsActive ? (int)SteamUGC.GetNumSubscribedItems() : 0; } }

	/// <summary>
	/// Get a list of server-subscribed items.
	/// </summary>

	static internal ulong[] GetSubscribedItems ()
	{
		if (mIsActive)
		{
			uint count = SteamUGC.GetNumSubscribedItems();
			// Zero subscriptions yields null, not an empty array.
			if (count == 0) return null;
			PublishedFileId_t[] ids = new PublishedFileId_t[count];
			SteamUGC.GetSubscribedItems(ids, count);

			ulong[] items = new ulong[count];
			for (uint i = 0; i < count; ++i) items[i] = ids[i].m_PublishedFileId;
			return items;
		}
		return null;
	}

	/// <summary>
	/// Get the state of the specified published file ID.
	/// </summary>

	static internal uint GetItemState (ulong fileID)
	{
		if (mIsActive)
		{
			PublishedFileId_t id = new PublishedFileId_t(fileID);
			return SteamUGC.GetItemState(id);
		}
		return (uint)EItemState.k_EItemStateNone;
	}

	/// <summary>
	/// If this is a subscribed published asset, return the disk path to it.
	/// </summary>

	static internal string GetItemPath (ulong fileID)
	{
		if (mIsActive)
		{
			PublishedFileId_t id = new PublishedFileId_t(fileID);
			ulong size;
			string folder;
			uint timestamp;

			// 1024 is the maximum folder path length Steam will fill in.
			if (SteamUGC.GetItemInstallInfo(id, out size, out folder, 1024, out timestamp))
			{
				return folder;
			}
		}
		return null;
	}

	/// <summary>
	/// Download the server-subscribed item.
	/// </summary>

	static internal void DownloadItem (ulong fileID, ResultCallback callback, bool force = false)
	{
		if (mIsActive)
		{
			// Check the current state
			uint state = GetItemState(fileID);

			// If the item is already downloading or pending, the callback is only attached.
			// Delegates combine, so every caller is notified by the single completion event.
			if ((state & (uint)(EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending)) != 0)
			{
				if (callback != null)
				{
					if (mInst.mOnDownload.ContainsKey(fileID))
					{
						mInst.mOnDownload[fileID] += callback;
					}
					else
					{
						mInst.mOnDownload[fileID] = callback;
					}
				}
			}
			else if ((state & (uint)EItemState.k_EItemStateInstalled) != 0 &&
				(state & (uint)EItemState.k_EItemStateNeedsUpdate) == 0 &&
				!force)
			{
				if (callback != null) callback(true, null);
			}
			else if (SteamUGC.DownloadItem(new PublishedFileId_t(fileID), false))
			{
				// The item is tracked in mDownloads from here until its DownloadItemResult_t
				// arrives or it is unsubscribed.
				mInst.mDownloads.Add(fileID, true);

				if (callback != null)
				{
					if (mInst.mOnDownload.ContainsKey(fileID))
					{
						mInst.mOnDownload[fileID] += callback;
					}
					else
					{
						mInst.mOnDownload[fileID] = callback;
					}
				}
			}
			else if (callback != null)
			{
				callback(false, "DownloadItem() failed");
			}
		}
		else if (callback != null) callback(false, "Steam is not available");
	}

	/// <summary>
	/// Get the download progress of an item.
	/// </summary>

	static internal float GetItemDownloadProgress (ulong fileID)
	{
		if (mIsActive)
		{
			ulong downloaded, total;
			PublishedFileId_t id = new PublishedFileId_t(fileID);

			// If download info is unavailable, progress is 0. A zero total reports 1.
			if (!SteamUGC.GetItemDownloadInfo(id, out downloaded, out total))
				return 0f;

			if (total > 0) return (float)((double)downloaded / (double)total);
		}
		return 1f;
	}

	/// <summary>
	/// Subscribe to the specified shared content.
	/// </summary>

	static internal void SubscribeItem (ulong fileID)
	{
		if (mIsActive)
		{
			SteamUGC.SubscribeItem(new PublishedFileId_t(fileID));
		}
	}

	/// <summary>
	/// Unsubscribe from the specified shared content.
	/// </summary>

	static internal void UnsubscribeItem (ulong fileID)
	{
		if (mIsActive)
		{
			// Local tracking and callbacks are dropped first, so no completion callback fires for
			// an item the user has left.
			mInst.mDownloads.Remove(fileID);
			mInst.mOnDownload.Remove(fileID);
			SteamUGC.UnsubscribeItem(new PublishedFileId_t(fileID));
		}
	}

	/// <summary>
	/// Unsubscribe from the shared content at the specified local path.
	/// </summary>

	static internal bool UnsubscribeItem (string path)
	{
		if (mIsActive)
		{
			ulong[] ids = GetSubscribedItems();

			if (ids != null)
			{
				foreach (ulong id in ids)
				{
					PublishedFileId_t pid = new PublishedFileId_t(id);

					ulong size;
					string folder;
					uint timestamp;

					SteamUGC.GetItemInstallInfo(pid, out size, out folder, 1024, out timestamp);

					// Matching is by exact string equality with the install folder, so the path
					// must be in the same form Steam returns.
					if (folder == path)
					{
						SteamUGC.UnsubscribeItem(pid);
						if (onSubscriptionChange != null) onSubscriptionChange();
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Download all subscribed items that still need updating.
	/// </summary>

	static internal void DownloadAllItems (bool force = false)
	{
		if (mIsActive)
		{
			ulong[] ids = GetSubscribedItems();

			if (ids != null)
			{
				foreach (ulong id in ids) DownloadItem(id, null, force);
			}
		}
	}

	/// <summary>
	/// Retrieve the URL at which the content can be found.
	/// </summary>

	static internal string GetItemURL (string path)
	{
		if (mIsActive)
		{
			ulong[] ids = GetSubscribedItems();

			if (ids != null)
			{
				foreach (ulong id in ids)
				{
					PublishedFileId_t pid = new PublishedFileId_t(id);

					ulong size;
					string folder;
					uint timestamp;

					SteamUGC.GetItemInstallInfo(pid, out size, out folder, 1024, out timestamp);

					if (folder == path)
					{
						return "http://steamcommunity.com/sharedfiles/filedetails/?id=" + id;
					}
				}
			}
		}
		return null;
	}

	#endregion

	[System.NonSerialized] static CallResult<CreateItemResult_t> mOnCreateWorkshopItem = null;
	[System.NonSerialized] static CallResult<SubmitItemUpdateResult_t> mOnSubmitWorkshopItem = null;
	[System.NonSerialized] static ResultCallback mOnUpload = null;
	[System.NonSerialized] static ulong mFileID = 0;

	public const int appID = 655780;

	/// <summary>
	/// Single specialized connection type used for steam sockets.
	/// </summary>

	class P2PConnection : TNet.IConnection
	{
		public CSteamID id;
		public bool connecting;
		public bool disconnected;

		public bool isConnected { get { return !disconnected; } }

		public bool SendPacket (TNet.Buffer buffer)
		{
			// The buffer can be larger than packet length due to it being over mtu, so it's split off into multiple packets.

			int offset = buffer.position;
			int end = offset + buffer.size;
			// This is the payload length of the first chunk, read from its own prefix. Each send
			// covers the prefix plus the payload, so totalBytes = length + 4.
			int length = buffer.PeekInt(offset);

			// A zero length prefix means there is nothing to send. The caller is told the send
			// failed.
			if (length == 0) return false;

			// Each chunk in the buffer is a 4-byte length prefix followed by that many bytes.
			// chunkEnd marks where the first chunk's payload begins.
			int chunkEnd = offset + 4;
			int packetCount = 0;

			while (chunkEnd < end)
			{
				// Choke the packet to be sent if its followed by a wrong length
				if (chunkEnd + length > end) break;

				// Worked example: position 0, size 20, first length 6. The first send covers bytes
				// 0..9, offset moves to 10, and chunkEnd becomes 14.
				int totalBytes = length + 4;
				// If any single chunk fails, the whole call reports failure. Chunks already sent
				// stay sent.
				if (!Send(id, buffer.buffer, offset, totalBytes)) return false;

				++packetCount;
				offset += totalBytes;
				// Stop when the last chunk ends exactly at the end of the buffer, so nothing is
				// read past the data.
				if (offset == end) break;

				// Get the new chunk end and length, testing to make sure that we can peek at the next length prefix.
				// A chunk may carry as little as a single payload byte.

				chunkEnd = offset + 4;
				
				// Another length is only read when at least one byte lies beyond the next prefix.
				// In the example, 14 < 20 holds, so the next prefix at offset 10 is read.
				if (chunkEnd < end)
				{
					length = buffer.PeekInt(offset);
				}
				else break;
			}
			return true;
		}

		public void ReceivePacket (out TNet.Buffer buffer)
		{
			buffer = null;
		}

		public void OnDisconnect ()
		{
			if (!disconnected)
			{
				// The flag is set first, so repeated or re-entrant calls do nothing.
				disconnected = true;
				// The peer is told about the disconnect before the session is marked closed.
				BeginSend(TNet.Packet.Disconnect);
				EndSend(id);

				// We need to prevent modifications while TNServer is iterating
				lock (mOpen)
				{
					mOpen.Remove(id);
					// Moving the ID to mClosed lets OnDestroy still close the Steam session with
					// that peer.
					if (!mClosed.Contains(id)) mClosed.Add(id);
				}
				// The manager's connection slot is cleared only if it still points at this
				// connection.
				if (TNet.TNManager.custom == this) TNet.TNManager.custom = null;
			}
		}
	}
}

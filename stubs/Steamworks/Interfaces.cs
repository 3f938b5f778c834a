// Stand-in for the Steam client API's interfaces (friends, networking, cloud files, workshop, user, stats, utils):
// with no client to ask, every call answers "nothing": false, 0, empty, or a 0 (invalid) handle.
using System.Collections.Generic;

namespace Steamworks
{
/// <summary>
/// Friends list, persona, rich presence and overlay. No client: no friends, no name, no overlay.
/// </summary>

static public class SteamFriends
{
	static public string GetPersonaName () { return string.Empty; }
	static public int GetFriendCount (EFriendFlags iFriendFlags) { return 0; }
	static public CSteamID GetFriendByIndex (int iFriend, EFriendFlags iFriendFlags) { return new CSteamID(); }
	static public string GetFriendPersonaName (CSteamID steamIDFriend) { return string.Empty; }
	static public bool HasFriend (CSteamID steamIDFriend, EFriendFlags iFriendFlags) { return false; }
	static public bool SetRichPresence (string pchKey, string pchValue) { return false; }

	/// <summary>
	/// Opens the client's overlay; there is none, so nothing is shown.
	/// </summary>

	static public void ActivateGameOverlay (string pchDialog) { }
	static public void ActivateGameOverlayToWebPage (string pchURL) { }
}

/// <summary>
/// Peer-to-peer packets through the client. No client: nothing is sent or received.
/// </summary>

static public class SteamNetworking
{
	static public bool AcceptP2PSessionWithUser (CSteamID steamIDRemote) { return false; }
	static public bool CloseP2PSessionWithUser (CSteamID steamIDRemote) { return false; }
	static public bool SendP2PPacket (CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0) { return false; }
	static public bool IsP2PPacketAvailable (out uint pcubMsgSize, int nChannel = 0) { pcubMsgSize = 0; return false; }

	static public bool ReadP2PPacket (byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
	{
		pcubMsgSize = 0;
		psteamIDRemote = new CSteamID();
		return false;
	}
}

/// <summary>
/// Cloud files. No client: cloud storage is off and holds no file.
/// </summary>

static public class SteamRemoteStorage
{
	static public bool IsCloudEnabledForAccount () { return false; }
	static public bool IsCloudEnabledForApp () { return false; }
	static public bool FileWrite (string pchFile, byte[] pvData, int cubData) { return false; }
	static public int FileRead (string pchFile, byte[] pvData, int cubDataToRead) { return 0; }
	static public bool FileDelete (string pchFile) { return false; }
	static public int GetFileCount () { return 0; }
	static public int GetFileSize (string pchFile) { return 0; }
	static public string GetFileNameAndSize (int iFile, out int pnFileSizeInBytes) { pnFileSizeInBytes = 0; return string.Empty; }
}

/// <summary>
/// Workshop items. No client: no subscription, no item, and every request fails.
/// </summary>

static public class SteamUGC
{
	static public SteamAPICall_t CreateItem (AppId_t nConsumerAppId, EWorkshopFileType eFileType) { return new SteamAPICall_t(); }
	static public UGCUpdateHandle_t StartItemUpdate (AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) { return new UGCUpdateHandle_t(); }
	static public bool SetItemTitle (UGCUpdateHandle_t handle, string pchTitle) { return false; }
	static public bool SetItemDescription (UGCUpdateHandle_t handle, string pchDescription) { return false; }
	static public bool SetItemUpdateLanguage (UGCUpdateHandle_t handle, string pchLanguage) { return false; }
	static public bool SetItemVisibility (UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) { return false; }
	static public bool SetItemTags (UGCUpdateHandle_t updateHandle, IList<string> pTags) { return false; }
	static public bool SetItemContent (UGCUpdateHandle_t handle, string pszContentFolder) { return false; }
	static public bool SetItemPreview (UGCUpdateHandle_t handle, string pszPreviewFile) { return false; }
	static public SteamAPICall_t SubmitItemUpdate (UGCUpdateHandle_t handle, string pchChangeNote) { return new SteamAPICall_t(); }

	static public EItemUpdateStatus GetItemUpdateProgress (UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal)
	{
		punBytesProcessed = 0;
		punBytesTotal = 0;
		return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
	}

	static public SteamAPICall_t SubscribeItem (PublishedFileId_t nPublishedFileID) { return new SteamAPICall_t(); }
	static public SteamAPICall_t UnsubscribeItem (PublishedFileId_t nPublishedFileID) { return new SteamAPICall_t(); }
	static public uint GetNumSubscribedItems () { return 0; }
	static public uint GetSubscribedItems (PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) { return 0; }
	static public uint GetItemState (PublishedFileId_t nPublishedFileID) { return (uint)EItemState.k_EItemStateNone; }
	static public bool DownloadItem (PublishedFileId_t nPublishedFileID, bool bHighPriority) { return false; }

	static public bool GetItemDownloadInfo (PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
	{
		punBytesDownloaded = 0;
		punBytesTotal = 0;
		return false;
	}

	static public bool GetItemInstallInfo (PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
	{
		punSizeOnDisk = 0;
		pchFolder = null;
		punTimeStamp = 0;
		return false;
	}
}

/// <summary>
/// The logged-in user. No client: nobody is logged in (ID 0).
/// </summary>

static public class SteamUser
{
	static public CSteamID GetSteamID () { return new CSteamID(); }
}

/// <summary>
/// Stats and achievements. No client: none can be read or stored.
/// </summary>

static public class SteamUserStats
{
	static public bool RequestCurrentStats () { return false; }
	static public bool StoreStats () { return false; }
	static public bool GetStat (string pchName, out int pData) { pData = 0; return false; }
	static public bool GetStat (string pchName, out float pData) { pData = 0f; return false; }
	static public bool SetStat (string pchName, int nData) { return false; }
	static public bool SetStat (string pchName, float fData) { return false; }
	static public bool GetAchievement (string pchName, out bool pbAchieved) { pbAchieved = false; return false; }
	static public bool SetAchievement (string pchName) { return false; }
	static public bool ClearAchievement (string pchName) { return false; }
	static public bool IndicateAchievementProgress (string pchName, uint nCurProgress, uint nMaxProgress) { return false; }
}

/// <summary>
/// Client utilities. No client: no app ID (0) and no known country.
/// </summary>

static public class SteamUtils
{
	static public AppId_t GetAppID () { return new AppId_t(); }
	static public string GetIPCountry () { return string.Empty; }
}
}

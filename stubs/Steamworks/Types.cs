// Stand-in for the Steam client API's ID and handle types and its enums: plain values, with 0 as "none".

namespace Steamworks
{
/// <summary>
/// 64-bit Steam account ID.
/// </summary>

public struct CSteamID
{
	public ulong m_SteamID;
	public CSteamID (ulong id) { m_SteamID = id; }
	static public explicit operator ulong (CSteamID id) { return id.m_SteamID; }
	public override string ToString () { return m_SteamID.ToString(); }
}

/// <summary>
/// Application ID.
/// </summary>

public struct AppId_t
{
	public uint m_AppId;
	public AppId_t (uint id) { m_AppId = id; }
	static public bool operator == (AppId_t a, AppId_t b) { return a.m_AppId == b.m_AppId; }
	static public bool operator != (AppId_t a, AppId_t b) { return a.m_AppId != b.m_AppId; }
	public override bool Equals (object obj) { return obj is AppId_t && ((AppId_t)obj).m_AppId == m_AppId; }
	public override int GetHashCode () { return m_AppId.GetHashCode(); }
	public override string ToString () { return m_AppId.ToString(); }
}

/// <summary>
/// ID of a workshop item.
/// </summary>

public struct PublishedFileId_t
{
	public ulong m_PublishedFileId;
	public PublishedFileId_t (ulong id) { m_PublishedFileId = id; }
}

/// <summary>
/// Handle of an asynchronous API call whose answer arrives through a CallResult. 0 is no call.
/// </summary>

public struct SteamAPICall_t { public ulong m_SteamAPICall; }

/// <summary>
/// Handle of a workshop item update in progress. 0 is no update.
/// </summary>

public struct UGCUpdateHandle_t { public ulong m_UGCUpdateHandle; }

public enum EResult { k_EResultOK = 1 }

[System.Flags]
public enum EFriendFlags { k_EFriendFlagImmediate = 0x04, k_EFriendFlagClanMember = 0x08, k_EFriendFlagAll = 0xFFFF }

[System.Flags]
public enum EItemState { k_EItemStateNone = 0, k_EItemStateInstalled = 4, k_EItemStateNeedsUpdate = 8, k_EItemStateDownloading = 16, k_EItemStateDownloadPending = 32 }

public enum EItemUpdateStatus { k_EItemUpdateStatusInvalid = 0 }
public enum EP2PSend { k_EP2PSendReliable = 2 }
public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPrivate = 2 }
public enum EWorkshopFileType { k_EWorkshopFileTypeFirst = 0 }
}

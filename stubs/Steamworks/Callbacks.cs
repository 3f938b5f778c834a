// Stand-in for the Steam client API's callback registration and callback structs: without a client none ever fires.

namespace Steamworks
{
/// <summary>
/// Listener for one kind of event the client broadcasts; its delegate is called from SteamAPI.RunCallbacks.
/// </summary>

public class Callback<T>
{
	public delegate void DispatchDelegate (T param);
	DispatchDelegate mFunc;

	/// <summary>
	/// Registers the delegate for events of type T.
	/// </summary>

	static public Callback<T> Create (DispatchDelegate func) { return new Callback<T> { mFunc = func }; }
}

/// <summary>
/// Listener for the answer to one asynchronous API call.
/// </summary>

public class CallResult<T>
{
	public delegate void APIDispatchDelegate (T param, bool bIOFailure);
	APIDispatchDelegate mFunc;
	SteamAPICall_t mCall;

	static public CallResult<T> Create (APIDispatchDelegate func = null) { return new CallResult<T> { mFunc = func }; }

	/// <summary>
	/// Waits for the answer to the specified call (replacing the delegate if one is given).
	/// </summary>

	public void Set (SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
	{
		if (func != null) mFunc = func;
		mCall = hAPICall;
	}
}

public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; }
public struct SubmitItemUpdateResult_t { public EResult m_eResult; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }
public struct DownloadItemResult_t { public PublishedFileId_t m_nPublishedFileId; public EResult m_eResult; }
public struct RemoteStoragePublishedFileSubscribed_t { public PublishedFileId_t m_nPublishedFileId; public AppId_t m_nAppID; }
public struct RemoteStoragePublishedFileUnsubscribed_t { public AppId_t m_nAppID; }
public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }
public struct P2PSessionConnectFail_t { public CSteamID m_steamIDRemote; }
public struct GameRichPresenceJoinRequested_t { public string m_rgchConnect; }
}

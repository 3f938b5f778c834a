using UnityEngine;

/// <summary>
/// Twitch streaming settings: the channel and chat account the game works with, and what the stream's viewers
/// may do. They are kept in the player's preferences.
/// </summary>

static public class Twitch
{
	/// <summary>
	/// Streamer mode: the game shows the stream's chat and lets its viewers take part.
	/// </summary>

	static public bool streamerMode { get { return PlayerPrefs.GetInt("Twitch Mode", 0) != 0; } set { PlayerPrefs.SetInt("Twitch Mode", value ? 1 : 0); } }

	/// <summary>
	/// Whether the stream's chat messages are echoed in the game's chat.
	/// </summary>

	static public bool echoChat { get { return PlayerPrefs.GetInt("Twitch Chat", 1) != 0; } set { PlayerPrefs.SetInt("Twitch Chat", value ? 1 : 0); } }

	/// <summary>
	/// Whether the stream's viewers may revive the streamer.
	/// </summary>

	static public bool allowRevive { get { return PlayerPrefs.GetInt("Twitch Revive", 0) != 0; } set { PlayerPrefs.SetInt("Twitch Revive", value ? 1 : 0); } }

	/// <summary>
	/// Channel that is streamed to.
	/// </summary>

	static public string channel { get { return PlayerPrefs.GetString("Twitch Channel"); } set { PlayerPrefs.SetString("Twitch Channel", value); } }

	/// <summary>
	/// Account used to read and write the channel's chat.
	/// </summary>

	static public string userName { get { return PlayerPrefs.GetString("Twitch User"); } set { PlayerPrefs.SetString("Twitch User", value); } }

	/// <summary>
	/// Chat authorization token of that account.
	/// </summary>

	static public string OAuth { get { return PlayerPrefs.GetString("Twitch OAuth"); } set { PlayerPrefs.SetString("Twitch OAuth", value); } }
}

using UnityEngine;

/// <summary>
/// The in-game chat window: chat lines, and the messages and errors the game chat delivers, are added to its filter tabs
/// (each showing the kinds of message it is set to) or, without tabs, to its text list, and its input field is where the
/// player types. Players the player ignores are kept in PlayerPrefs and edited with "/ignore Name".
/// </summary>

public class UIGameChat : MonoBehaviour
{
	static UIGameChat mInst;
	static TNet.List<string> mIgnored;
	static GameChat.MessageType[] mKinds = { GameChat.MessageType.Local, GameChat.MessageType.Faction, GameChat.MessageType.Alliance, GameChat.MessageType.Global };

	public UIPanel panel;
	public UITextList textList;
	public UIInput input;

	void Awake () { mInst = this; }

	void OnDestroy ()
	{
		if (mInst == this) mInst = null;
		GameChat.onMessage -= OnMessage;
		GameChat.onError -= OnError;
	}

	void Start ()
	{
		EventDelegate.Add(input.onSubmit, OnSubmit);
		GameChat.onMessage += OnMessage;
		GameChat.onError += OnError;
	}

	void OnMessage (int playerID, string playerName, string pmName, string text, GameChat.MessageType type)
	{
		// A line handed on with its sender's ID alone shows the name of the player with that ID
		if (string.IsNullOrEmpty(playerName) && playerID != 0)
		{
			TNet.Player p = TNet.TNManager.GetPlayer(playerID);
			if (p != null) playerName = p.name;
		}
		Add(string.IsNullOrEmpty(playerName) ? text : playerName + ": " + text, type == GameChat.MessageType.Private ? new Color(1f, 0.5f, 1f) : Color.white, type);
	}

	void OnError (string text) { AddCurrent(text, Color.red); }

	/// <summary>
	/// Add a white line to the chat.
	/// </summary>

	static public void AddCurrent (string text) { AddCurrent(text, Color.white); }

	/// <summary>
	/// Add a coloured line to the chat: to the filter tabs being shown, or to the chat's text list if it has no tabs.
	/// </summary>

	static public void AddCurrent (string text, Color c) { Add(text, c, null); }

	/// <summary>
	/// Add a line of miscellaneous information (captures, wars, alliances) to the chat: to the filter tabs showing it.
	/// </summary>

	static public void AddMisc (string text, Color c) { Add(text, c, GameChat.MessageType.Custom); }

	/// <summary>
	/// Add the line to each filter tab that shows its type of message (with no type, to the tabs being shown), or to the
	/// chat's text list if it has no tabs.
	/// </summary>

	static void Add (string text, Color c, GameChat.MessageType? type)
	{
		if (mInst == null) return;
		System.Collections.Generic.List<UIChatFilterTab> tabs = UIChatFilterTab.list;
		if (tabs.Count == 0) mInst.textList.Add(NGUIText.EncodeColor(text, c));
		for (int i = 0; i < tabs.Count; ++i) if (Shows(tabs[i], type)) tabs[i].Add(text, c);
	}

	static bool Shows (UIChatFilterTab tab, GameChat.MessageType? type)
	{
		switch (type)
		{
			case null: return tab.isActive;
			case GameChat.MessageType.Local: case GameChat.MessageType.CustomLocal: return tab.localChat;
			case GameChat.MessageType.World: return tab.worldChat;
			case GameChat.MessageType.Global: return tab.globalChat;
			case GameChat.MessageType.Faction: return tab.factionChat;
			case GameChat.MessageType.Alliance: return tab.allianceChat;
			case GameChat.MessageType.Private: return tab.privateChat;
			default: return tab.miscInfo;
		}
	}

	/// <summary>
	/// Colour of a reaction: green for allies (cyan for the player's own faction), red for enemies, the given colour otherwise.
	/// </summary>

	static public Color GetReactionColor (GameFaction.Reaction reaction, Color neutral, bool isMine = false)
	{
		if (isMine) return Color.cyan;
		if (reaction == GameFaction.Reaction.Allied) return Color.green;
		return (reaction == GameFaction.Reaction.Hostile) ? Color.red : neutral;
	}

	/// <summary>
	/// Colour of the faction's reaction to the player's faction; the given colour without a faction.
	/// </summary>

	static public Color GetReactionColor (GameFaction faction, Color neutral)
	{
		if (faction == null) return neutral;
		return GetReactionColor(GameFaction.GetReaction(GameFaction.mine, faction), neutral, faction == GameFaction.mine);
	}

	/// <summary>
	/// Bring up the chat window.
	/// </summary>

	static public void Show ()
	{
		if (mInst == null) return;
		mInst.panel.gameObject.SetActive(true);
		mInst.panel.alpha = 1f;
	}

	/// <summary>
	/// Start a private message to the player: the chat comes up with the message in its input field.
	/// </summary>

	static public void PM (string playerName, string text)
	{
		if (mInst == null) return;
		Show();
		mInst.input.value = "/pm " + playerName + " " + text;
		mInst.input.isSelected = true;
	}

	/// <summary>
	/// Names of the ignored players.
	/// </summary>

	static TNet.List<string> ignored
	{
		get
		{
			if (mIgnored == null)
			{
				mIgnored = new TNet.List<string>();
				string[] names = PlayerPrefs.GetString("Ignored").Split('\n');
				for (int i = 0; i < names.Length; ++i) if (names[i].Length != 0) mIgnored.Add(names[i]);
			}
			return mIgnored;
		}
	}

	/// <summary>
	/// Whether the player is ignored: their invitations and offers are dropped.
	/// </summary>

	static public bool IsIgnoring (string playerName) { return ignored.Contains(playerName); }

	/// <summary>
	/// Send what the player typed: "/pm Name text" to the player, "/ignore Name" starts or stops ignoring the player,
	/// "/local text", "/faction text", "/alliance text" and "/global text" to that kind of chat, any other line to the
	/// world chat.
	/// </summary>

	void OnSubmit ()
	{
		string s = NGUIText.StripSymbols(input.value).Trim();
		input.value = "";
		if (s.Length == 0) return;

		if (s.StartsWith("/pm "))
		{
			int space = s.IndexOf(' ', 4);
			if (space != -1) GameChat.Send(s.Substring(space + 1), s.Substring(4, space - 4));
			return;
		}

		for (int i = 0; i < mKinds.Length; ++i)
		{
			string command = "/" + mKinds[i].ToString().ToLower() + " ";
			if (s.StartsWith(command)) { GameChat.Send(s.Substring(command.Length), mKinds[i]); return; }
		}

		if (!s.StartsWith("/ignore ")) { GameChat.Send(s); return; }

		string name = s.Substring(8).Trim();
		bool ignore = !ignored.Remove(name);
		if (ignore) ignored.Add(name);
		PlayerPrefs.SetString("Ignored", string.Join("\n", ignored.ToArray()));
		AddMisc(name + (ignore ? " is now ignored." : " is no longer ignored."), Color.gray);
	}
}

using UnityEngine;

/// <summary>
/// The in-game chat window: chat lines are added to its text list, and its input field is where the player
/// types. Players the player ignores are kept in PlayerPrefs and edited with "/ignore Name".
/// </summary>

public class UIGameChat : MonoBehaviour
{
	static UIGameChat mInst;
	static TNet.List<string> mIgnored;

	public UIPanel panel;
	public UITextList textList;
	public UIInput input;

	void Awake () { mInst = this; }
	void OnDestroy () { if (mInst == this) mInst = null; }
	void Start () { EventDelegate.Add(input.onSubmit, OnSubmit); }

	/// <summary>
	/// Add a white line to the chat.
	/// </summary>

	static public void AddCurrent (string text) { AddCurrent(text, Color.white); }

	/// <summary>
	/// Add a coloured line to the chat.
	/// </summary>

	static public void AddCurrent (string text, Color c)
	{
		if (mInst != null) mInst.textList.Add(NGUIText.EncodeColor(text, c));
	}

	/// <summary>
	/// Add a line of miscellaneous information (captures, wars, alliances) to the chat.
	/// </summary>

	static public void AddMisc (string text, Color c) { AddCurrent(text, c); }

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
	/// Commands typed into the chat: "/ignore Name" starts or stops ignoring the player.
	/// </summary>

	void OnSubmit ()
	{
		string s = NGUIText.StripSymbols(input.value).Trim();
		if (!s.StartsWith("/ignore ")) return;
		input.value = "";

		string name = s.Substring(8).Trim();
		bool ignore = !ignored.Remove(name);
		if (ignore) ignored.Add(name);
		PlayerPrefs.SetString("Ignored", string.Join("\n", ignored.ToArray()));
		AddMisc(name + (ignore ? " is now ignored." : " is no longer ignored."), Color.gray);
	}
}

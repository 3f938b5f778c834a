// The start: plays the engine's part for the game's scripts. It loads the main-menu scene (SceneSetup builds it),
// shows what the screen shows, then what each frame changes, and takes the player's actions from standard input.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
	const string help = "Actions: type <input> = <text> | click <name or text> | set <toggle> on|off | choose <popup item> | quit";

	static TNet.List<string> mShown = new TNet.List<string>();
	static TextWriter mScreen = Console.Out;

	static void Main ()
	{
		// Standard output shows the screen; the engine's log goes to standard error, as a player writes its own log file
		Console.SetOut(Console.Error);

		// The player runs in the game's folder, where the game's files on disk (such as Export/) are found
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
		SceneSetup.Register();
		SceneManager.LoadScene(SceneSetup.mainMenu);

		// The mods, the localization and the prefabs load until the first window is fully shown
		for (int i = 0; i < 1200 && !Game.isShuttingDown && (UIWindow.current == null || UIWindow.current.finalAlpha < 1f); ++i) Host.Step();

		mShown = Read();
		string window = null;

		for (int i = 0; i < mShown.size; ++i)
		{
			string s = mShown.buffer[i];
			int bar = s.IndexOf(" | ");
			if (bar < 0) { mScreen.WriteLine(s); continue; }
			if (s.Substring(0, bar) != window) mScreen.WriteLine(window = s.Substring(0, bar));
			mScreen.WriteLine("  " + s.Substring(bar + 3));
		}
		mScreen.WriteLine(help);

		for (string line; !Game.isShuttingDown && (line = Console.ReadLine()) != null && line.Trim() != "quit"; )
		{
			line = line.Trim();
			if (line.Length == 0) continue;
			mScreen.WriteLine("> " + line);
			if (Act(line)) Play();
		}
	}

	/// <summary>
	/// Do the player's action as the pointer and keyboard would: typing focuses the input with a click and types
	/// the text into it; a toggle is clicked when it is not already as asked.
	/// </summary>

	static bool Act (string line)
	{
		int space = line.IndexOf(' ');
		string verb = (space < 0) ? line : line.Substring(0, space);
		string rest = (space < 0) ? "" : line.Substring(space + 1).Trim();
		GameObject go = null;

		if (verb == "type" && rest.Contains("="))
		{
			int eq = rest.IndexOf('=');
			go = Find(rest.Substring(0, eq).Trim(), false);
			UIInput input = (go != null) ? go.GetComponent<UIInput>() : null;

			if (input != null)
			{
				UICamera.Click(go);
				input.value = rest.Substring(eq + 1).Trim();
				return true;
			}
		}
		else if (verb == "click" || verb == "choose")
		{
			go = Find(rest, verb == "choose");
			if (go != null) UICamera.Click(go);
		}
		else if (verb == "set" && (rest.EndsWith(" on") || rest.EndsWith(" off")))
		{
			bool on = rest.EndsWith(" on");
			go = Find(rest.Substring(0, rest.LastIndexOf(' ')), false);
			UIToggle toggle = (go != null) ? go.GetComponent<UIToggle>() : null;
			if (toggle == null) go = null;
			else if (toggle.value != on) UICamera.Click(go);
		}

		if (go == null) mScreen.WriteLine("Nothing on the screen answers that. " + help);
		return go != null;
	}

	/// <summary>
	/// The visible control with that name, else the control under the visible label that shows that text (for a
	/// popup item, the item's label).
	/// </summary>

	static GameObject Find (string name, bool item)
	{
		Collider[] cols = UnityEngine.Object.FindObjectsOfType<Collider>();

		for (int i = 0; i < cols.Length && !item; ++i)
		{
			UIWidget w = cols[i].GetComponent<UIWidget>();
			if (cols[i].enabled && w != null && w.isVisible && string.Equals(cols[i].name, name, StringComparison.OrdinalIgnoreCase)) return cols[i].gameObject;
		}

		UILabel[] labels = UnityEngine.Object.FindObjectsOfType<UILabel>();

		for (int i = 0; i < labels.Length; ++i)
		{
			UILabel lbl = labels[i];
			if (!lbl.isVisible || !string.Equals(lbl.text, name, StringComparison.OrdinalIgnoreCase)) continue;
			if (lbl.GetComponent<UIPopupList.Item>() != null) return lbl.gameObject;
			if (item) continue;
			Collider col = NGUITools.FindInParents<Collider>(lbl.gameObject);
			if (col != null && col.enabled) return col.gameObject;
		}
		return null;
	}

	/// <summary>
	/// Play frames, printing what each changes, until nothing has changed for a second (ten seconds at most).
	/// </summary>

	static void Play ()
	{
		for (int quiet = 0, i = 0; quiet < 60 && i < 600 && !Game.isShuttingDown; ++i)
		{
			Host.Step();
			TNet.List<string> now = Read();
			bool changed = false;

			for (int b = 0; b < mShown.size; ++b)
			{
				if (now.Contains(mShown.buffer[b])) continue;
				if (!changed) mScreen.WriteLine("[" + Time.time.ToString("0.00") + " s]");
				mScreen.WriteLine("  - " + mShown.buffer[b]);
				changed = true;
			}

			for (int b = 0; b < now.size; ++b)
			{
				if (mShown.Contains(now.buffer[b])) continue;
				if (!changed) mScreen.WriteLine("[" + Time.time.ToString("0.00") + " s]");
				mScreen.WriteLine("  + " + now.buffer[b]);
				changed = true;
			}
			mShown = now;
			quiet = changed ? 0 : quiet + 1;
		}
		if (Game.isShuttingDown) mScreen.WriteLine("The game has quit.");
	}

	/// <summary>
	/// What the screen shows: each visible window's controls and labels (as "window | item"), and the sound
	/// playing, if any.
	/// </summary>

	static TNet.List<string> Read ()
	{
		TNet.List<string> lines = new TNet.List<string>();
		UIPanel[] panels = UnityEngine.Object.FindObjectsOfType<UIPanel>();
		for (int i = 0; i < panels.Length; ++i) if (panels[i].finalAlpha > 0.001f) Read(panels[i].transform, panels[i].name, lines);
		if (GameAudio.instance != null && GameAudio.instance.audioSource.isPlaying) lines.Add("(a sound plays)");
		return lines;
	}

	static void Read (Transform t, string window, TNet.List<string> lines)
	{
		for (int i = 0; i < t.childCount; ++i)
		{
			GameObject go = t.GetChild(i).gameObject;
			if (!go.activeSelf || go.GetComponent<UIPanel>() != null) continue;
			string s = Describe(go);
			if (s != null) lines.Add(window + " | " + s);
			if (s == null || !s.StartsWith("button")) Read(go.transform, window, lines);
		}
	}

	static string Describe (GameObject go)
	{
		UIWidget w = go.GetComponent<UIWidget>();
		if (w != null && !w.isVisible) return null;
		UIInput input = go.GetComponent<UIInput>();
		if (input != null) return "input " + go.name + " = \"" + input.value + "\"" + (input.isSelected ? " (selected)" : "");
		UIToggle toggle = go.GetComponent<UIToggle>();
		if (toggle != null) return "toggle " + go.name + (toggle.value ? " [x]" : " [ ]");
		UIProgressBar bar = go.GetComponent<UIProgressBar>();
		if (bar != null) return "slider " + go.name + " = " + bar.value.ToString("0.00");
		UIPopupList list = go.GetComponent<UIPopupList>();
		if (list != null) return "list " + go.name + " = " + list.value;
		UIButton button = go.GetComponent<UIButton>();
		UILabel caption = go.GetComponentInChildren<UILabel>();
		if (button != null) return "button " + go.name + ((caption != null && caption.text != go.name) ? " \"" + caption.text + "\"" : "") + (button.isEnabled ? "" : " (disabled)");
		UILabel lbl = w as UILabel;
		if (lbl != null && lbl.text.Length != 0) return ((go.GetComponent<UIPopupList.Item>() != null) ? "item " : "label " + go.name + ": ") + NGUIText.StripSymbols(lbl.text).Replace("\n", " / ");
		UISprite sp = w as UISprite;
		if (sp != null && !string.IsNullOrEmpty(sp.spriteName)) return "sprite " + go.name + ": " + sp.spriteName;
		return null;
	}
}

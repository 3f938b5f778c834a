/*
 * Keeps one chat tab's channel filters and selected state, and saves both in PlayerPrefs under the
 * GameObject's name. Awake restores the selected state before the toggle starts up. Start then
 * loads the filter flags and hooks the toggle so later changes are saved and show or hide the
 * tab's text list. A right-click menu flips single channels and saves at once. The static list
 * holds every enabled tab, kept by OnEnable and OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Chat filter tab.
/// </summary>

[RequireComponent(typeof(UIToggle))]
public class UIChatFilterTab : MonoBehaviour
{
	static public List<UIChatFilterTab> list = new List<UIChatFilterTab>();

	public UIWidget highlight;
	public UITextList textList;

	public bool localChat = true;
	public bool worldChat = true;
	public bool globalChat = true;
	public bool factionChat = true;
	public bool allianceChat = true;
	public bool privateChat = true;
	public bool miscInfo = true;

	UIToggle mToggle;

	/// <summary>
	/// Whether the tab is active.
	/// </summary>

	public bool isActive { get { return mToggle != null && mToggle.value; } }

	/// <summary>
	/// Cache the components.
	/// </summary>

	void Awake ()
	{
		mToggle = GetComponent<UIToggle>();

		// Legacy code to preserve previous settings if it's missing from PlayerPrefs
		string key = name + " Selected";
		// Only "Tab 1" is given a stored selection when none exists, so it starts selected and the
		// other tabs start unselected.
		if (name == "Tab 1" && !PlayerPrefs.HasKey(key)) PlayerPrefs.SetInt(key, 1);

		// Load settings
		mToggle.startsActive = (PlayerPrefs.GetInt(key) == 1);
		// The text list's visibility follows the restored selection from the start, before any
		// toggle change fires.
		textList.gameObject.SetActive(mToggle.startsActive);
		highlight.alpha = 0f;
	}

	void OnEnable () { list.Add(this); }
	void OnDisable () { list.Remove(this); }

	void Start ()
	{
		Load();

		EventDelegate.Add(mToggle.onChange, delegate()
		{
			// Save the selected state
			PlayerPrefs.SetInt(name + " Selected", mToggle.value ? 1 : 0);

			// Disable or enable the text list
			textList.gameObject.SetActive(mToggle.value);
			// Selecting the tab clears the unread highlight that Add sets on inactive tabs.
			if (mToggle.value) highlight.alpha = 0f;
		});
	}

	/// <summary>
	/// Show a context menu for the tab.
	/// </summary>

	void OnClick ()
	{
		// NGUI reports the right mouse button as touch ID -2, so other clicks leave the menu
		// closed.
		if (UICamera.currentTouchID != -2) return;

		var popup = GameWindows.popupList;
		if (popup == null) return;

		popup.Clear();
		popup.AddItem((localChat ? "(+) " : "     ") + Localization.Get("Local"), "Local");
		popup.AddItem((worldChat ? "(+) " : "     ") + Localization.Get("World"), "World");
		popup.AddItem((globalChat ? "(+) " : "     ") + Localization.Get("Global"), "Global");
		popup.AddItem((factionChat ? "(+) " : "     ") + Localization.Get("Faction"), "Faction");
		popup.AddItem((allianceChat ? "(+) " : "     ") + Localization.Get("Alliance"), "Alliance");
		popup.AddItem((privateChat ? "(+) " : "     ") + Localization.Get("Private"), "Private");
		popup.AddItem((miscInfo ? "(+) " : "     ") + Localization.Get("Other"), "Other");

		// Set replaces any handler left by an earlier menu, so one click flips one channel once.
		EventDelegate.Set(popup.onChange, delegate()
		{
			string key = popup.data as string;

			if (key == "Local") localChat = !localChat;
			else if (key == "World") worldChat = !worldChat;
			else if (key == "Global") globalChat = !globalChat;
			else if (key == "Faction") factionChat = !factionChat;
			else if (key == "Alliance") allianceChat = !allianceChat;
			else if (key == "Private") privateChat = !privateChat;
			else if (key == "Other") miscInfo = !miscInfo;
			Save();
		});
		popup.Show();
	}

	/// <summary>
	/// Save the tab's toggles.
	/// </summary>

	void Save ()
	{
		// A set bit means the channel is hidden, so 0 means everything is shown. The bits do not
		// follow field order: private is 8, faction 32 and alliance 64. Hiding local and faction
		// stores 1 | 32 = 33.
		int flags = 0;
		if (!localChat) flags |= 1;
		if (!worldChat) flags |= 2;
		if (!globalChat) flags |= 4;
		if (!privateChat) flags |= 8;
		if (!miscInfo) flags |= 16;
		if (!factionChat) flags |= 32;
		if (!allianceChat) flags |= 64;
		PlayerPrefs.SetInt(name, flags);
	}

	/// <summary>
	/// Load the tab's toggles.
	/// </summary>

	void Load ()
	{
		// With no saved key, the fields keep their inspector values.
		if (PlayerPrefs.HasKey(name))
		{
			int flags = PlayerPrefs.GetInt(name, 0);
			localChat    = ((flags >> 0) & 1) == 0;
			worldChat    = ((flags >> 1) & 1) == 0;
			globalChat   = ((flags >> 2) & 1) == 0;
			privateChat  = ((flags >> 3) & 1) == 0;
			miscInfo     = ((flags >> 4) & 1) == 0;
			factionChat  = ((flags >> 5) & 1) == 0;
			allianceChat = ((flags >> 6) & 1) == 0;
		}
	}

	/// <summary>
	/// Clear the text.
	/// </summary>

	public void Clear ()
	{
		textList.Clear();
	}

	/// <summary>
	/// Add new text.
	/// </summary>

	public void Add (string text)
	{
		textList.Add(text);
		if (!isActive) highlight.alpha = 1f;
	}

	/// <summary>
	/// Add new text.
	/// </summary>

	public void Add (string text, Color c)
	{
		// Alternate paragraphs are shaded for contrast. An odd count darkens by 10%. An even count
		// brightens by 10% and clamps at 1, so r = 0.95 becomes 1.045 and then 1.
		if ((textList.paragraphCount & 1) == 1)
		{
			c.r *= 0.9f;
			c.g *= 0.9f;
			c.b *= 0.9f;
		}
		else
		{
			c.r *= 1.1f;
			c.g *= 1.1f;
			c.b *= 1.1f;
			if (c.r > 1f) c.r = 1f;
			if (c.g > 1f) c.g = 1f;
			if (c.b > 1f) c.b = 1f;
		}
		textList.Add(NGUIText.EncodeColor(text, c));
		if (!isActive) highlight.alpha = 1f;
	}
}

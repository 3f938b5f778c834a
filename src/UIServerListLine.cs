/*
 * One row of the server list: the name split over two labels, the player count, and a divider
 * whose alpha alternates by row. A click with touch ID -2 opens a popup with Connect and, when the
 * name holds an http or https address, browser and copy options; any other click connects at once.
 * Connect, the menu actions and the tooltip all read the entry and split name stored by Refresh,
 * so Refresh must run first.
 */
using UnityEngine;
using TNet;

/// <summary>
/// List entry in the game server list.
/// </summary>

public class UIServerListLine : MonoBehaviour
{
	public UILabel label0;
	public UILabel label1;
	public UILabel label2;
	public UISprite divider;

	[System.NonSerialized] public ServerList.Entry entry;
	[System.NonSerialized] string[] mSplit;

	public void Refresh (ServerList.Entry entry, int index)
	{
		this.entry = entry;
		// A newline separator takes precedence over '|'; "Alpha|Beta" gives "Alpha" and "Beta",
		// and any parts past the second are not shown.
		mSplit = entry.name.Contains("\n") ? entry.name.Split('\n') : entry.name.Split('|');
		if (mSplit.Length == 1)
		{
			label0.text = entry.name;
			label1.text = string.Empty;
		}
		else
		{
			label0.text = mSplit[0];
			label1.text = mSplit[1];
		}
		label2.text = entry.playerCount.ToString();
		// Odd rows get full divider alpha and even rows 0.75, which stripes the list.
		divider.alpha = ((index & 1) == 1) ? 1f : 0.75f;
	}

	void OnClick ()
	{
		// Clicks do nothing while a connection attempt is under way.
		if (!TNManager.isTryingToConnect)
		{
			if (UICamera.currentTouchID == -2)
			{
				var list = UIGenericPopupList.instance;
				if (list == null) return;

				list.Clear();
				list.isLocalized = false;
				list.AddItem(Localization.Get("Connect", true), Connect);

				// Browser and copy entries are added only when the name contains a scheme, so
				// GetURL finds something for them.
				if (entry.name.Contains("http://") || entry.name.Contains("https://"))
				{
					list.AddItem(Localization.Get("View in Web Browser", true), ViewInWebBrowser);
					list.AddItem(Localization.Get("Copy URL", true), CopyURL);
				}
				list.Show();
			}
			else Connect();
		}
	}

	void Connect ()
	{
		Game.serverInfoURL = GetURL();
		Game.allowFriendsToJoin = true;
		// With no separator, mSplit[0] is the whole name.
		Game.currentServerName = mSplit[0];
		UIStatusBar.Show(Localization.Get("Connecting", true), Localization.Get("Please wait", true), 1000f);
		TNManager.Connect(entry.externalAddress, entry.internalAddress);
	}

	void ViewInWebBrowser () { Steam.OpenURL(GetURL()); }
	void CopyURL () { NGUITools.clipboard = GetURL(); }

	string GetURL ()
	{
		int index = entry.name.IndexOf("http://");

		if (index != -1)
		{
			// Starts scanning after the seven characters of the scheme prefix.
			int end = index + 7;

			for (; end < entry.name.Length; ++end)
			{
				char ch = entry.name[end];
				if (NGUIText.IsSpace(ch)) break;
			}
			return entry.name.Substring(index, end - index);
		}
		else
		{
			index = entry.name.IndexOf("https://");

			if (index != -1)
			{
				int end = index + 8;

				for (; end < entry.name.Length; ++end)
				{
					char ch = entry.name[end];
					if (NGUIText.IsSpace(ch)) break;
				}
				return entry.name.Substring(index, end - index);
			}
		}
		return null;
	}

	/// <summary>
	/// The tooltip shows the full name with '|' turned into line breaks.
	/// </summary>
	void OnTooltip (bool show) { if (show) UIGameTooltip.Show(Localization.Get("Public Server", true), entry.name.Replace('|', '\n')); else UIGameTooltip.Hide(); }
}

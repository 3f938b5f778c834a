/*
 * Shows the lobby's known servers as one line each under a grid, and reuses line objects between
 * refreshes. While enabled, Refresh is subscribed to LobbyClient.onChange, and the client is
 * switched on if needed. Refresh sorts by player count and fills lines through AddLine, which
 * counts them in mSize. It then destroys the lines left over.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Simple script that lists the available servers.
/// </summary>

public class UIServerList : MonoBehaviour
{
	public GameObject prefab;
	public UIGrid grid;
	public UILabel noServers;
	public LobbyClient client;

	/// <summary>
	/// Count of lines filled during the current Refresh; reset to zero at its start.
	/// </summary>
	int mSize = 0;
	List<UIServerListLine> mLines = new List<UIServerListLine>();

	void OnEnable ()
	{
		if (client != null && !client.enabled) client.enabled = true;
		LobbyClient.onChange += Refresh;
		Refresh();
	}

	void OnDisable() { LobbyClient.onChange -= Refresh; }

	void Refresh ()
	{
		mSize = 0;
		var servers = LobbyClient.knownServers;

		// With no servers the existing lines are removed and only the empty label is shown.
		if (servers.list.size > 0)
		{
			servers.SortByPlayers();

			for (int i = 0; i < servers.list.size; ++i)
			{
				var ent = servers.list.buffer[i];
				AddLine(ent, i);
			}

			// Lines past this pass's count are left over from a longer list; with 5 old lines and
			// 3 servers, indices 3 and 4 are destroyed.
			for (int i = mSize; i < mLines.size; ++i)
			{
				var line = mLines.buffer[i];
				NGUITools.Destroy(line.gameObject);
				mLines.buffer[i] = null;
			}

			// Shrinks the list without reallocating; the slots were nulled so they hold no stale
			// references.
			mLines.size = mSize;
			noServers.enabled = false;
			grid.Reposition();
		}
		else
		{
			for (int i = 0; i < mLines.size; ++i)
			{
				NGUITools.Destroy(mLines.buffer[i].gameObject);
				mLines.buffer[i] = null;
			}
			mLines.size = 0;
			noServers.enabled = true;
		}
	}

	void AddLine (ServerList.Entry ent, int index)
	{
		// A new line is created only when there is no existing line at this slot to reuse.
		if (mSize >= mLines.size)
		{
			var obj = NGUITools.AddChild(grid.gameObject, prefab);
			var line = obj.GetComponent<UIServerListLine>();
			line.Refresh(ent, index);
			mLines.Add(line);
		}
		else mLines.buffer[mSize].Refresh(ent, index);
		++mSize;
	}
}

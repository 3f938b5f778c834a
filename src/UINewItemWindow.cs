using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Window that's created when an item is being added for the first time.
/// </summary>

public class UINewItemWindow : MonoBehaviour
{
	[System.NonSerialized]
	static UINewItemWindow mInst;

	public GameObject itemPrefab;
	public UIGrid grid;

	List<InventoryItem> mShown = new List<InventoryItem>();

	void OnEnable () { mInst = this; }
	/// <summary>
	/// Only the active instance clears the static reference, so a second window disabling does not
	/// unset the first.
	/// </summary>
	void OnDisable (){ if (mInst == this) mInst = null; }

	/// <summary>
	/// Create a new notification for the specified inventory item.
	/// </summary>

	void OnShow (InventoryItem item, Quest quest)
	{
		// Each item is shown once per window lifetime; mShown is never cleared, so repeats are
		// ignored.
		if (mShown.Contains(item)) return;
		mShown.Add(item);

		GameObject go = NGUITools.AddChild(grid.gameObject, itemPrefab);
		UINewItem nInv = go.GetComponent<UINewItem>();
		nInv.invItem.item = item;
		nInv.quest = quest;
		grid.Reposition();
	}

	/// <summary>
	/// Notification of a new inventory item being added.
	/// </summary>

	static public void Show (InventoryItem item, Quest quest = null)
	{
		// Notifications are dropped silently while no window is enabled.
		if (mInst != null) mInst.OnShow(item, quest);
	}
}

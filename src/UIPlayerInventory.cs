using UnityEngine;

/// <summary>
/// Opens and arranges the inventory windows of controllable vehicles.
/// </summary>

public class UIPlayerInventory : MonoBehaviour
{
	[System.NonSerialized] static UIPlayerInventory mInst;

	public GameObject prefab;
	public UIGrid grid;

	public delegate void OnShow ();
	static public OnShow onShow;

	static Vector3 mLastPos;

	void OnEnable () { mInst = this; }
	void OnDisable () { mInst = null; }

	/// <summary>
	/// Called from the button.
	/// </summary>

	public void ShowPlayerInventory () { Show(ControllableEntity.controlled, true); }

	/// <summary>
	/// Show the inventory of the player vehicle.
	/// </summary>

	static public void Show () { Show(ControllableEntity.controlled, false); }

	/// <summary>
	/// Show or hide the inventory of the active vehicle.
	/// </summary>

	static public void Toggle () { Show(ControllableEntity.controlled, true); }

	/// <summary>
	/// Highlight the selected inventory item.
	/// </summary>

	static public void Highlight (InventoryItem item)
	{
		ControllableEntity veh = ControllableEntity.mine;
		if (veh == null) return;
		Show(veh, false);
		UIInventory inv = UIInventory.GetIfOpen(veh);
		if (inv != null) inv.Highlight(item);
	}

	/// <summary>
	/// Highlight the selected inventory item.
	/// </summary>

	static public void Highlight (string itemName)
	{
		ControllableEntity veh = ControllableEntity.mine;
		if (veh == null) return;
		Show(veh, false);
		UIInventory inv = UIInventory.GetIfOpen(veh);
		if (inv != null) inv.Highlight(itemName);
	}

	/// <summary>
	/// Hide the specified vehicle's inventory.
	/// </summary>

	static public void Hide (ControllableEntity vehicle)
	{
		if (UIInventory.IsOpen(vehicle)) UIInventory.Close(vehicle);
	}

	/// <summary>
	/// Show or hide the vehicle inventory.
	/// </summary>

	static public void Show (ControllableEntity vehicle, bool hideIfOpen = true)
	{
		// Does nothing until an instance is enabled, since windows are parented to that instance's
		// grid.
		if (mInst == null || vehicle == null) return;
		GameWindows wnd = GameWindows.instance;
		if (wnd == null) return;

		bool reposition = true;

		if (UIInventory.IsOpen(vehicle))
		{
			if (!hideIfOpen) return;
			reposition = false;
			UIInventory.Close(vehicle);
		}
		else
		{
			// Only a closed window for an interactable vehicle opens; an open one closes
			// regardless of interactability.
			if (!vehicle.isInteractable) return;

			GameObject go = NGUITools.AddChild(mInst.grid.gameObject, mInst.prefab);

			// If this is the first vehicle being opened, remove the offset
			if (mInst.grid.transform.childCount == 1)
			{
				go.transform.localPosition = mLastPos;
				reposition = false;
			}

			UIInventory inv = go.GetComponent<UIInventory>();
			Collider[] colliders = inv.GetComponentsInChildren<Collider>();

			foreach (Collider col in colliders)
			{
				// Pressing any collider in the window raises it above the other inventory windows.
				UIEventListener.Get(col.gameObject).onPress = delegate(GameObject g, bool pressed)
				{
					if (pressed) inv.BringToFront();
				};
			}

			inv.Set(vehicle);
			inv.onClose = OnCloseWindow;
			// Starts transparent and fades to full alpha over 0.15 seconds.
			inv.GetComponent<UIPanel>().alpha = 0f;
			TweenAlpha.Begin(go, 0.15f, 1f, 0f);

			UIInventory.UpdateAllDepths();
		}

		// Closing a window leaves the rest where they are; only a newly added second or later
		// window relayouts the grid.
		if (reposition) mInst.grid.Reposition();
		if (onShow != null) onShow();
	}

	/// <summary>
	/// Remove the vehicle inventory window.
	/// </summary>

	static void OnCloseWindow (UIInventory inv)
	{
		Transform trans = inv.transform;
		Vector3 pos = trans.localPosition;
		NGUITools.Destroy(inv.gameObject);
		// The spot is remembered only once the grid is empty, so the next first window reopens
		// where the final one closed.
		if (mInst != null && mInst.grid.transform.childCount == 0) mLastPos = pos;
	}
}

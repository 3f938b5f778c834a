using UnityEngine;

/// <summary>
/// Base class for anything the player may interact with via left-click in the interact menu.
/// </summary>

public class UIInteractableItem : MonoBehaviour
{
	/// <summary>
	/// Callback function that will surface the item's actions in an interactive mini-menu.
	/// </summary>

	public virtual void AddPopupOptions (UIGenericPopupList popup, InventoryItem item) { }
}

using UnityEngine;

/// <summary>
/// A prefab of the construction menu (UICraftableObjectList). A vehicle or a vehicle part dropped on the menu's inventory
/// target is crafted into the controlled vehicle's inventory, if it has the room and the resources it takes.
/// </summary>

public class UICraftableObject : UIPrefabListItem
{
	protected override void OnDragDropRelease (GameObject surface)
	{
		// Found before the drop, which takes a dragged copy out of the menu
		UICraftableObjectList list = GetComponentInParent<UICraftableObjectList>();
		base.OnDragDropRelease(surface);
		if (surface != null && list != null && list.inventoryTarget != null && surface == list.inventoryTarget.gameObject) Craft();
	}

	/// <summary>
	/// Make the item in the controlled vehicle's inventory, taking the resources it takes.
	/// </summary>

	public bool Craft ()
	{
		ControllableEntity ent = ControllableEntity.controlled;
		Inventory inv = (ent != null) ? ent.inventory : null;
		if (item == null || inv == null || !inv.CanStore(item)) return false;

		CraftingRequirement req = item.GetComponent<CraftingRequirement>();
		if (req != null && !req.CheckRequiredResources(true)) return false;
		if (req != null) req.ConsumeResources();
		inv.AddItem(new InventoryItem(item.name), null, true, true);
		return true;
	}
}

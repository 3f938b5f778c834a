using UnityEngine;

/// <summary>
/// One cell of an inventory window: shows the item it holds, its coloured name and its icon, shows the item's tooltip,
/// tells the window when it is pressed so that the window comes to the front, offers the options of the quest the item
/// starts on a right click, and can be dragged onto another cell: onto an attachment point to install the item, onto a
/// cell of another inventory to move the item there, onto another item of the same inventory to swap the two, or onto a
/// container of the player's outpost in the world to put the resource into the outpost.
/// </summary>

public class UIInventoryItem : UIDragDropItem
{
	public UISprite icon;
	public UILabel label;

	/// <summary>
	/// Item shown in the cell, null for an empty compartment.
	/// </summary>

	[System.NonSerialized] public InventoryItem item;

	/// <summary>
	/// Vehicle whose inventory the window shows, if any.
	/// </summary>

	[System.NonSerialized] public ControllableEntity vehicle;

	/// <summary>
	/// Inventory the cell belongs to.
	/// </summary>

	[System.NonSerialized] public Inventory inventory;

	/// <summary>
	/// Compartment of the inventory the cell stands for.
	/// </summary>

	[System.NonSerialized] public int compartmentID = 0;

	/// <summary>
	/// Called when the cell is pressed.
	/// </summary>

	[System.NonSerialized] public System.Action onPress;

	[System.NonSerialized] protected float mTemp = 293.15f;

	/// <summary>
	/// Show the current item, or an empty cell, at the temperature (K) the tooltip uses.
	/// </summary>

	public void Refresh (float temp)
	{
		mTemp = temp;
		string sprite = (item != null) ? item.Get<string>("sprite") : null;
		label.text = (item != null) ? item.GetColoredName() : string.Empty;
		icon.enabled = !string.IsNullOrEmpty(sprite);
		if (icon.enabled) icon.spriteName = sprite;
	}

	protected override void OnPress (bool isPressed)
	{
		base.OnPress(isPressed);
		if (isPressed && onPress != null) onPress();
	}

	/// <summary>
	/// A right click opens the shared context menu with the options of the quest the item starts, if its data names one.
	/// </summary>

	protected override void OnClick ()
	{
		base.OnClick();
		string quest = (item != null && UICamera.currentTouchID == -2) ? item.Get<string>("initiateQuest") : null;
		System.Type type = !string.IsNullOrEmpty(quest) ? TNet.UnityTools.GetType(quest) : null;
		UIGenericPopupList list = UIGenericPopupList.instance;
		if (type == null || list == null) return;

		list.onChange.Clear();
		list.Clear();
		list.isLocalized = false;
		((Quest)System.Activator.CreateInstance(type)).AddPopupOptions(list, item, vehicle);
		list.Show();
	}

	/// <summary>
	/// Show the item's tooltip at the inventory's temperature and pressure.
	/// </summary>

	protected virtual void OnTooltip (bool show)
	{
		if (show && item != null) LootItem.ShowTooltip(item, true, mTemp, (inventory != null) ? (float)inventory.pressure : 1f);
		else UIGameTooltip.Hide();
	}

	/// <summary>
	/// An item dropped on another cell goes there; one let go over the world rather than over a window goes to the object
	/// under the pointer.
	/// </summary>

	protected override void OnDragDropRelease (GameObject surface)
	{
		base.OnDragDropRelease(surface);
		UIInventoryItem target = (surface != null) ? surface.GetComponentInParent<UIInventoryItem>() : null;
		if (target != null && target != this && item != null) Drop(target);
		else if (item != null && (surface == null || NGUITools.FindInParents<UIRoot>(surface) == null)) Give();
	}

	/// <summary>
	/// Put as much of the item's resource as fits into the outpost of the world object under the pointer, if it's a drop
	/// target (UIInventoryDropTarget) and a container of that resource in an outpost of the player's faction: the reverse
	/// of the container's Take. Let go over anything else, the item is ejected beside the vehicle.
	/// </summary>

	protected virtual void Give ()
	{
		Camera cam = MainCamera.instance;
		RaycastHit hit;
		if (cam == null || inventory == null || !Physics.Raycast(cam.ScreenPointToRay(UICamera.lastEventPosition), out hit, 1000f, -1, QueryTriggerInteraction.Ignore)) return;
		if (hit.collider.GetComponentInParent<UIInventoryDropTarget>() == null) { inventory.Eject(item, true); return; }
		ContainerObject co = hit.collider.GetComponentInParent<ContainerObject>();
		FactionOutpost fo = (co != null && co.capacity.name == item.name) ? co.outpost : null;
		if (fo == null || fo.faction == null || fo.faction != GameFaction.mine) return;

		double mols = item.value * fo.TestAdjustResource(item.name, item.value);
		if (mols == 0.0) { GameAudio.PlayError(); return; }
		fo.AdjustResource(item.name, mols, true, true);
		inventory.AdjustResource(item.name, -mols, true);
	}

	/// <summary>
	/// Install the item in the attachment point, swap it with another item of the inventory, or move it to another inventory.
	/// </summary>

	protected virtual void Drop (UIInventoryItem target)
	{
		UIAttachmentPoint point = target as UIAttachmentPoint;
		if (point != null) { if (point.ap.CanAttach(item)) point.ap.Install(item, inventory); }
		else if (target.inventory == inventory) { if (target.item != null) inventory.Swap(item, target.item); }
		else if (target.inventory != null && target.inventory.CanStore(item)) inventory.Transfer(item, target.inventory);
	}
}

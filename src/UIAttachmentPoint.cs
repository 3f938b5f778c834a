using UnityEngine;

/// <summary>
/// A cell of an inventory window that stands for one of the vehicle's attachment points: it shows the item equipped
/// there as an inventory cell shows its item, and the attachment point's tooltip. Dragged onto another attachment point
/// the two swap their parts; dragged onto an inventory cell the part goes into that inventory.
/// </summary>

public class UIAttachmentPoint : UIInventoryItem
{
	/// <summary>
	/// Attachment point the cell stands for.
	/// </summary>

	[System.NonSerialized] public VehicleAttachmentPoint ap;

	protected override void OnTooltip (bool show) { ap.OnTooltip(show); }

	protected override void Drop (UIInventoryItem target)
	{
		UIAttachmentPoint point = target as UIAttachmentPoint;
		if (point != null) ap.Swap(point.ap);
		else if (target.inventory != null && target.inventory.CanStore(item) && target.inventory.AddItem(item)) ap.item = null;
	}
}

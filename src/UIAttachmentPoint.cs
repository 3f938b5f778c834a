/// <summary>
/// A cell of an inventory window that stands for one of the vehicle's attachment points: it shows the
/// item equipped there as an inventory cell shows its item.
/// </summary>

public class UIAttachmentPoint : UIInventoryItem
{
}

/// <summary>
/// A component whose object can be stored in an inventory as an item: a vehicle part, or an entity such as a vehicle.
/// </summary>

public interface IInventoryItem
{
	/// <summary>
	/// Inventory volume the object needs, in cubic decimeters. 1000 = 1 cubic meter.
	/// </summary>

	double requiredCargoSpace { get; }

	/// <summary>
	/// Title of the object's tooltip.
	/// </summary>

	string tooltipTitle { get; }
}

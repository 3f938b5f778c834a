using UnityEngine;

/// <summary>
/// What crafting an object takes, and the room the object takes in an inventory once made.
/// </summary>

public class CraftingRequirement : MonoBehaviour
{
	[Tooltip("Inventory volume the object takes, in cubic decimeters. 1000 = 1 cubic meter.")]
	public double sizeInInventory = 1000.0;

	/// <summary>
	/// Set on the parts a starter vehicle comes with.
	/// </summary>

	[System.NonSerialized] public bool starterItem = false;
}

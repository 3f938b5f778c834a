using UnityEngine;

/// <summary>
/// One cell of an inventory window: shows the item it holds, its coloured name and its icon, and tells the
/// window when it is pressed so that the window comes to the front.
/// </summary>

public class UIInventoryItem : MonoBehaviour
{
	public UISprite icon;
	public UILabel label;

	/// <summary>
	/// Item shown in the cell, null for an empty compartment.
	/// </summary>

	[System.NonSerialized] public InventoryItem item;

	/// <summary>
	/// Compartment of the inventory the cell stands for.
	/// </summary>

	[System.NonSerialized] public int compartmentID = 0;

	/// <summary>
	/// Called when the cell is pressed.
	/// </summary>

	[System.NonSerialized] public System.Action onPress;

	/// <summary>
	/// Show the current item, or an empty cell.
	/// </summary>

	public void Refresh (float temp)
	{
		string sprite = (item != null) ? item.Get<string>("sprite") : null;
		label.text = (item != null) ? item.GetColoredName() : string.Empty;
		icon.enabled = !string.IsNullOrEmpty(sprite);
		if (icon.enabled) icon.spriteName = sprite;
	}

	protected void OnPress (bool isPressed) { if (isPressed && onPress != null) onPress(); }
}

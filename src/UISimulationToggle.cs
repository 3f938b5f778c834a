using UnityEngine;

/// <summary>
/// Simulation toggle used to toggle between simulation tiers.
/// </summary>

public class UISimulationToggle : MonoBehaviour
{
	public UIToggle toggle;
	public UILabel label;
	public UIWidget bg;
	public UIWidget fg;

	[System.NonSerialized] public int tier;

	/// <summary>
	/// Whether this simulation tier is selected.
	/// </summary>

	public bool isSelected { get { return toggle.value; } }

	/// <summary>
	/// Hide the toggle when no longer in use.
	/// </summary>

	public void Hide () { gameObject.SetActive(false); }

	/// <summary>
	/// Refresh the widget visuals based on the current tier.
	/// </summary>

	public void Refresh (int tier)
	{
		this.tier = tier;
		// A tier of 3 shows as "+3".
		label.text = "+" + tier;

		// Foreground uses the tier's quality colour, background half of it and the label a fifth,
		// keeping each widget's own alpha.
		Color c = InventoryItem.GetQualityColor(tier);
		fg.SetColorNoAlpha(c);
		bg.SetColorNoAlpha(c * 0.5f);
		label.SetColorNoAlpha(c * 0.2f);
		gameObject.SetActive(true);
	}
}

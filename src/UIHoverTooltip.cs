using UnityEngine;

/// <summary>
/// Shows a title and text in the game's tooltip while the pointer hovers over this object.
/// </summary>

public class UIHoverTooltip : MonoBehaviour
{
	public string title;
	public string text;

	/// <summary>
	/// Whether title and text are localization keys.
	/// </summary>

	public bool isLocalized = true;

	void OnTooltip (bool show)
	{
		if (show) UIGameTooltip.Show(null, Color.white, title, null, text, null, isLocalized);
		else UIGameTooltip.Hide();
	}
}

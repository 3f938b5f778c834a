// Stand-in for the UI library's UITooltip: the library's tooltip window, which Hide clears and hides.
using UnityEngine;

/// <summary>
/// The library's tooltip window: a label over a background.
/// </summary>

public class UITooltip : MonoBehaviour
{
	static UITooltip mInstance;

	/// <summary>
	/// Label with the tooltip text.
	/// </summary>

	public UILabel text;

	/// <summary>
	/// Background widget behind the text.
	/// </summary>

	public UIWidget background;

	void Awake () { mInstance = this; }
	void OnDestroy () { if (mInstance == this) mInstance = null; }

	/// <summary>
	/// Clear the tooltip text and make the tooltip transparent.
	/// </summary>

	static public void Hide ()
	{
		if (mInstance == null) return;
		if (mInstance.text != null) { mInstance.text.text = ""; mInstance.text.alpha = 0f; }
		if (mInstance.background != null) mInstance.background.alpha = 0f;
	}
}

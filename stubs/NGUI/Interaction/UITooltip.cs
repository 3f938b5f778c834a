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

	protected virtual void Awake () { mInstance = this; }
	protected virtual void OnDestroy () { if (mInstance == this) mInstance = null; }

	/// <summary>
	/// Hide the tooltip that is up, whichever tooltip window shows it.
	/// </summary>

	static public void Hide () { if (mInstance != null) mInstance.OnHide(); }

	/// <summary>
	/// Clear the tooltip text and make the tooltip transparent.
	/// </summary>

	protected virtual void OnHide ()
	{
		if (text != null) { text.text = ""; text.alpha = 0f; }
		if (background != null) background.alpha = 0f;
	}
}

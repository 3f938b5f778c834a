// Stand-in for the UI library's UIButton: runs its onClick list when clicked with the left button while enabled (right and middle clicks are not its), and tints its widget by state.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A clickable button.
/// </summary>

public class UIButton : MonoBehaviour
{
	/// <summary>
	/// The button whose onClick list is running.
	/// </summary>

	static public UIButton current;

	/// <summary>
	/// Run on click.
	/// </summary>

	public List<EventDelegate> onClick = new List<EventDelegate>();

	/// <summary>
	/// Colour of the disabled button.
	/// </summary>

	public Color disabledColor = Color.grey;

	[System.NonSerialized] bool mIsEnabled = true;
	[System.NonSerialized] bool mHasColor = false;
	[System.NonSerialized] Color mDefaultColor;

	/// <summary>
	/// Whether the button reacts to clicks: its collider's state when it has one (a pointer cannot hit a disabled
	/// collider). Setting it updates the colour at once.
	/// </summary>

	public bool isEnabled
	{
		get
		{
			if (!enabled) return false;
			Collider c = GetComponent<Collider>();
			return (c != null) ? c.enabled : mIsEnabled;
		}
		set
		{
			if (isEnabled == value) return;
			Collider c = GetComponent<Collider>();
			if (c != null) c.enabled = value;
			else mIsEnabled = value;
			UpdateColor(true);
		}
	}

	/// <summary>
	/// Tint the widget on this object: its own colour when enabled, disabledColor when not (always at once: colours are not tweened here).
	/// </summary>

	public void UpdateColor (bool instant)
	{
		UIWidget w = GetComponent<UIWidget>();
		if (w == null) return;
		if (!mHasColor) { mHasColor = true; mDefaultColor = w.color; }
		w.color = isEnabled ? mDefaultColor : disabledColor;
	}

	void OnClick ()
	{
		if (!isEnabled || UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3) return;
		UIButton prev = current;
		current = this;
		EventDelegate.Execute(onClick);
		current = prev;
	}
}

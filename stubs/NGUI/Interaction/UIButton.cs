// Stand-in for the UI library's UIButton: runs its onClick list when clicked while enabled, and tints its target by state.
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
	/// Object whose widget shows the state colour (this object when not set).
	/// </summary>

	public GameObject tweenTarget;

	/// <summary>
	/// Colour of the disabled button.
	/// </summary>

	public Color disabledColor = Color.grey;

	[System.NonSerialized] bool mEnabled = true;
	[System.NonSerialized] bool mHasColor = false;
	[System.NonSerialized] Color mDefaultColor;

	/// <summary>
	/// Whether the button reacts to clicks. Setting it updates the colour at once.
	/// </summary>

	public bool isEnabled
	{
		get { return enabled && mEnabled; }
		set { if (mEnabled != value) { mEnabled = value; UpdateColor(true); } }
	}

	UIWidget GetWidget () { return (tweenTarget != null ? tweenTarget : gameObject).GetComponent<UIWidget>(); }

	/// <summary>
	/// Tint the target: its own colour when enabled, disabledColor when not (always at once: colours are not tweened here).
	/// </summary>

	public void UpdateColor (bool instant)
	{
		UIWidget w = GetWidget();
		if (w == null) return;
		if (!mHasColor) { mHasColor = true; mDefaultColor = w.color; }
		w.color = isEnabled ? mDefaultColor : disabledColor;
	}

	void OnClick ()
	{
		if (!isEnabled) return;
		UIButton prev = current;
		current = this;
		EventDelegate.Execute(onClick);
		current = prev;
	}
}

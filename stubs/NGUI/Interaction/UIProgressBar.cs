// Stand-in for the UI library's UIProgressBar and UISlider: a 0..1 value (optionally in steps) shown by a foreground widget,
// onChange when it changes; the slider also takes its value from presses and drags.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A bar showing a 0..1 value.
/// </summary>

public class UIProgressBar : MonoBehaviour
{
	/// <summary>
	/// The bar whose onChange list is running.
	/// </summary>

	static public UIProgressBar current;

	/// <summary>
	/// Widget showing the value: a sprite's fill amount, otherwise its width as a part of fullSize.
	/// </summary>

	public UIWidget foregroundWidget;

	/// <summary>
	/// Width of the foreground widget at value 1 (taken from it when zero).
	/// </summary>

	public int fullSize = 0;

	/// <summary>
	/// Number of allowed values, from 0 to 1 evenly spaced; 0 or 1 means any value.
	/// </summary>

	public int numberOfSteps = 0;

	/// <summary>
	/// Run when the value changes.
	/// </summary>

	public List<EventDelegate> onChange = new List<EventDelegate>();

	[SerializeField] protected float mValue = 1f;
	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// Current value (0..1, snapped to the steps). Setting it notifies onChange when it changes.
	/// </summary>

	public float value { get { return Snap(mValue); } set { Set(value); } }

	float Snap (float val)
	{
		val = Mathf.Clamp01(val);
		return (numberOfSteps > 1) ? Mathf.Round(val * (numberOfSteps - 1)) / (numberOfSteps - 1) : val;
	}

	/// <summary>
	/// Show the value (once; callers may run it early).
	/// </summary>

	public void Start ()
	{
		if (mStarted) return;
		mStarted = true;
		if (foregroundWidget != null && fullSize == 0) fullSize = foregroundWidget.width;
		ForceUpdate();
	}

	/// <summary>
	/// Change the value; listeners are told only if notify is set and the value changed.
	/// </summary>

	public void Set (float val, bool notify = true)
	{
		val = Snap(val);
		if (Snap(mValue) == val) { mValue = val; return; }
		mValue = val;
		ForceUpdate();

		if (notify)
		{
			UIProgressBar prev = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = prev;
		}
	}

	/// <summary>
	/// Bring the foreground widget in line with the value.
	/// </summary>

	public void ForceUpdate ()
	{
		if (foregroundWidget == null) return;
		UIBasicSprite sp = foregroundWidget as UIBasicSprite;
		if (sp != null && sp.type == UIBasicSprite.Type.Filled) sp.fillAmount = value;
		else if (fullSize > 0) foregroundWidget.width = Mathf.RoundToInt(fullSize * value);
	}
}

/// <summary>
/// A progress bar the player can set by pressing or dragging along it.
/// </summary>

public class UISlider : UIProgressBar
{
	/// <summary>
	/// Widget whose width the value spans (the foreground widget when not set).
	/// </summary>

	public UIWidget backgroundWidget;

	void OnPress (bool pressed) { if (pressed) SetFromEvent(); }
	void OnDrag (Vector2 delta) { SetFromEvent(); }

	/// <summary>
	/// Value at the last event position: 0 at the left edge of the background, 1 at the right edge.
	/// </summary>

	void SetFromEvent ()
	{
		UIWidget w = (backgroundWidget != null) ? backgroundWidget : foregroundWidget;
		UICamera uic = UICamera.FindCameraForLayer(gameObject.layer);
		if (w == null || uic == null) return;
		Vector3 p = w.cachedTransform.InverseTransformPoint(uic.cachedCamera.ScreenToWorldPoint(UICamera.lastEventPosition));
		Vector3[] c = w.localCorners;
		value = (p.x - c[0].x) / (c[2].x - c[0].x);
	}
}

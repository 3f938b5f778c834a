// Stand-in for the UI library's UIProgressBar and UISlider: a 0..1 value (optionally in steps), onChange when it changes.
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
	/// Number of allowed values, from 0 to 1 evenly spaced; 0 or 1 means any value.
	/// </summary>

	public int numberOfSteps = 0;

	/// <summary>
	/// Run when the value changes.
	/// </summary>

	public List<EventDelegate> onChange = new List<EventDelegate>();

	[SerializeField] protected float mValue = 1f;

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
	/// Show the value at once: the listeners are told of it, as of a change (the bar is not drawn here).
	/// </summary>

	public void Start () { Notify(); }

	/// <summary>
	/// Change the value; listeners are told only if notify is set and the value changed.
	/// </summary>

	public void Set (float val, bool notify = true)
	{
		val = Snap(val);
		if (Snap(mValue) == val) { mValue = val; return; }
		mValue = val;
		if (notify) Notify();
	}

	void Notify ()
	{
		UIProgressBar prev = current;
		current = this;
		EventDelegate.Execute(onChange);
		current = prev;
	}
}

/// <summary>
/// A progress bar the player can set.
/// </summary>

public class UISlider : UIProgressBar { }

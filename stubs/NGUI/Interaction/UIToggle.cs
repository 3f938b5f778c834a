// Stand-in for the UI library's UIToggle: a checkbox or tab whose value flips on click; in a group only one is on.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A checkbox, or with a group number, a radio button / tab.
/// </summary>

public class UIToggle : MonoBehaviour
{
	static List<UIToggle> mList = new List<UIToggle>();

	/// <summary>
	/// The toggle whose onChange list is running.
	/// </summary>

	static public UIToggle current;

	/// <summary>
	/// Toggles sharing a non-zero group are exclusive: turning one on turns the others off.
	/// </summary>

	public int group = 0;

	/// <summary>
	/// State the toggle starts in.
	/// </summary>

	public bool startsActive = false;

	/// <summary>
	/// Whether state changes skip their transition (state is always applied at once here).
	/// </summary>

	public bool instantTween = false;

	/// <summary>
	/// Run when the value changes.
	/// </summary>

	public List<EventDelegate> onChange = new List<EventDelegate>();

	[System.NonSerialized] bool mIsActive = true;
	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// Whether the toggle is on. Setting it notifies onChange when it changes.
	/// </summary>

	public bool value
	{
		get { return mStarted ? mIsActive : startsActive; }
		set { Set(value); }
	}

	/// <summary>
	/// The toggle of the group that is on, or null.
	/// </summary>

	static public UIToggle GetActiveToggle (int group)
	{
		for (int i = 0; i < mList.Count; ++i)
			if (mList[i].group == group && mList[i].value) return mList[i];
		return null;
	}

	void OnEnable () { mList.Add(this); }
	void OnDisable () { mList.Remove(this); }

	/// <summary>
	/// Apply the starting state as a click would (once; callers may run it early): the rest of the group goes off, listeners are told.
	/// </summary>

	public void Start ()
	{
		if (mStarted) return;
		mStarted = true;
		mIsActive = !startsActive;
		Set(startsActive);
	}

	/// <summary>
	/// Change the state; turning a grouped toggle on turns the rest of its group off. Listeners are told only if notify is set.
	/// </summary>

	public void Set (bool state, bool notify = true)
	{
		if (!mStarted)
		{
			startsActive = state;
			return;
		}
		if (mIsActive == state) return;

		if (state && group != 0)
		{
			UIToggle[] all = mList.ToArray();
			for (int i = 0; i < all.Length; ++i)
				if (all[i] != this && all[i].group == group) all[i].Set(false, notify);
		}

		mIsActive = state;

		if (notify)
		{
			UIToggle prev = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = prev;
		}
	}

	void OnClick ()
	{
		if (!enabled || UICamera.currentTouchID == -2) return; // a right click is left to the toggle's own scripts (a tab's menu)
		if (group != 0 && value) return; // a group's active toggle is turned off only by another of its group
		value = !value;
	}
}

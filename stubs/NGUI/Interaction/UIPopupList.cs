// Stand-in for the UI library's UIPopupList: a drop-down or context menu holding items with data or callbacks,
// the selected value, and a list of clickable item objects while shown.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A drop-down list / context menu.
/// </summary>

public class UIPopupList : MonoBehaviour
{
	public enum OpenOn { ClickOrTap, RightClick, Manual }

	/// <summary>
	/// One shown item: clicking it selects the item.
	/// </summary>

	public class Item : MonoBehaviour
	{
		public UIPopupList list;
		public int index;
		void OnClick () { list.Select(index); }
	}

	/// <summary>
	/// The popup whose onChange list is running.
	/// </summary>

	static public UIPopupList current;

	static UIPopupList mOpen;

	/// <summary>
	/// Whether a popup list is shown.
	/// </summary>

	static public bool isOpen { get { return mOpen != null; } }

	/// <summary>
	/// Close the shown popup list.
	/// </summary>

	static public void Close () { if (mOpen != null) mOpen.CloseSelf(); }

	/// <summary>
	/// Item texts.
	/// </summary>

	public List<string> items = new List<string>();

	/// <summary>
	/// Data of each item (same order as items).
	/// </summary>

	public List<object> itemData = new List<object>();
	[System.NonSerialized] List<EventDelegate.Callback> mCallbacks = new List<EventDelegate.Callback>();

	/// <summary>
	/// Whether the items are shown localized.
	/// </summary>

	public bool isLocalized = false;

	/// <summary>
	/// What opens the list when its object is clicked.
	/// </summary>

	public OpenOn openOn = OpenOn.ClickOrTap;

	/// <summary>
	/// Run when an item is chosen or the value changes.
	/// </summary>

	public List<EventDelegate> onChange = new List<EventDelegate>();

	[System.NonSerialized] string mSelected;
	[System.NonSerialized] int mIndex = -1;
	[System.NonSerialized] GameObject mChild;
	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// The selected item's text. Setting it notifies onChange when it changes.
	/// </summary>

	public string value { get { return mSelected; } set { Set(value); } }

	/// <summary>
	/// Data of the selected item, or null.
	/// </summary>

	public object data { get { return (mIndex >= 0 && mIndex < itemData.Count) ? itemData[mIndex] : null; } }

	/// <summary>
	/// Whether this list is shown.
	/// </summary>

	public bool isShowing { get { return mChild != null; } }

	/// <summary>
	/// Remove every item.
	/// </summary>

	public void Clear ()
	{
		items.Clear();
		itemData.Clear();
		mCallbacks.Clear();
	}

	/// <summary>
	/// Add an item whose data is its text.
	/// </summary>

	public void AddItem (string text) { AddItem(text, text); }

	/// <summary>
	/// Add an item with data.
	/// </summary>

	public void AddItem (string text, object data)
	{
		AddItem(text, data, data as EventDelegate.Callback);
	}

	/// <summary>
	/// Add an item with data that runs the callback when chosen.
	/// </summary>

	public void AddItem (string text, object data, EventDelegate.Callback del)
	{
		items.Add(text);
		itemData.Add(data);
		mCallbacks.Add(del);
	}

	/// <summary>
	/// Add an item that runs the callback when chosen (the callback is the item's data).
	/// </summary>

	public void AddItem (string text, EventDelegate.Callback del) { AddItem(text, (object)del); }

	/// <summary>
	/// Select the first item when nothing is selected yet (once; callers may run it early).
	/// </summary>

	public void Start ()
	{
		if (mStarted) return;
		mStarted = true;
		if (string.IsNullOrEmpty(mSelected) && items.Count > 0) Set(items[0], false);
	}

	/// <summary>
	/// Select the item with that text; listeners are told only if notify is set and the selection changed.
	/// </summary>

	public void Set (string value, bool notify = true)
	{
		if (mSelected == value) return;
		mSelected = value;
		mIndex = items.IndexOf(value);
		if (notify) Notify();
	}

	/// <summary>
	/// Choose the item at the index (as clicking it does): select it, notify onChange, run its callback and close.
	/// </summary>

	public void Select (int index)
	{
		mSelected = items[index];
		mIndex = index;
		Notify();
		CloseSelf();
	}

	void Notify ()
	{
		UIPopupList prev = current;
		current = this;
		EventDelegate.Execute(onChange);
		EventDelegate.Callback cb = (mIndex >= 0 && mIndex < mCallbacks.Count) ? mCallbacks[mIndex] : null;
		if (cb != null) cb();
		current = prev;
	}

	/// <summary>
	/// Show the items as a column of clickable labels under this object (closing any other shown list).
	/// </summary>

	public void Show ()
	{
		if (items.Count == 0) return;
		Close();
		mOpen = this;
		mChild = NGUITools.AddChild(gameObject, true);
		mChild.name = "Drop-down List";

		for (int i = 0; i < items.Count; ++i)
		{
			UILabel lbl = NGUITools.AddChild<UILabel>(mChild);
			lbl.name = "Item " + i;
			lbl.text = isLocalized ? Localization.Get(items[i]) : items[i];
			lbl.cachedTransform.localPosition = new Vector3(0f, -(i + 1) * lbl.fontSize, 0f);
			Item it = lbl.gameObject.AddComponent<Item>();
			it.list = this;
			it.index = i;
		}
	}

	/// <summary>
	/// Hide this list.
	/// </summary>

	public void CloseSelf ()
	{
		if (mChild != null) NGUITools.Destroy(mChild);
		mChild = null;
		if (mOpen == this) mOpen = null;
	}

	void OnClick ()
	{
		int id = UICamera.currentTouchID;

		if ((openOn == OpenOn.ClickOrTap && id == -1) || (openOn == OpenOn.RightClick && id == -2))
		{
			if (isShowing) CloseSelf();
			else Show();
		}
	}
}

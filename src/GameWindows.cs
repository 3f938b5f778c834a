/*
 * Keeps references to the game's UI panels and a shared popup list behind a static `instance`, and
 * offers static helpers for context menus and dialogs. Escape first deselects a focused input
 * field; failing that, it closes the current non-priority window, or else closes all inventories.
 * `reactToEscape` turns this handling off.
 */
using UnityEngine;
using System;
using Drararix;
using TNet;

public class GameWindows : MonoBehaviour
{
	[System.NonSerialized] static public GameWindows instance;

	public UIPopupList popup;
	public UIPanel root, menu, research, trade, researchDone, marketplace, playerList, simulation, simulationSummary;

	static public UIPopupList popupList { get { return (instance != null) ? instance.popup : null; } }

	void Awake () { instance = this; }

	void OnDestroy () { if (instance == this) instance = null; }

	[System.NonSerialized] static public bool reactToEscape = true;

	void Update ()
	{
		if (reactToEscape && Input.GetKeyDown(KeyCode.Escape))
		{
			if (UIInput.selection != null)
			{
				UICamera.selectedObject = null;
			}
			else if (UIWindow.current != null && !UIWindow.isPriority)
			{
				UIWindow.Close();
			}
			else
			{
				UIInventory.CloseAll();
			}
		}
	}

	/// <summary>
	/// Show a standard context menu.
	/// </summary>

	static public void ShowContextMenu (string[] options, EventDelegate.Callback callback, bool localize = true)
	{
		ShowContextMenu(options, null, callback, localize);
	}

	/// <summary>
	/// Show a standard context menu.
	/// </summary>

	static public void ShowContextMenu (string[] options, string[] data, EventDelegate.Callback callback, bool localize = true)
	{
		// Does nothing when no instance or popup exists.
		if (instance == null) return;

		UIPopupList list = instance.popup;
		if (list == null) return;
		list.openOn = UIPopupList.OpenOn.Manual;
		list.Clear();
		
		for (int i = 0, imax = options.Length; i < imax; ++i)
		{
			string s = options[i];
			// Each item's label is localized when requested. Its data is the matching `data`
			// entry, or the raw option when `data` is null or shorter than `options`.
			list.AddItem(localize ? Localization.Get(s, true) : s, (data != null && i < data.Length) ? data[i] : s);
		}

		// Set replaces any earlier handler, so a previous menu's callback does not fire for this
		// one.
		EventDelegate.Set(list.onChange, callback);
		list.Show();
	}

	static public void ShowDialog (string title, string content, Action ok = null)
	{
		// The title is upper-cased before display; a null title would throw here.
		title = title.ToUpper();
		UIDialogWindow.Show(title, content, null, ok);
	}

	static public void ShowDialog (string title, string content, Action accept, Action decline)
	{
		title = title.ToUpper();
		UIDialogWindow.Show(title, content, accept, decline);
	}
}

using UnityEngine;

/// <summary>
/// The scene's shared context menu: a popup list that any script can fill with items and show, such as
/// the right-click menus of items, players and servers.
/// </summary>

public class UIGenericPopupList : UIPopupList
{
	/// <summary>
	/// The shared popup list, or null while none exists.
	/// </summary>

	static public UIGenericPopupList instance;

	void Awake () { instance = this; }
	void OnDestroy () { if (instance == this) instance = null; }
}

/*
 * On a click with touch ID -1, opens the options window for the outpost closest to the player.
 */
using UnityEngine;

/// <summary>
/// Show outpost options.
/// </summary>

public class ShowOutpostOptions : MonoBehaviour
{
	void OnClick ()
	{
		if (UICamera.currentTouchID != -1) return;
		var outpost = FactionOutpost.closestToPlayer;
		if (outpost == null) return;
		TNet.UIOptionsWindow.Show(outpost.gameObject);
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Interaction component that lets you converse with some external object.
/// </summary>

[RequireComponent(typeof(FactionObject))]
public class Interactable : MonoBehaviour
{
	[Tooltip("Name of the dialog file without the extension (can be in the 'Conversations' folder)")]
	public string dialog;

	[Tooltip("Whether the conversation entries should be localized")]
	public bool localized = false;

	[Tooltip("Whether the conversation will be blocking other types of interaction")]
	public bool blocking = false;

	/// <summary>
	/// Open up the conversation window here.
	/// </summary>

	void OnClick ()
	{
		// A touch ID of -2 is NGUI's right mouse button, so right-clicks do not open a dialog.
		if (UICamera.currentTouchID == -2) return;

		var player = ControllableEntity.mine;
		if (player == null || player.isInCombat || player.isDestroyed) return;

		var fo = GetComponent<ControllableEntity>();

		// Entities that are far away or hostile cannot be talked to. Objects without a
		// ControllableEntity skip this check.
		if (fo != null && (!fo.isCloseToPlayer || fo.reactionToPlayer == GameFaction.Reaction.Hostile))
			return;

		// The Conversations folder is searched first, and the bare name is the fallback. A file
		// that is missing or unreadable does nothing.
		var buffer = ResourceLoader.LoadBytes("Conversations/" + dialog, true, true, false);
		if (buffer == null) buffer = ResourceLoader.LoadBytes(dialog, true, true, false);
		var node = buffer != null ? DataNode.Read(buffer) : null;

		if (node != null)
		{
			if (fo != null)
			{
				UIConversationWindow.Show(fo, this, node, OnConvEnd, OnConvShow, OnConvChoice, blocking, localized);
			}
			else
			{
				UIConversationWindow.Show(this, node, OnConvEnd, OnConvShow, OnConvChoice, blocking, localized);
			}
		}
	}

	/// <summary>
	/// Allows derived versions of this script to modify what is shown on screen.
	/// </summary>

	protected virtual void OnConvShow (UIConversationWindow window, DataNode node) { }

	/// <summary>
	/// Allows derived versions of this script to modify what is shown on screen.
	/// </summary>

	protected virtual void OnConvChoice (UIConversationWindow window, DataNode node) { }

	/// <summary>
	/// Invoked after the conversation ends.
	/// </summary>

	protected virtual void OnConvEnd (string response) { }
}

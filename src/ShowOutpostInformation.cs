/*
 * On click, starts a conversation with the outpost closest to the player unless it is hostile.
 */
using UnityEngine;

/// <summary>
/// Show outpost information.
/// </summary>

public class ShowOutpostInformation : MonoBehaviour
{
	void OnClick ()
	{
		var outpost = FactionOutpost.closestToPlayer;

		if (outpost != null && outpost.reactionToPlayer != GameFaction.Reaction.Hostile)
		{
			outpost.StartConversation();
		}
	}
}

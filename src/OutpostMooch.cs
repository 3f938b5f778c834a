/*
 * Converts an outpost to Unaffiliated once the local player's mooch count reaches three, growing
 * Mooch Base 1 buildings on it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TNet;

/// <summary>
/// Component added onto the outpost that turns it unaffiliated once the player's mooch count is high enough.
/// </summary>

[RequireComponent(typeof(OutpostObject))]
public class OutpostMooch : MonoBehaviour
{
	OutpostObject mObj;

	protected void Awake () { mObj = GetComponent<OutpostObject>(); }

	protected IEnumerator Start ()
	{
		while (TNManager.isJoiningChannel || mObj.outpost == null) yield return null;

		// Only the owner, or a client that claims a distant owner's outpost, goes on to the
		// conversion.
		if (mObj.outpost.owner != TNManager.player)
		{
			if (mObj.outpost.GetFlatDistanceTo(mObj.outpost.owner.Get<Vector3D>("pos")) > 200)
			{
				mObj.outpost.tno.isMine = true;
			}
			else yield break;
		}

		int mooch = TNManager.player.Get<int>("mooch");

		if (mooch >= 3)
		{
			FactionOutpost o = mObj.outpost;
			o.SetFaction(GameFaction.Find("Unaffiliated", false));
			o.Set("initialized", false);
			// The buildingsSetup flag keeps buildings from being grown twice; it is set only after
			// growing.
			bool setUp = o.Get<bool>("buildingsSetup");

			if (!setUp)
			{
				// Market outposts lose their market object before the buildings are grown.
				if (mObj.outpost.isMarket)
				{
					mObj.tno.DestroySelf();
				}

				DataNode node = Game.GetConfig("Outposts", false).GetChild("Mooch Base 1", false).GetChild("Buildings", false);
				ResourceNodeSpawner.GrowOutpost(o, node, 0f);
				o.Set("buildingsSetup", true);
			}
		}
	}
}

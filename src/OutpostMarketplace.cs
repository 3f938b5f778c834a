/*
 * Opens the outpost's conversation on click when the player is near, and on start converts
 * outposts with a nonzero cult value into Cult bases.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TNet;

/// <summary>
/// Component added onto the outpost for use by the outpost marketplace.
/// </summary>

[RequireComponent(typeof(OutpostObject))]
public class OutpostMarketplace : MonoBehaviour
{
	OutpostObject mObj;
	[DoNotObfuscate] protected bool canOpen { get { return mObj != null && mObj.isCloseToPlayer; } }

	protected void Awake () { mObj = GetComponent<OutpostObject>(); }
	/// <summary>
	/// Clicks with touch ID -2 never open the conversation.
	/// </summary>
	protected void OnClick () { if (canOpen && UICamera.currentTouchID != -2 && mObj != null && mObj.outpost != null) mObj.outpost.StartConversation(); }

	protected IEnumerator Start ()
	{
		while (TNManager.isJoiningChannel || mObj.outpost == null) yield return null;

		if (mObj.outpost.owner != TNManager.player)
		{
			// A remote owner's outpost is taken over only when that owner is more than 200 units
			// away; otherwise nothing changes.
			if (mObj.outpost.GetFlatDistanceTo(mObj.outpost.owner.Get<Vector3D>("pos")) > 200)
			{
				mObj.outpost.tno.isMine = true;
			}
			else yield break;
		}

		long cult = mObj.outpost.Get<long>("cult");

		if (cult != 0)
		{
			FactionOutpost o = mObj.outpost;
			o.SetFaction(GameFaction.Find("Cult", false));
			o.Set("initialized", false);
			mObj.tno.DestroySelf();

			// Coal is raised toward at least 100000 if it is below that, then priced five times
			// higher.
			if (o.GetEnvironment("Coal") < 100000) o.AdjustEnv("Coal", 100000, 0.5f, true);
			o.SetPriceMultiplier("Coal", 5.0f);
			DataNode node = Game.GetConfig("Outposts", false).GetChild("Cultist Base", false).GetChild("Buildings", false);
			ResourceNodeSpawner.GrowOutpost(o, node, 0f);
		}
	}
}

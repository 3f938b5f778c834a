using UnityEngine;
using TNet;

/// <summary>
/// Attach to an object to make it upgradable into something else.
/// </summary>

[RequireComponent(typeof(OutpostObject))]
public class UpgradeOption : MonoBehaviour
{
	/// <summary>
	/// Name of the prefab this component should be upgraded into.
	/// </summary>

	public string prefabName;

	OutpostObject mObj;

	void Start () { mObj = GetComponent<OutpostObject>(); }

	[DoNotObfuscate]
	protected bool canUpgrade
	{
		get
		{
			// Upgrading needs a faction of your own, a target prefab your faction has unlocked,
			// and an interactable object allied to you.
			var faction = GameFaction.mine;
			if (faction == null) return false;
			var pf = PrefabManager.Get(prefabName, true, false);
			if (pf == null || !pf.IsUnlockedBy(faction)) return false;
			return (!string.IsNullOrEmpty(prefabName) && mObj != null &&
				mObj.isInteractable && mObj.reactionToPlayer == GameFaction.Reaction.Allied);
		}
	}

	[GameOption(null, 0, true, null)]
	[TNet.Validator("canUpgrade")]
	protected void Upgrade ()
	{
		var prefab = PrefabManager.Get(prefabName, true, false);
		
		if (prefab != null && prefab.prefab)
		{
			UIDialogWindow.Show("Upgrade", Localization.Format("UpgradeContent",
				GameTools.HighlightText(mObj.localizedName),
				GameTools.HighlightText(prefab.prefab.GetComponent<OutpostObject>().localizedName)), delegate ()
			{
				// Check to see if the required resources are present
				CraftingRequirement req = prefab.prefab.GetComponent<CraftingRequirement>();

				// Check if all resource requirements are present, consuming the resources in the process
				if (req != null && req.CheckRequiredResources(true))
				{
					req.ConsumeResources(1f);

					// Save the position, rotation -- everything needed to create the new object
					var trans = transform;
					// The floating origin offset is added so the position is in absolute world
					// coordinates, since this object is about to be destroyed.
					var pos = FloatingOrigin.positionOffset + trans.position;
					var rot = trans.rotation;
					// The old object's data node and channel are kept so the replacement inherits
					// its saved state on the same channel.
					var dn = mObj.tno.dataNode;
					var cid = mObj.tno.channelID;

					// Destroy this object
					var po = GetComponent<PlaceableObject>();

					if (po != null)
					{
						// A placeable object is dismantled instead of just destroyed; this runs
						// after the resources have already been taken.
						po.DismantleNow();
					}
					else
					{
						mObj.DestroySelf();
					}

					// Create the new object
					PrefabManager.Create(cid, prefabName, pos.x, (float)pos.y, pos.z, rot, dn);
				}
				else
				{
					// Not enough resources
					GameAudio.PlayError();
				}
			});
		}
		else GameAudio.PlayError();
	}
}

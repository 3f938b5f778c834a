/*
 * Extends the inventory view with a resource name option whose attribute names IsSuitable.
 * IsSuitable accepts a tangible compound when the first discovered resource node with that name
 * offers it, or failing that, when the closest neutral outpost does.
 */
using UnityEngine;
using TNet;

public class UIInteractableInventory : UIInventory
{
	[TNet.GameOption(1, true)]
	[TNet.DoNotObfuscate]
	[CompoundList("IsSuitable")]
	protected string resourceName = "Gravel";

	[TNet.DoNotObfuscate]
	protected bool IsSuitable (string resName)
	{
		var res = Compound.Get(resName);

		if (res != null && res.isTangible)
		{
			var ce = ControllableEntity.controlled;
			var faction = GameFaction.mine;

			if (ce != null)
			{
				// The first discovered node with this name decides; if its compound needs a tech
				// the player's faction lacks, the result is false and the outpost is never tried.
				for (int i = 0; i < ResourceNode.list.size; ++i)
				{
					var node = ResourceNode.list.buffer[i];

					if (node.resource.name == resName && node.discoveredByPlayer)
					{
						var c = node.resource.compound;

						if (!string.IsNullOrEmpty(c.tech))
						{
							if (faction == null || !faction.HasTech(c.tech)) return false;
						}
						return true;
					}
				}
			}

			var closest = FactionOutpost.closestToPlayer;

			if (closest == null || closest.reactionToPlayer != GameFaction.Reaction.Neutral) return false;

			for (int i = 0; i < closest.environment.size; ++i)
			{
				var env = closest.environment.buffer[i];

				if (env.name == resName && env.value > 0f)
				{
					var c = env.compound;

					if (!string.IsNullOrEmpty(c.tech))
					{
						if (faction == null || !faction.HasTech(c.tech)) return false;
					}
					return true;
				}
			}

			return closest.GetAvailableResource(resName) > 0f;
		}
		return false;
	}
}

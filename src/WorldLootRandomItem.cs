/*
 * Spawns loot that holds a randomly chosen compound. Both ChooseSpawnPosition overloads first run
 * the base placement. When no compounds are listed, they accept a spot only if a resource node
 * lies within 200 units, because GetItem then takes its compound from the closest node. GetItem
 * returns an existing non-empty loot item unchanged; otherwise the seed drives a RandomGenerator
 * that picks from the list and sizes the amount.
 */
using System.Collections.Generic;
using UnityEngine;
using TNet;

/// <summary>
/// This implementation fills the loot container with a randomly chosen chemical compound.
/// </summary>

public class WorldLootRandomItem : WorldLoot
{
	[Tooltip("List of possible compounds, one of which will be randomly chosen on init")]
	public System.Collections.Generic.List<string> compounds;
	[Tooltip("Container's volume in decimeters, min-max range")]
	public Vector2 volume = new Vector2(30f, 70f);

	public override bool ChooseSpawnPosition (LayerMask collisionMask, float minRadius, float maxRadius,
		out Vector3 pos, out Quaternion rot, out DataNode data)
	{
		// Start by finding a random position
		if (base.ChooseSpawnPosition(collisionMask, minRadius, maxRadius, out pos, out rot, out data))
		{
			// If no compounds are specified, there must be a resource node nearby
			if (compounds == null || compounds.Count == 0)
			{
				// This overload's position is relative to the floating origin, so the offset is
				// added to get absolute coordinates; the double overload below already works in
				// absolute space.
				Vector3D offset = FloatingOrigin.positionOffset;
				ResourceNode node = ResourceNode.GetClosest(offset.x + pos.x, offset.z + pos.z, 200f);
				if (node != null) return true;
				return false;
			}
			return true;
		}
		return false;
	}

	public override bool ChooseSpawnPosition (LayerMask collisionMask, double minX, double minZ, double maxX, double maxZ,
		out Vector3D pos, out Quaternion rot, out DataNode data)
	{
		// Start by finding a random position
		if (base.ChooseSpawnPosition(collisionMask, minX, minZ, maxX, maxZ, out pos, out rot, out data))
		{
			// If no compounds are specified, there must be a resource node nearby
			if (compounds == null || compounds.Count == 0)
			{
				ResourceNode node = ResourceNode.GetClosest(pos.x, pos.z, 200.0);
				if (node != null) return true;
				return false;
			}
			return true;
		}
		return false;
	}

	public override InventoryItem GetItem (uint seed)
	{
		LootItem li = GetComponent<LootItem>();

		if (li == null) return null;

		// A missing or Empty item is generated here; any other item is returned as is.
		if (li.item == null || li.item.type == InventoryItem.Type.Empty)
		{
			RandomGenerator rand = new RandomGenerator(seed);
			int comps = (compounds != null) ? compounds.Count : 0;
			string item = null;

			if (comps == 0)
			{
				Vector3 dPos = transform.position;
				Vector3D offset = FloatingOrigin.positionOffset;
				ResourceNode node = ResourceNode.GetClosest(offset.x + dPos.x, offset.z + dPos.z, 200.0);

				if (node != null && node.resource.compound.isTangible)
				{
					item = node.resource.name;
				}
				else
				{
					// Metal is the fallback when no node is near or the node's compound is not
					// tangible.
					item = "Metal";
				}

				if (string.IsNullOrEmpty(item))
				{
					Destroy(gameObject, 1f);
					return null;
				}
			}
			else
			{
				item = compounds[rand.Range(comps)];
			}

			Compound comp = Compound.Get(item, false);

			if (comp != null)
			{
				// The volume range is scaled by a further 0.8 to 1.2, so the default 30–70 yields
				// 24 to 84 before conversion to mols.
				return new InventoryItem(item, comp.GetMolsFromVolume
					(rand.Range(volume.x, volume.y) *  rand.Range(0.8f, 1.2f), 273.15, 50.0));
			}
			else
			{
				Debug.LogError("Invalid compound: " + item, this);
			}
		}
		else if (li.item != null)
		{
			return li.item;
		}
		// Reached only after an unknown compound was logged.
		return null;
	}
}

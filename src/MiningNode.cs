using UnityEngine;
using TNet;

/// <summary>
/// What can be mined at one point of the ground: the resource nodes whose area covers it and whose resource is in the
/// wanted state at the current temperature, the abundant resources of the biomes there, and sand.
/// </summary>

public class MiningNode
{
	/// <summary>
	/// Resource nodes covering the point.
	/// </summary>

	public List<ResourceNode> nodes = new List<ResourceNode>();

	/// <summary>
	/// Biomes at the point.
	/// </summary>

	public BiomeContributions biomes;

	/// <summary>
	/// What can be mined at the specified point (local position) in the specified state.
	/// </summary>

	static public MiningNode Get (Vector3 pos, Compound.State state)
	{
		Vector3D p = FloatingOrigin.positionOffset + pos;
		MiningNode mn = new MiningNode();
		ResourceNode.Collect(p.x, p.z, mn.nodes, 0.0, 0, true);

		for (int i = mn.nodes.size; i > 0; )
		{
			ExtractableResource res = mn.nodes.buffer[--i].resource;
			if (res.compound == null || res.GetState(Weather.temperature) != state) mn.nodes.RemoveAt(i);
		}

		mn.biomes = Drararix.MeshTerrain.SampleBiomes(p.x, p.z);
		return mn;
	}

	/// <summary>
	/// Extract into the entity's inventory: from each node at the rate times the node's own rate, from the biomes'
	/// abundant resources at 'abundantRate' times their rates and contributions, and the specified amount of sand
	/// (silicon). Only what the inventory can take is taken.
	/// </summary>

	public void Extract (ControllableEntity e, double rate, double abundantRate, double sand)
	{
		Inventory inv = e.inventory;

		for (int i = 0; i < nodes.size; ++i)
		{
			ResourceNode node = nodes.buffer[i];
			double amount = Give(inv, node.resource.name, System.Math.Min(rate * node.resource.effectiveRate, node.value));
			if (amount > 0.0) node.Extract(amount);
		}

		if (abundantRate > 0.0)
		{
			for (int i = 0, imax = biomes.Count; i < imax; ++i)
			{
				BiomeContribution bc = biomes[i];
				TerrainBiome.AbundantRecord[] list = bc.biome.abundant;
				if (list == null) continue;

				for (int b = 0; b < list.Length; ++b)
					Give(inv, list[b].name, abundantRate * list[b].rate * bc.contribution);
			}
		}

		if (sand > 0.0) Give(inv, "Si", sand);
	}

	/// <summary>
	/// Put as much of the amount as fits into the inventory, returning how much went in.
	/// </summary>

	static double Give (Inventory inv, string resName, double amount)
	{
		if (amount <= 0.0) return 0.0;
		amount *= inv.TestAdjustResource(resName, amount);
		if (amount > 0.0) amount -= inv.AdjustResource(resName, amount, true);
		return amount;
	}
}

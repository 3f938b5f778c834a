using UnityEngine;
using TNet;

/// <summary>
/// Places the world's natural resources and outposts: the resource nodes of each terrain patch (the abundant resources
/// of its biomes) and, by the server's outpost chance, an outpost, spawned once by the patch's host; and the buildings
/// that grow on an outpost. Also gives how fast resources are extracted.
/// </summary>

static public class ResourceNodeSpawner
{
	// Nodes a patch may get, and the amounts they hold
	const int maxNodesPerPatch = 2;
	const double minAmount = 100000.0;
	const double maxAmount = 5000000.0;

	// Outposts spawned here in the world channel joined, which take a while to arrive
	[System.NonSerialized] static List<Vector3D> mOutposts = new List<Vector3D>();
	[System.NonSerialized] static Channel mWorld;

	/// <summary>
	/// Spawn the resource nodes and the outpost of the patch, once per world: in the open world, by the patch's host, once
	/// in its channel. Each node is an abundant resource of one of the biomes at a seeded spot of the patch, more likely
	/// the more abundant it is; the outpost stands at another seeded spot, by the server's outpost chance. Returns false
	/// while the patch's channel is still being joined.
	/// </summary>

	static public bool SpawnNodes (Drararix.MeshTerrain.ColliderPatch patch)
	{
		int id = patch.id;
		if (!TNManager.isConnected || WorldGenerator.instanceID != 0) return true;
		if (!TNManager.IsInChannel(id)) return false;
		if (!TNManager.IsHosting(id) || TNManager.GetChannelData<bool>(id, "res")) return true;
		TNManager.SetChannelData(id, "res", true);

		RandomGenerator rg = new RandomGenerator((uint)(WorldGenerator.configuration.seed ^ id));
		float mult = GameServerConfig.resourcesMult;

		for (int i = 0; i < maxNodesPerPatch; ++i)
		{
			double x = MathD.Lerp(patch.minX, patch.maxX, rg.Range(0.1f, 0.9f));
			double z = MathD.Lerp(patch.minZ, patch.maxZ, rg.Range(0.1f, 0.9f));
			float roll = rg.value;
			float size = rg.value;
			BiomeContribution bc = patch.data.SampleBiomes(x, z).GetMostSignificant();
			if (bc.biome == null || bc.biome.abundant == null) continue;

			for (int b = 0; b < bc.biome.abundant.Length; ++b)
			{
				TerrainBiome.AbundantRecord rec = bc.biome.abundant[b];

				// The abundance is the chance of a node, and its size
				if (roll < rec.rate * 0.25f)
				{
					double amount = MathD.Lerp(minAmount, maxAmount, size) * mult;
					ResourceNode.Create(x, z, rec.name, amount, rec.rate, 0f);
					break;
				}
				roll -= rec.rate * 0.25f;
			}
		}

		// The outpost stands on land (the sea is below 0, as on the world map)
		double ox = MathD.Lerp(patch.minX, patch.maxX, rg.Range(0.1f, 0.9f));
		double oz = MathD.Lerp(patch.minZ, patch.maxZ, rg.Range(0.1f, 0.9f));
		double oy = patch.Sample(ox, oz);
		if (oy > 0.0 && rg.value < GameServerConfig.outpostChance) SpawnOutpost(new Vector3D(ox, oy, oz));
		return true;
	}

	/// <summary>
	/// Spawn an outpost at the position, unless another outpost stands, or was spawned here, within the server's outpost
	/// distance. Outposts are created in the world channel, where every one of them stays known to all: the maps, trade
	/// and each player's count of outposts go over them all. It is made by its entry of the configuration's "Outposts":
	/// it belongs to the entry's NPC faction, its market sells and buys what the entry lists, it holds the entry's
	/// resources, and the entry's buildings grow on it.
	/// </summary>

	static void SpawnOutpost (Vector3D pos)
	{
		double dist, range = GameServerConfig.outpostDistance;
		if (FactionOutpost.Find(pos, out dist, 0, range) != null) return;

		Channel world = TNManager.GetChannel(int.MaxValue);
		if (world != mWorld) { mWorld = world; mOutposts.Clear(); }
		for (int i = 0; i < mOutposts.size; ++i) if (Vector3D.FlatSqrDistance(mOutposts.buffer[i], pos) < range * range) return;
		mOutposts.Add(pos);

		DataNode entry = Game.GetConfig("Outposts", true).GetChild("Outpost", true);
		GameFaction faction = GameFaction.Find(entry.GetChild<string>("faction"));
		DataNode data = new DataNode("Data");
		data.SetChild("faction", (faction != null) ? faction.uid : 0u);
		DataNode sell = entry.GetChild("sell"), buy = entry.GetChild("buy"), res = entry.GetChild("Resources");
		if (sell != null) data.children.Add(sell.Clone());
		if (buy != null) data.children.Add(buy.Clone());

		if (res != null)
		{
			List<CompoundRecord> recs = new List<CompoundRecord>();
			for (int i = 0; i < res.children.size; ++i) recs.Add(new CompoundRecord(res.children.buffer[i].name, res.children.buffer[i].Get<double>()));
			data.SetChild("res", recs);
		}

		PrefabManager.Create(int.MaxValue, "Outpost", pos.x, (float)(pos.y - FloatingOrigin.positionOffset.y), pos.z, Quaternion.identity, data);
		DataNode buildings = entry.GetChild("Buildings");
		if (buildings != null) Grow(pos, Quaternion.identity, int.MaxValue, buildings, 0f);
	}

	/// <summary>
	/// Grow the listed buildings on the outpost: each child of the node is a prefab placed at an offset (X, Y, Z, and
	/// its Y rotation in W) from the outpost, turned with it, on the ground plus the height offset.
	/// </summary>

	static public void GrowOutpost (FactionOutpost outpost, DataNode buildings, float heightOffset)
	{
		Grow(outpost.truePosition, Quaternion.Euler(0f, outpost.trans.eulerAngles.y, 0f), outpost.tno.channelID, buildings, heightOffset);
	}

	/// <summary>
	/// Grow the listed buildings around an outpost at the position, turned by the rotation, in the channel.
	/// </summary>

	static void Grow (Vector3D pos, Quaternion rot, int channelID, DataNode buildings, float heightOffset)
	{
		for (int i = 0; i < buildings.children.size; ++i)
		{
			DataNode child = buildings.children.buffer[i];
			Vector4 v = child.Get<Vector4>();
			Vector3D p = pos + (Vector3D)(rot * new Vector3(v.x, 0f, v.z));
			float y = (float)(Drararix.MeshTerrain.SampleHeight(p.x, p.z) - FloatingOrigin.positionOffset.y) + v.y + heightOffset;
			PrefabManager.Create(channelID, child.name, p.x, y, p.z, rot * Quaternion.Euler(0f, v.w, 0f));
		}
	}

	/// <summary>
	/// How fast the named resource is extracted, up to the maximum: the server's extraction rate, faster for soft
	/// materials (iron's hardness of 4 extracts at that rate, a hardness of 2 twice as fast).
	/// </summary>

	static public float GetExtractionRate (string resName, float max)
	{
		float rate = GameServerConfig.resExtractRate;
		Compound c = Compound.Get(resName);
		if (c != null && c.hardness > 0f) rate *= 4f / c.hardness;
		return Mathf.Min(rate, max);
	}
}

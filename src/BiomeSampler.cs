using UnityEngine;
using TNet;

/// <summary>
/// Samples the biomes where its object is: the terrain's biomes there and the world's height (-1 to 1, below 0 under
/// the sea). A vehicle carries one for its dust and discoveries; the atmosphere's ground color comes from another.
/// </summary>

public class BiomeSampler : MonoBehaviour
{
	/// <summary>
	/// Biomes found by the last sample.
	/// </summary>

	[System.NonSerialized] public BiomeContributions biomes;

	/// <summary>
	/// Biome contributing the most at the last sample.
	/// </summary>

	[System.NonSerialized] public TerrainBiome primary;

	[System.NonSerialized] protected float mHeight = 0f;
	[System.NonSerialized] Vector3D mLastPos;
	[System.NonSerialized] bool mSampled = false;

	/// <summary>
	/// Sample the biomes where the object is now (again only once it moves), returning the primary one, or null when
	/// there is no world to sample.
	/// </summary>

	public TerrainBiome Sample ()
	{
		Vector3D pos = FloatingOrigin.positionOffset + transform.position;
		if (mSampled && Vector3D.FlatSqrDistance(mLastPos, pos) < 1.0) return primary;

		WorldGenerator gen = WorldGenerator.instance;
		if (gen == null) return null;

		float shore, altitude, temperature, precipitation;
		BiomeContributions world;
		gen.SampleLocalHeight((float)pos.x, (float)pos.z, out mHeight, out shore, out altitude, out temperature, out precipitation, out world);

		// The terrain's own biomes include what its modifiers blend in
		biomes = Drararix.MeshTerrain.SampleBiomes(pos.x, pos.z);
		primary = biomes.GetMostSignificant().biome;
		mLastPos = pos;
		mSampled = true;
		return primary;
	}
}

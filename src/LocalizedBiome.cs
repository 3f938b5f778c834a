using UnityEngine;
using TNet;

/// <summary>
/// A round area where another biome takes the place of the region's own (such as hot springs), with that biome's
/// ground and height, fading out over the outer half of its radius. A resource it names lies in large quantity at
/// its center.
/// </summary>

public class LocalizedBiome : MonoBehaviour, Drararix.MeshTerrain.Modifier
{
	/// <summary>
	/// The replacement biome.
	/// </summary>

	[System.NonSerialized] public TerrainBiome biome;

	/// <summary>
	/// Resource found in large quantity at the center, if any.
	/// </summary>

	[System.NonSerialized] public string resName;

	[System.NonSerialized] double mX;
	[System.NonSerialized] double mZ;
	[System.NonSerialized] float mRadius = 0f;

	/// <summary>
	/// Create a localized biome on the object, centered on the specified world position.
	/// </summary>

	static public LocalizedBiome CreateLocal (GameObject go, TerrainBiome biome, double x, double z, float radius, string resName)
	{
		LocalizedBiome lb = go.AddComponent<LocalizedBiome>();
		lb.biome = biome;
		lb.resName = resName;
		lb.mX = x;
		lb.mZ = z;
		lb.mRadius = radius;
		Drararix.MeshTerrain.AddModifier(lb);
		return lb;
	}

	void OnEnable () { if (mRadius > 0f) Drararix.MeshTerrain.AddModifier(this); }

	void OnDisable () { Drararix.MeshTerrain.RemoveModifier(this); }

	void Start ()
	{
		if (string.IsNullOrEmpty(resName)) return;
		ResourceNode node = ResourceNode.GetClosest(mX, mZ, mRadius);
		if (node != null && node.name == resName) return;

		// Large or Huge: at least 3 million, at a rate of 0.75 to 1.5
		RandomGenerator rg = new RandomGenerator((uint)(mX * 31.0 + mZ * 17.0));
		double amount = MathD.Lerp(3000000.0, 10000000.0, rg.value) * GameServerConfig.resourcesMult;
		ResourceNode.Create(mX, mZ, resName, amount, rg.Range(0.75f, 1.5f), mRadius);
	}

	/// <summary>
	/// Whether the area overlaps the specified boundaries.
	/// </summary>

	public bool Affects (double minX, double minZ, double maxX, double maxZ)
	{
		return maxX >= mX - mRadius && minX <= mX + mRadius && maxZ >= mZ - mRadius && minZ <= mZ + mRadius;
	}

	/// <summary>
	/// Blend the biome in, moving the height toward the one the biome gives the world there.
	/// </summary>

	public double Sample (double x, double y, double z, ref Color32 color, ref Vector4 extra, ref BiomeContributions biomes)
	{
		double dx = x - mX;
		double dz = z - mZ;
		double dist = System.Math.Sqrt(dx * dx + dz * dz);
		if (dist >= mRadius) return y;

		float alpha = 1f - Mathf.Clamp01((float)(dist / mRadius) * 2f - 1f);
		biomes.Blend(biome, alpha);

		var cfg = WorldGenerator.configuration;
		float continent, shore, altitude, temperature, precipitation;
		cfg.Sample(x, z, out continent, out shore, out altitude, out temperature, out precipitation, cfg.size.y / 5000f);

		BiomeContributions local = new BiomeContributions();
		local.Add(biome, 1f);
		return MathD.Lerp(y, local.GetWorldHeight(x, z, continent, altitude, shore, 4f), alpha);
	}
}

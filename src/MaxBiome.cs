using UnityEngine;

/// <summary>
/// Max function allows blending two biomes together by taking the maximum value between them.
/// </summary>

public class MaxBiome : TerrainBiome
{
	[Header("Source Biomes")]
	public TerrainBiome first;
	public TerrainBiome second;

	public override void Create (int seed)
	{
		// Each child is seeded with the shared seed plus its own offset, so children with equal
		// offsets produce matching noise.
		if (first != null) first.Create(seed + first.seedOffset);
		if (second != null) second.Create(seed + second.seedOffset);
	}

	public override float GetHeight (double x, double y)
	{
		// With both sources set, the higher surface wins at every point; with one missing, the
		// other passes through unchanged, and with none the height is flat zero.
		if (first != null && second != null)
		{
			float a = first.GetHeight(x, y);
			float b = second.GetHeight(x, y);
			return Mathf.Max(a, b);
		}
		else if (first != null) return first.GetHeight(x, y);
		else if (second != null) return second.GetHeight(x, y);
		return 0f;
	}
}

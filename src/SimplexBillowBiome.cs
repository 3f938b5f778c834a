/*
 * Builds billow simplex noise from the seed and registers it with the base Create. Its output is
 * normalised by 1/range, then reshaped by the curve and scale. Frequency is divided by 256 first.
 */
using UnityEngine;
using LibNoise;

/// <summary>
/// SimplexBillow biome noise function.
/// </summary>

public class SimplexBillowBiome : TerrainBiome
{
	[Header("Noise")]
	public float frequency = 3f;
	public int octaves = 6;
	public ThreadSafeCurve curve = new ThreadSafeCurve(new Keyframe(0f, 0f), new Keyframe(0.35f, 0.35f), new Keyframe(0.65f, 0.65f), new Keyframe(1, 1));
	[Range(0f, 1f)] public float scale = 1f;

	public override void Create (int seed)
	{
		SimplexBillow n = new SimplexBillow(seed);
		n.frequency = frequency / 256f;
		n.octaves = octaves;
		Create(n, 1f / (float)n.range, curve, scale);
	}
}

/*
 * Builds ridged simplex noise from the seed for the base sampler. Frequency is divided by 256, and
 * output is normalised by 1/range, then shaped by the curve and scale.
 */
using UnityEngine;
using LibNoise;

/// <summary>
/// SimplexRidged biome noise function.
/// </summary>

public class SimplexRidgedBiome : TerrainBiome
{
	[Header("Noise")]
	public float frequency = 4f;
	public int octaves = 4;
	public ThreadSafeCurve curve = new ThreadSafeCurve(new Keyframe(-1f, -1f), new Keyframe(1f, 1f));
	[Range(0f, 1f)] public float scale = 1f;

	public override void Create (int seed)
	{
		SimplexRidged n = new SimplexRidged(seed);
		n.frequency = frequency / 256f;
		n.octaves = octaves;
		Create(n, 1f / (float)n.range, curve, scale);
	}
}

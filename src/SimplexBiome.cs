/*
 * Builds plain simplex noise from the seed for the base sampler. Frequency is divided by 256 and
 * output normalised by 1/range before the default linear curve and scale apply.
 */
using UnityEngine;
using LibNoise;

/// <summary>
/// Simplex biome noise function.
/// </summary>

public class SimplexBiome : TerrainBiome
{
	[Header("Noise")]
	public float frequency = 4f;
	public int octaves = 4;
	public ThreadSafeCurve curve = new ThreadSafeCurve(new Keyframe(-1f, -1f), new Keyframe(1f, 1f));
	[Range(0f, 1f)] public float scale = 1f;

	public override void Create (int seed)
	{
		SimplexNoise n = new SimplexNoise(seed);
		n.frequency = frequency / 256f;
		n.octaves = octaves;
		Create(n, 1f / (float)n.range, curve, scale);
	}
}

/*
 * Builds river-like height noise: coordinates are warped by turbulence, then sampled from Voronoi
 * noise and inverted. Values under the river size are carved down into channels, and the biome
 * passes this noise to the base creation with a curve and scale.
 */
using UnityEngine;
using LibNoise;

/// <summary>
/// Turbulent Voronoi noise. Creates river-like patterns all over the map.
/// </summary>

public class TurbulentVoronoiNoise : IModule
{
	Voronoi mVoronoi;
	Turbulence mTurb;
	double mRiverSize = 0.02d;
	double mRiverScale = 0.05d;

	public TurbulentVoronoiNoise (int seed, double frequency = 1.0 / 256.0, double riverSize = 0.02d)
	{
		mVoronoi = new Voronoi(seed);
		mVoronoi.frequency = frequency;

		mTurb = new Turbulence(null, frequency * 4d, 2d, seed + 117, 6);
		mTurb.power = 32d;

		mRiverSize = riverSize;
		mRiverScale = riverSize * 2.5d;
	}

	public double GetValue(double x, double y)
	{
		mTurb.Distort(ref x, ref y);

		double value;
		mVoronoi.GetValue(x, y, out value, 4);
		value = 1.0 - value;
		// Mirrors negatives above zero: -0.3 becomes 0.301.
		if (value < 0.0) value = 0.001 - value;

		if (mRiverSize != 0d)
		{
			// With size 0.02 and scale 0.05, a value of 0.01 drops by 0.025 to -0.015, then to
			// -0.035 on the next line.
			if (value < mRiverSize) value -= (1.0 - value / mRiverSize) * mRiverScale;
			value -= mRiverSize;
		}

		// Folds values above 1 back: 1.2 becomes 0.8.
		if (value > 1.0) value = 2.0 - value;
		return value;
	}

	public double GetValue(double x, double y, double z)
	{
		throw new System.Exception("TODO: Implement this when needed");
	}
}

/// <summary>
/// Terrain biome uses the Turbulent Voronoi noise function.
/// </summary>

[System.Serializable]
public class VoronoiRiverBiome : TerrainBiome
{
	[Header("Noise")]
	public float frequency = 1.0f;
	public float riverSize = 0.02f;
	public ThreadSafeCurve curve = new ThreadSafeCurve(
		new Keyframe(0.00f, 0.00f, 0f, 0f),
		new Keyframe(0.35f, 0.35f, 0f, 0f),
		new Keyframe(0.65f, 0.65f, 0f, 0f),
		new Keyframe(1.00f, 1.00f, 0f, 0f));

	[Range(0f, 1f)]
	public float scale = 1.0f;

	/// <summary>
	/// Create the height map.
	/// </summary>

	public override void Create (int seed)
	{
		// Dividing by 256 makes a frequency of 1 match the constructor's default.
		var tvn = new TurbulentVoronoiNoise(seed, frequency / 256f, riverSize);
		Create(tvn, 1.0f, curve, scale);
	}
}

/*
 * Produces world-scale terrain height, climate and weather values from seeded simplex noise. The
 * noise modules are built lazily under a lock and cleared whenever seed, water or size changes, so
 * the next sample rebuilds them. GetHeight mixes base and detail noise, sinks the map edges to -1,
 * then re-centres on the water level. Sample adds shore, altitude, temperature and precipitation
 * values, the last three mapped to 0-1.
 */
using UnityEngine;
using System;
using LibNoise;
using Math = System.Math;

/// <summary>
/// Creates and gets height values from Regions, using seeded values for consistency
/// </summary>

[Serializable]
public class WorldTerrain : ITerrainBiome
{
	/// <summary>
	/// Number of octaves used by the terrain noise.
	/// </summary>

	[Tooltip("Number of octaves used by the terrain noise.")]
	public int octaves = 10;

	/// <summary>
	/// Number of octaves used by the detail texture (6 for world map, 12 for the actual terrain gen).
	/// </summary>

	[Tooltip("Number of octaves used by the detail texture (6 for world map, 12 for the actual terrain gen)")]
	public int detailOctaves = 12;

	public double offsetX;
	public double offsetZ;
	[NonSerialized] int mSeed = 0;
	[NonSerialized] float mWater = 0f;
	[NonSerialized] Vector2 mSize = new Vector2(50000f, 50000f);
	[NonSerialized] Vector2 mInvHalfSize = Vector2.one;
	[NonSerialized] float mAltitudeMultiplier = 1f;
	[NonSerialized] IModule mNoise, mDetail, mAltitude, mTemperature, mPrecipitation;

	public int seed
	{
		get
		{
			// Ticks divided by 10000 gives milliseconds, which are reduced modulo int.MaxValue.
			// The value is stored, so a zero seed is replaced once and only while connected.
			if (mSeed == 0 && TNet.TNManager.isConnected) mSeed = (int)(DateTime.UtcNow.Ticks / 10000 % 2147483647);
			return mSeed;
		}
		set
		{
			if (mSeed != value)
			{
				lock (this)
				{
					mSeed = value;
					Reset();
				}
			}
		}
	}

	public float water
	{
		get
		{
			return mWater;
		}
		set
		{
			if (mWater != value)
			{
				lock (this)
				{
					mWater = value;
					Reset();
				}
			}
		}
	}

	public Vector2 size
	{
		get
		{
			return mSize;
		}
		set
		{
			if (mSize != value)
			{
				lock (this)
				{
					mSize = value;
					Reset();
				}
			}
		}
	}

	/// <summary>
	/// A negative seed's minus sign becomes X, so seed -42 gives Map_X42.
	/// </summary>
	public string fileName { get { return "Map_" + seed.ToString().Replace('-', 'X'); } }

	void Reset ()
	{
		mNoise = null;
		mDetail = null;
		mAltitude = null;
		mTemperature = null;
		mPrecipitation = null;
	}

	void CreateNoise ()
	{
		lock (this)
		{
			if (mNoise != null) return;

			int s = seed;

			SimplexNoise mFinal = new SimplexNoise(s);
			mFinal.octaves = octaves;
			mFinal.frequency = 6.0 / size.y;
			mFinal.lacunarity = 2.0;

			SimplexBillow mDetail = new SimplexBillow(s + 47);
			mDetail.octaves = detailOctaves;
			mDetail.frequency = 9.0 / size.y;
			mDetail.lacunarity = 2.0;

			// These are the inverse of half the size, so |x| times this reaches 1 at the map edge.
			// With width 50000, x = 25000 gives 1.
			mInvHalfSize.x = 2f / size.x;
			mInvHalfSize.y = 2f / size.y;

			SimplexNoise mTemperature = new SimplexNoise(s + 7);
			mTemperature.octaves = octaves / 2;
			mTemperature.frequency = 15.0 / size.y;
			mTemperature.lacunarity = 2.0;
			this.mTemperature = mTemperature;

			SimplexNoise mPrecipitation = new SimplexNoise(s + 11);
			mPrecipitation.octaves = octaves / 2;
			mPrecipitation.frequency = 9.0 / size.y;
			mPrecipitation.lacunarity = 2.0;
			this.mPrecipitation = mPrecipitation;

			SimplexRidged mAltitudeBase = new SimplexRidged(s + 17);
			mAltitudeBase.octaves = octaves / 4;
			mAltitudeBase.frequency = 6.0 / size.y;
			mAltitudeBase.lacunarity = 2.0;
			Turbulence mAltitude = new Turbulence(mAltitudeBase, mAltitudeBase.frequency * 4.0, (size.y / 50.0), s + 21, 6);
			this.mAltitude = mAltitude;
			mAltitudeMultiplier = 1f / (float)mAltitudeBase.range;

			this.mDetail = mDetail;
			// mNoise is assigned last because it is what the unlocked null checks test, so every
			// other module is set before it becomes non-null.
			this.mNoise = mFinal;
		}
	}

	/// <summary>
	/// Get the shaped height around specified position
	/// </summary>

	public float GetHeight (double x, double z)
	{
		x += offsetX;
		z += offsetZ;

		IModule noise, detail;
		lock (this)
		{
			if (mNoise == null) CreateNoise();
			noise = mNoise;
			detail = mDetail;
		}

		// 1.24 is what the scale gets produced as with all octaves
		double val = noise.GetValue(x, z) / 1.24;

		if (val > 0.0)
		{
			// The value itself is the blend weight, so detail grows with distance from zero. At
			// 0.5 the result is halfway to val + detail*0.85 + 0.25, and at 0 no detail applies.
			val = MathD.Lerp(val, val + detail.GetValue(x, z) * 0.85 + 0.25, val);
		}
		else
		{
			val = MathD.Lerp(val, val + detail.GetValue(x, z) * 0.85 + 0.25, -val);
		}

		double xf = MathD.Clamp01(Math.Abs(x) * mInvHalfSize.x);
		// Four squarings raise the edge fraction to the 16th power, keeping falloff tiny inland.
		// For example, 0.5 gives about 0.000015 and 0.9 about 0.19.
		xf *= xf; xf *= xf; xf *= xf; xf *= xf;

		double zf = MathD.Clamp01(Math.Abs(z) * mInvHalfSize.y);
		zf *= zf; zf *= zf; zf *= zf; zf *= zf;

		// The larger axis decides. Squaring dist twice more gives the 64th power, which lerps
		// toward -1, so the value is exactly -1 at the edge.
		double dist = (xf > zf) ? xf : zf;
		val = val - dist;
		if (val < -1.0) val = -1.0;

		dist *= dist;
		val = MathD.Lerp(val, -1.0, dist * dist);
		float retVal = (float)val;

		if (water != 0f)
		{
			// Heights are remapped so the water level becomes 0: [-1, water] maps to [-1, 0] and
			// [water, 1] maps to [0, 1]. With water 0.2, a height of 0.6 gives 0.4/0.8 = 0.5.
			if (retVal < water)
			{
				float div = -1f - water;
				if (div < -0.001f) retVal = (water - retVal) / div;
			}
			else
			{
				float div = 1f - water;
				if (div > 0.001f) retVal = (retVal - water) / div;
			}
		}

        retVal += 0.02f;

		if (retVal > 0f)
		{
            // Land is stretched by 1.5, and anything above 1 folds back at half slope, so 0.8
            // becomes 1.2 and then 0.9.
            retVal *= 1.5f;

			if (retVal > 1f)
			{
				retVal = 1f - (retVal - 1f) * 0.5f;
			}

			if (retVal > 1f)
			{
				return 1f;
			}
		}
		else if (retVal < -1f)
		{
			return -1f;
		}
		return retVal;
	}

	/// <summary>
	/// Computes 1 - (1 - v)² with the sign kept when 1 - v is negative, then averages that with the
	/// input. For example, 0.5 gives 0.75 and then 0.625.
	/// </summary>
	static float Exaggerate150 (float val)
	{
		float orig = val;
		val = 1f - val;
		if (val < 0f) val = -val * val;
		else val = val * val;
		val = 1f - val;
		return (val + orig) * 0.5f;
	}

	static float Exaggerate200 (float val)
	{
		val = 1f - val;
		if (val < 0f) val = -val * val;
		else val = val * val;
		val = 1f - val;
		return val;
	}

	public Vector2 GetLatitudeLongitude (double x, double z)
	{
		return new Vector2(
			Mathf.Clamp((float)(x / size.x) * 2f, -1f, 1f),
			Mathf.Clamp((float)(z / size.y) * 2f, -1f, 1f));
	}

	/// <summary>
	/// Get the amount of precipitation at this position (0-1 range).
	/// </summary>

	public float GetPrecipitation (double x, double z)
	{
		if (mNoise == null) CreateNoise();
		x += offsetX;
		z += offsetZ;
		// This is the same shift Sample applies, so the result matches Sample's precipitation
		// before its final remap to 0-1.
		x -= 178123.3;
		z += 134677.1;
		return Exaggerate150((float)mPrecipitation.GetValue(x, z) / 1.25f);
	}

	/// <summary>
	/// Get the current weather (-1 for super bright, 1 for thick rains).
	/// </summary>

	public double GetWeather (double x, double z, double time)
	{
		if (mNoise == null) CreateNoise();

		x += 78123.3;
		z -= 34677.1;

        // Precipitation noise is sampled in 3D at half the spatial frequency with scaled time as
        // the third axis, so weather drifts. Up to 0.35 is then subtracted where local
        // precipitation is low; p = -1 gives mod 1.
        double val = mPrecipitation.GetValue(x * 0.5, z * 0.5, time * 5.0) * 1.2;
		float mod = Exaggerate150((float)mPrecipitation.GetValue(x, z) / 1.25f);
		mod = 1f - Mathf.Clamp01(mod * 0.5f + 0.5f);
		val -= mod * 0.35f;

		if (val < -1.0) return -1.0;
		if (val > 1.0) return 1.0;
		return val;
	}

	/// <summary>
	/// Sample the terrain at the specified position.
	/// </summary>

	public void Sample (double x, double z, out float height, out float shoreFactor,
		out float altitude, out float temperature, out float precipitation, float shoreHeightScale)
	{
		// Height with negative simmed out
		height = GetHeight(x, z);

		IModule altitudeNoise, temperatureNoise, precipitationNoise;
		lock (this)
		{
			if (mNoise == null) CreateNoise();
			altitudeNoise = mAltitude;
			temperatureNoise = mTemperature;
			precipitationNoise = mPrecipitation;
		}

		if (WorldGenerator.instanceID != 0)
		{
			shoreFactor = 1f;
		}
		else
		{
			// The scaled height is clamped to ±1 and eased as 1-(1-s)², with the sign mirrored.
			// Height 0.1 with scale 5 gives 0.5, then 0.75.
			shoreFactor = Mathf.Clamp(height * shoreHeightScale, -1f, 1f);

			if (shoreFactor < 0f)
			{
				shoreFactor = 1f + shoreFactor;
				shoreFactor = shoreFactor * shoreFactor;
				shoreFactor = -(1f - shoreFactor);
			}
			else
			{
				shoreFactor = 1f - shoreFactor;
				shoreFactor = shoreFactor * shoreFactor;
				shoreFactor = 1f - shoreFactor;
			}
		}

		x += offsetX;
		z += offsetZ;

		// Clamping comes before doubling, so latitude spans -2 to 2 and outweighs the temperature
		// noise, which is scaled by 0.1 below.
		float latitude = (float)MathD.Clamp(z / size.y, -1.0, 1.0) * 2f;

		// Nice cliff noise to base altitude off of
		x -= 178123.3;
		z += 134677.1;

		altitude = (float)altitudeNoise.GetValue(x, z) * mAltitudeMultiplier * 1.15f;
		altitude = altitude - 0.45f;
		if (altitude < -1f) altitude = -1f;
		else if (altitude > 1f) altitude = 1f;
		altitude = Exaggerate150(altitude);

		temperature = (float)temperatureNoise.GetValue(x, z) / 1.25f;
		temperature = Exaggerate200(temperature) * 0.1f - latitude;

		precipitation = (float)precipitationNoise.GetValue(x, z) / 1.25f;
		precipitation = Exaggerate150(precipitation);

		altitude = Mathf.Clamp01(altitude * 0.5f + 0.5f);
		temperature = Mathf.Clamp01(temperature * 0.5f + 0.5f);
		precipitation = Mathf.Clamp01(precipitation * 0.5f + 0.5f);
	}
}

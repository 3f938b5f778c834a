using UnityEngine;
using LibNoise;

/// <summary>
/// The biomes found at one point of the world and how much each of them contributes there, strongest first (up to
/// four). The world generator picks them from the world's climate, terrain modifiers blend others in, and the
/// terrain, trees, grass and weather read them.
/// </summary>

public struct BiomeContributions
{
	// Depth of the sea floor where the continent's height is -1, and height of the land where it is 1
	const float seaDepth = 40f;
	const float landHeight = 20f;

	public BiomeContribution biome0;
	public BiomeContribution biome1;
	public BiomeContribution biome2;
	public BiomeContribution biome3;

	/// <summary>
	/// Number of biomes present.
	/// </summary>

	public int Count
	{
		get
		{
			if (biome0.biome == null) return 0;
			if (biome1.biome == null) return 1;
			if (biome2.biome == null) return 2;
			return (biome3.biome == null) ? 3 : 4;
		}
	}

	/// <summary>
	/// Biome at the specified index, strongest first.
	/// </summary>

	public BiomeContribution this[int index]
	{
		get
		{
			if (index == 0) return biome0;
			if (index == 1) return biome1;
			return (index == 2) ? biome2 : biome3;
		}
		set
		{
			if (index == 0) biome0 = value;
			else if (index == 1) biome1 = value;
			else if (index == 2) biome2 = value;
			else biome3 = value;
		}
	}

	/// <summary>
	/// Add the specified biome's contribution, merging it with the same biome's if it's already there. When all four
	/// places are taken, the new biome replaces the weakest one if it contributes more.
	/// </summary>

	public void Add (TerrainBiome biome, float contribution)
	{
		if (biome == null || contribution <= 0f) return;
		int count = Count;
		int index = count;

		for (int i = 0; i < count; ++i)
		{
			if (this[i].biome == biome)
			{
				index = i;
				contribution += this[i].contribution;
				break;
			}
		}

		if (index == 4)
		{
			if (biome3.contribution >= contribution) return;
			index = 3;
		}

		BiomeContribution bc;
		bc.biome = biome;
		bc.contribution = contribution;

		// Move it up until the list is sorted again
		for (; index > 0 && this[index - 1].contribution < contribution; --index) this[index] = this[index - 1];
		this[index] = bc;
	}

	/// <summary>
	/// Scale the contributions so that they add up to 1.
	/// </summary>

	public void Normalize ()
	{
		float sum = biome0.contribution + biome1.contribution + biome2.contribution + biome3.contribution;
		if (sum <= 0f) return;
		biome0.contribution /= sum;
		biome1.contribution /= sum;
		biome2.contribution /= sum;
		biome3.contribution /= sum;
	}

	/// <summary>
	/// Blend the specified biome in: at an alpha of 1 it replaces the others, at 0.5 it takes half of the point.
	/// </summary>

	public void Blend (TerrainBiome biome, float alpha)
	{
		alpha = Mathf.Clamp01(alpha);
		if (alpha == 0f) return;
		float keep = 1f - alpha;
		biome0.contribution *= keep;
		biome1.contribution *= keep;
		biome2.contribution *= keep;
		biome3.contribution *= keep;
		Add(biome, alpha);
		RemoveBelow(0.0001f);
	}

	/// <summary>
	/// Drop the biomes contributing less than the threshold (the strongest one always stays), then optionally scale
	/// what is left so that it adds up to 1 again.
	/// </summary>

	public void ApplyThreshold (float threshold, bool normalize)
	{
		RemoveBelow(threshold);
		if (normalize) Normalize();
	}

	void RemoveBelow (float threshold)
	{
		for (int i = Count; --i > 0; )
		{
			if (this[i].contribution >= threshold) continue;
			for (int b = i; b < 3; ++b) this[b] = this[b + 1];
			biome3 = new BiomeContribution();
		}
	}

	/// <summary>
	/// The biome contributing the most.
	/// </summary>

	public BiomeContribution GetMostSignificant () { return biome0; }

	/// <summary>
	/// Texture shifts of the biomes (texture, sand, grass, stone), weighted by their contributions.
	/// </summary>

	public Vector4 GetControl0 ()
	{
		Vector4 c = Vector4.zero;
		for (int i = 0, imax = Count; i < imax; ++i) this[i].AddControl0(ref c);
		return c;
	}

	/// <summary>
	/// Height below which sand can be mined, weighted by the biomes' contributions.
	/// </summary>

	public float GetSandHeight ()
	{
		float val = 0f;
		for (int i = 0, imax = Count; i < imax; ++i) val += this[i].biome.sandHeight * this[i].contribution;
		return val;
	}

	/// <summary>
	/// Ground color of the biomes, weighted by their contributions.
	/// </summary>

	public Color GetGroundColor ()
	{
		Color c = Color.clear;
		for (int i = 0, imax = Count; i < imax; ++i) c += this[i].biome.groundColor * this[i].contribution;
		return c;
	}

	/// <summary>
	/// Chance of each grass prefab (by its index in the weights array) growing at the specified point of the specified
	/// height, from the grass of the biomes there: a grass entry grows within its height range, shaped by its curve,
	/// where the noise (-1 to 1) is above its threshold. The chances add up to 1 at most. Returns whether any grass grows.
	/// </summary>

	public bool GetGrassContribution (float[] weights, double x, double z, float height, SimplexBillow noise)
	{
		for (int i = 0; i < weights.Length; ++i) weights[i] = 0f;
		float n = (float)noise.GetValue(x, z) * 0.5f + 0.5f;
		float sum = 0f;

		for (int i = 0, imax = Count; i < imax; ++i)
		{
			BiomeContribution bc = this[i];
			TerrainBiome.DetailEntry[] grass = bc.biome.grass;
			if (grass == null) continue;

			for (int g = 0; g < grass.Length; ++g)
			{
				TerrainBiome.DetailEntry d = grass[g];
				if (d.index < 0 || d.index >= weights.Length) continue;
				if (height < d.heightRange.x || height > d.heightRange.y || n < d.noiseThreshold) continue;
				float w = bc.contribution * d.multiplier;
				if (d.heightCurve != null) w *= d.heightCurve.EvaluateRange(height, d.heightRange.x, d.heightRange.y);
				if (w <= 0f) continue;
				weights[d.index] += w;
				sum += w;
			}
		}

		if (sum > 1f) for (int i = 0; i < weights.Length; ++i) weights[i] /= sum;
		return sum > 0f;
	}

	/// <summary>
	/// Height of the ground in world units at the specified point. The continent's height (-1 to 1, 0 at the shore line)
	/// lifts the land or sinks the sea floor; the biomes' heights shape the land on top of it, fading out toward the
	/// shore (shore factor 0 at the shore line, 1 inland). The relief is how many units the biomes' full height raises
	/// the lowlands; the altitude (0 to 1) multiplies it up to ten times in the highlands.
	/// </summary>

	public float GetWorldHeight (double x, double z, float continent, float altitude, float shore, float relief)
	{
		float biomeHeight = 0f;
		for (int i = 0, imax = Count; i < imax; ++i) biomeHeight += this[i].biome.GetHeight(x, z) * this[i].contribution;

		float height = continent * ((continent < 0f) ? seaDepth : landHeight);
		return height + (biomeHeight * 0.5f + 0.5f) * Mathf.Clamp01(shore) * relief * (1f + Mathf.Clamp01(altitude) * 9f);
	}
}

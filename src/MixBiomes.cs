/*
 * Combines two child biomes' heights at a point using the chosen method, with each height first
 * multiplied by its own scale. Create seeds each child with the shared seed plus that child's
 * seedOffset. If only one child is set, its scaled height is returned. If neither is set, the
 * result is 0.
 */
using UnityEngine;

/// <summary>
/// Mix function allows blending two biomes together by adding their final heights together.
/// Can set weights to blend the two biomes in a more granular way.
/// </summary>

public class MixBiomes : TerrainBiome
{
	public enum Method
	{
		Add,
		Subtract,
		Multiply,
		AddToHighlands,
		ReplaceHighlands,
	}

	[Header("Source Biomes")]
	public TerrainBiome first;
	public TerrainBiome second;
	public Method method;
	public float firstScale = 1f;
	public float secondScale = 1f;
	[MinMaxRange(0f, 1f)] public Vector2 highlands = new Vector2(0.1f, 0.3f);

	public override void Create (int seed)
	{
		if (first != null) first.Create(seed + first.seedOffset);
		if (second != null) second.Create(seed + second.seedOffset);
	}

	public override float GetHeight (double x, double y)
	{
		if (first != null && second != null)
		{
			float a = first.GetHeight(x, y);
			float b = second.GetHeight(x, y);

			if (method == Method.Add) return (a * firstScale) + (b * secondScale);
			if (method == Method.Subtract) return (a * firstScale) - (b * secondScale);
			// The blend factor is where the first height sits inside the highlands range, clamped
			// to 0-1. With highlands (0.1, 0.3) and a = 0.2, the factor is 0.5, so half of the
			// scaled second height is added here, or the lerp below lands halfway.
			if (method == Method.AddToHighlands) return (a * firstScale) + ((b * secondScale) * Mathf.Clamp01((a - highlands.x) / (highlands.y - highlands.x)));
			if (method == Method.ReplaceHighlands) return Mathf.Lerp(a * firstScale, b * secondScale, Mathf.Clamp01((a - highlands.x) / (highlands.y - highlands.x)));
			// Multiply is the only method not tested above, so it and any other value reach this
			// product.
			return a * b * firstScale * secondScale;
		}
		else if (first != null) return first.GetHeight(x, y) * firstScale;
		else if (second != null) return second.GetHeight(x, y) * secondScale;
		return 0f;
	}
}

/// <summary>
/// Anything that gives the terrain's height at a world position: the world's own terrain and its biomes.
/// </summary>

public interface ITerrainBiome
{
	/// <summary>
	/// Height at the specified world position, in the -1 to 1 range.
	/// </summary>

	float GetHeight (double x, double z);
}

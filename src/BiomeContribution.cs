/*
 * Scales one biome's texture, sand, grass and stone shifts by its contribution and adds them into
 * a control vector.
 */
using UnityEngine;

public struct BiomeContribution
{
    public TerrainBiome biome;
    public float contribution;

    public void AddControl0(ref Vector4 c)
    {
        c.x += biome.textureShift * contribution;
        c.y += biome.sandShift * contribution;
        c.z += biome.grassShift * contribution;
        c.w += biome.stoneShift * contribution;
    }
}

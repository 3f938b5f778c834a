using UnityEngine;

/// <summary>
/// The decorations (rocks and the like) a biome scatters over its regions; a biome's decorationCount says how many.
/// </summary>

public class BiomeDecorations : MonoBehaviour { }

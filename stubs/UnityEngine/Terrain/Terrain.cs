// Stand-in for the engine's Terrain, TerrainData, DetailPrototype and SplatPrototype: heights, splat and detail settings held; nothing is drawn.
namespace UnityEngine
{
/// <summary>
/// Draws a height field (nothing is drawn here).
/// </summary>

public class Terrain : Behaviour
{
	/// <summary>
	/// Kinds of terrain material.
	/// </summary>

	public enum MaterialType { BuiltInStandard, BuiltInLegacyDiffuse, BuiltInLegacySpecular, Custom }

	/// <summary>
	/// The heights and layers.
	/// </summary>

	public TerrainData terrainData;

	/// <summary>
	/// Material used with MaterialType.Custom.
	/// </summary>

	public Material materialTemplate;

	/// <summary>
	/// Which material is used.
	/// </summary>

	public MaterialType materialType;

	/// <summary>
	/// Rebuild the level-of-detail data after SetHeightsDelayLOD (there is none: heights are used as set).
	/// </summary>

	public void ApplyDelayedHeightmapModification () { }

	/// <summary>
	/// Send changes to the renderer (there is none).
	/// </summary>

	public void Flush () { }

	/// <summary>
	/// Tell the terrain its neighbours so edges match when drawn (nothing is drawn).
	/// </summary>

	public void SetNeighbors (Terrain left, Terrain top, Terrain right, Terrain bottom) { }
}

/// <summary>
/// Heights (0..1 of size.y, rows along z), splat maps and detail settings of a terrain.
/// </summary>

public class TerrainData : Object
{
	float[,] mHeights = new float[33, 33];
	float[,,] mAlpha = new float[16, 16, 1];

	/// <summary>
	/// World size of the terrain.
	/// </summary>

	public Vector3 size = new Vector3(1000f, 600f, 1000f);

	/// <summary>
	/// Collision thickness below the surface.
	/// </summary>

	public float thickness = 1f;

	/// <summary>
	/// Texture layers.
	/// </summary>

	public SplatPrototype[] splatPrototypes = new SplatPrototype[0];

	/// <summary>
	/// Height samples along each side; setting it makes the heights flat.
	/// </summary>

	public int heightmapResolution { get { return mHeights.GetLength(0); } set { mHeights = new float[value, value]; } }

	/// <summary>
	/// Height samples along x.
	/// </summary>

	public int heightmapWidth { get { return mHeights.GetLength(1); } }

	/// <summary>
	/// Height samples along z.
	/// </summary>

	public int heightmapHeight { get { return mHeights.GetLength(0); } }

	/// <summary>
	/// Splat map samples along each side; setting it resets the maps.
	/// </summary>

	public int alphamapResolution { get { return mAlpha.GetLength(0); } set { mAlpha = new float[value, value, mAlpha.GetLength(2)]; } }

	/// <summary>
	/// A block of heights, [z, x].
	/// </summary>

	public float[,] GetHeights (int xBase, int yBase, int width, int height)
	{
		var h = new float[height, width];
		for (int y = 0; y < height; ++y) for (int x = 0; x < width; ++x) h[y, x] = mHeights[yBase + y, xBase + x];
		return h;
	}

	/// <summary>
	/// Write a block of heights, [z, x].
	/// </summary>

	public void SetHeights (int xBase, int yBase, float[,] heights)
	{
		for (int y = 0; y < heights.GetLength(0); ++y)
			for (int x = 0; x < heights.GetLength(1); ++x) mHeights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
	}

	/// <summary>
	/// Write a block of heights without rebuilding level-of-detail data (as SetHeights here).
	/// </summary>

	public void SetHeightsDelayLOD (int xBase, int yBase, float[,] heights) { SetHeights(xBase, yBase, heights); }

	/// <summary>
	/// World height (above the terrain's corner) at a point given in 0..1 across the terrain, between samples.
	/// </summary>

	public float GetInterpolatedHeight (float x, float y)
	{
		int h = mHeights.GetLength(0), w = mHeights.GetLength(1);
		return TNet.Interpolation.SampleBilinear(mHeights, w, h, Mathf.Clamp01(x) * (w - 1), Mathf.Clamp01(y) * (h - 1)) * size.y;
	}

	/// <summary>
	/// Write a block of splat weights, [z, x, layer].
	/// </summary>

	public void SetAlphamaps (int x, int y, float[,,] map)
	{
		int layers = map.GetLength(2);
		if (mAlpha.GetLength(2) != layers) mAlpha = new float[mAlpha.GetLength(0), mAlpha.GetLength(1), layers];
		for (int j = 0; j < map.GetLength(0); ++j)
			for (int i = 0; i < map.GetLength(1); ++i)
				for (int l = 0; l < layers; ++l) mAlpha[y + j, x + i, l] = map[j, i, l];
	}

	/// <summary>
	/// Set the detail map resolution and cells per patch (detail is only drawn, so nothing is kept).
	/// </summary>

	public void SetDetailResolution (int detailResolution, int resolutionPerPatch) { }
}

/// <summary>
/// A terrain texture layer.
/// </summary>

public class SplatPrototype
{
	/// <summary>
	/// The layer's texture.
	/// </summary>

	public Texture2D texture;
}

/// <summary>
/// A kind of grass or detail mesh on a terrain.
/// </summary>

public class DetailPrototype
{
	/// <summary>
	/// Object used as the mesh.
	/// </summary>

	public GameObject prototype;

	/// <summary>
	/// Texture used for billboards.
	/// </summary>

	public Texture2D prototypeTexture;

	/// <summary>
	/// Whether the prototype object is used.
	/// </summary>

	public bool usePrototypeMesh;

	/// <summary>
	/// Size range.
	/// </summary>

	public float minWidth = 1f, maxWidth = 2f, minHeight = 1f, maxHeight = 2f;

	/// <summary>
	/// Size noise.
	/// </summary>

	public float noiseSpread = 0.1f;

	/// <summary>
	/// How far it bends in the wind.
	/// </summary>

	public float bendFactor = 0.1f;

	/// <summary>
	/// Colour when healthy.
	/// </summary>

	public Color healthyColor = new Color(0.26f, 0.98f, 0.16f, 1f);

	/// <summary>
	/// Colour when dry.
	/// </summary>

	public Color dryColor = new Color(0.8f, 0.74f, 0.1f, 1f);

	/// <summary>
	/// How it is drawn.
	/// </summary>

	public DetailRenderMode renderMode = DetailRenderMode.Grass;
}

/// <summary>
/// How detail is drawn.
/// </summary>

public enum DetailRenderMode { GrassBillboard, VertexLit, Grass }
}

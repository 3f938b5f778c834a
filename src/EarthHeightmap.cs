using LibNoise;
using UnityEngine;
using System.Collections.Generic;
using TNet;

/// <summary>
/// Contains 6 textures that will be converted into proper heightmap data.
/// </summary>

[RequireComponent(typeof(QuadSphere))]
public class EarthHeightmap : MonoBehaviour
{
	public enum SourceChannel
	{
		Red,
		Alpha,
	}

	[Tooltip("Set of 6 textures to be sampled as heightmaps")]
	public Texture2D[] textures;

	[Tooltip("Optional set of mask textures that mark which part of the heightmap should be affected by the highest point scale (1), and which by lowest point (0)")]
	public Texture2D[] masks;

	[Tooltip("Texture channel to use for the source of the heightmap data")]
	public SourceChannel textureChannel = SourceChannel.Red;

	[Tooltip("Texture channel to use for the source of the mask data, if masks are used")]
	public SourceChannel maskChannel = SourceChannel.Red;

	/// <summary>
	/// Lowest point on earth expressed in meters.
	/// </summary>

	public double lowestPoint = -10994f;

	/// <summary>
	/// Highest point on earth expressed in meters.
	/// </summary>

	public double highestPoint = 8848f;

	/// <summary>
	/// Planet radius in meters.
	/// </summary>

	public double planetRadius = 6.371E+6f;

	/// <summary>
	/// The closer to 0, the less noise will be applied at lower elevations.
	/// </summary>

	[Range(0, 1)]
	[Tooltip("The closer to 0, the less noise will be applied at lower elevations")]
	public float noiseBias = 0.2f;
	
	/// <summary>
	/// These are unused by the code shown here.
	/// </summary>
	const float invPi		= 1.0f / Mathf.PI;
	const float invTwoPi	= 1.0f / (Mathf.PI * 2.0f);

	/// <summary>
	/// Extract the heightmap channel data from the specified color array.
	/// </summary>

	float[] ExtractHeightmapData (int side, Texture2D texture)
	{
		Color32[] cols = texture.GetPixels32();
		float[] floats = new float[cols.Length];
		int width = texture.width;
		int height = texture.height;

		for (int y = 0; y < height; ++y)
		{
			for (int x = 0; x < width; ++x)
			{
				int i = x + y * width;
				Color32 c = cols[i];

				if (textureChannel == SourceChannel.Red)
				{
					floats[i] = (c.r / 255f);
				}
				else
				{
					floats[i] = (c.a / 255f);
				}
			}
		}
		return floats;
	}

	/// <summary>
	/// Cache the required units, then request a QuadSphere notification that it has created a sphere.
	/// </summary>

	void Awake ()
	{
		TNet.List<Color32[]> texCols = null;
		TNet.List<Color32[]> maskCols = null;

		int texWidth = 0;
		int texHeight = 0;
		int maskWidth = 0;
		int maskHeight = 0;

		// Make sure there is indeed 6 textures.
		if (textures != null && textures.Length == 6)
		{
			texWidth = textures[0].width;
			texHeight = textures[0].height;
			texCols = new TNet.List<Color32[]>();

			// Pixel data is cached once here, so sampling never touches the textures at runtime.
			// All six faces are assumed to share the size of the first.
			for (int i = 0; i < 6; ++i) texCols.Add(textures[i].GetPixels32());
		}

		if (masks != null && masks.Length == 6)
		{
			maskWidth = masks[0].width;
			maskHeight = masks[0].height;
			maskCols = new TNet.List<Color32[]>();

			for (int i = 0; i < 6; ++i) maskCols.Add(masks[i].GetPixels32());
		}

		QuadSphere qs = GetComponent<QuadSphere>();

		// Real elevations are scaled to the sphere's radius. With radius 6371 the highest point is
		// about 8.848 units.
		float min = (float)(qs.radius * lowestPoint / planetRadius);
		float max = (float)(qs.radius * highestPoint / planetRadius);

		// Initialize the noise-based world
		SimplexRidged mountains = new SimplexRidged(12345);
		mountains.octaves = 5;
		mountains.lacunarity = 2.5;
		mountains.frequency = 500.0;

		SimplexNoise roughness = new SimplexNoise(12346);
		roughness.octaves = 5;
		roughness.lacunarity = 2.5;
		roughness.frequency = 3000.0;

		// Subscribe to the QuadSphere sampling event
		int mw = maskWidth - 1;
		int mh = maskHeight - 1;
		int tw = texWidth - 1;
		int th = texHeight - 1;

		qs.onSampleHeight = delegate (int side, double fx, double fy, ref TNet.Vector3D normal) {

			// Without masks, 0.5 is used, which cancels the mask term in source.
			float mask = (maskCols != null) ?
				(maskChannel == SourceChannel.Red ?
					Interpolation.SampleHermiteRed(maskCols[side], maskWidth, maskHeight, (float)fx * mw, (float)fy * mh, false) :
					Interpolation.SampleHermiteAlpha(maskCols[side], maskWidth, maskHeight, (float)fx * mw, (float)fy * mh, false)) :
				0.5f;

			// Without textures, a constant 0.75 is used.
			float tex = (texCols != null) ?
				(textureChannel == SourceChannel.Red ?
					Interpolation.SampleHermiteRed(texCols[side], texWidth, texHeight, (float)fx * tw, (float)fy * th, false) :
					Interpolation.SampleHermiteAlpha(texCols[side], texWidth, texHeight, (float)fx * tw, (float)fy * th, false)) :
				0.75f;

			// Normalized value sampled from the texture
			float source = ((mask * 2f - 1f) * 0.25f) + tex;

			// Noise in the world
			double m = mountains.GetValue(normal.x, normal.y, normal.z);
			double r = roughness.GetValue(normal.x, normal.y, normal.z);

			// Noise amplitude follows elevation. When masks are used, noiseBias lifts low areas
			// toward full noise.
			double noise = (((maskCols != null) ? Mathf.Lerp(tex, 1f, noiseBias) : tex) * ((0.25 * m) + (0.02 * r)));

			double noi = source + noise;
			// Negative values scale by the depth and positive ones by the height. Because min is
			// negative, -min*noi stays negative.
			return (noi < 0.0) ? -min * noi : max * noi;
		};
	}
}

// Stand-in for the engine's Light, LineRenderer, Projector and ReflectionProbe: settings held; nothing is lit, drawn or rendered.
namespace UnityEngine
{
/// <summary>
/// A light's settings.
/// </summary>

public class Light : Behaviour
{
	/// <summary>
	/// Brightness.
	/// </summary>

	public float intensity = 1f;

	/// <summary>
	/// Colour.
	/// </summary>

	public Color color = Color.white;

	/// <summary>
	/// Reach of point and spot lights.
	/// </summary>

	public float range = 10f;

	/// <summary>
	/// Layers it lights.
	/// </summary>

	public int cullingMask = -1;

	/// <summary>
	/// Shadow type.
	/// </summary>

	public LightShadows shadows = LightShadows.None;

	/// <summary>
	/// Shadow darkness, 0..1.
	/// </summary>

	public float shadowStrength = 1f;
}

/// <summary>
/// Shadow types.
/// </summary>

public enum LightShadows { None, Hard, Soft }

/// <summary>
/// A line through points.
/// </summary>

public class LineRenderer : Renderer
{
	[SerializeField] Vector3[] mPositions = new Vector3[2];

	/// <summary>
	/// Whether the points are in world space.
	/// </summary>

	public bool useWorldSpace = true;

	/// <summary>
	/// Number of points (kept ones stay when it grows).
	/// </summary>

	public int positionCount { get { return mPositions.Length; } set { System.Array.Resize(ref mPositions, value); } }

	/// <summary>
	/// Set one point.
	/// </summary>

	public void SetPosition (int index, Vector3 position) { mPositions[index] = position; }

	/// <summary>
	/// One point.
	/// </summary>

	public Vector3 GetPosition (int index) { return mPositions[index]; }
}

/// <summary>
/// Projects a material onto what is in front of it.
/// </summary>

public class Projector : Behaviour
{
	/// <summary>
	/// The projected material.
	/// </summary>

	public Material material;

	/// <summary>
	/// Half the height of the orthographic projection.
	/// </summary>

	public float orthographicSize = 10f;

	/// <summary>
	/// Far clipping distance.
	/// </summary>

	public float farClipPlane = 100f;
}

/// <summary>
/// Captures the surroundings into a cube texture (rendering draws nothing, and finishes at once).
/// </summary>

public class ReflectionProbe : Behaviour
{
	int mRenders;

	/// <summary>
	/// When it refreshes.
	/// </summary>

	public UnityEngine.Rendering.ReflectionProbeRefreshMode refreshMode;

	/// <summary>
	/// Near clipping distance.
	/// </summary>

	public float nearClipPlane = 0.3f;

	/// <summary>
	/// Far clipping distance.
	/// </summary>

	public float farClipPlane = 1000f;

	/// <summary>
	/// Brightness of the reflection.
	/// </summary>

	public float intensity = 1f;

	/// <summary>
	/// The captured cube texture.
	/// </summary>

	public Texture texture { get; private set; }

	/// <summary>
	/// Render the probe; returns the render's id.
	/// </summary>

	public int RenderProbe (RenderTexture targetTexture = null)
	{
		if (texture == null) texture = targetTexture ?? new RenderTexture(128, 128, 16) { dimension = UnityEngine.Rendering.TextureDimension.Cube };
		return ++mRenders;
	}

	/// <summary>
	/// Whether the render with that id is done (renders finish at once here).
	/// </summary>

	public bool IsFinishedRendering (int renderId) { return renderId <= mRenders; }
}
}

// Stand-in for the engine's graphics helpers (GL, Graphics, ComputeBuffer, GeometryUtility, ColorUtility, SystemInfo, QualitySettings): math and settings real, drawing does nothing.
namespace UnityEngine
{
/// <summary>
/// Immediate-mode drawing: there is no graphics device, so the calls draw nothing.
/// </summary>

static public class GL
{
	/// <summary>
	/// Quad primitive mode.
	/// </summary>

	public const int QUADS = 7;

	/// <summary>
	/// Save the matrices (nothing to save).
	/// </summary>

	static public void PushMatrix () { }

	/// <summary>
	/// Restore the matrices (nothing to restore).
	/// </summary>

	static public void PopMatrix () { }

	/// <summary>
	/// Set an orthographic projection (nothing drawn).
	/// </summary>

	static public void LoadOrtho () { }

	/// <summary>
	/// Start a primitive (nothing drawn).
	/// </summary>

	static public void Begin (int mode) { }

	/// <summary>
	/// End a primitive (nothing drawn).
	/// </summary>

	static public void End () { }

	/// <summary>
	/// Texture coordinate of the next vertex (nothing drawn).
	/// </summary>

	static public void MultiTexCoord2 (int unit, float x, float y) { }

	/// <summary>
	/// A vertex (nothing drawn).
	/// </summary>

	static public void Vertex3 (float x, float y, float z) { }

	/// <summary>
	/// Clear the target (nothing drawn).
	/// </summary>

	static public void Clear (bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }

	/// <summary>
	/// Clear the target with the sky (nothing drawn).
	/// </summary>

	static public void ClearWithSkybox (bool clearDepth, Camera camera) { }
}

/// <summary>
/// Mesh drawing calls: nothing is drawn.
/// </summary>

static public class Graphics
{
	/// <summary>
	/// Draw instances whose count comes from a buffer (nothing drawn).
	/// </summary>

	static public void DrawMeshInstancedIndirect (Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs,
		int argsOffset = 0, MaterialPropertyBlock properties = null, UnityEngine.Rendering.ShadowCastingMode castShadows = UnityEngine.Rendering.ShadowCastingMode.On,
		bool receiveShadows = true, int layer = 0) { }
}

/// <summary>
/// A GPU buffer: there is no GPU, so nothing is allocated or sent.
/// </summary>

public class ComputeBuffer : System.IDisposable
{
	/// <summary>
	/// A buffer of count elements of stride bytes (none is made).
	/// </summary>

	public ComputeBuffer (int count, int stride, ComputeBufferType type = ComputeBufferType.Default) { }

	/// <summary>
	/// Send data to the GPU (there is none).
	/// </summary>

	public void SetData (System.Array data) { }

	/// <summary>
	/// Send count elements of data, from its element dataStart to the buffer's element bufferStart (there is no GPU).
	/// </summary>

	public void SetData (System.Array data, int dataStart, int bufferStart, int count) { }

	/// <summary>
	/// Free the buffer.
	/// </summary>

	public void Release () { }

	/// <summary>
	/// Free the buffer.
	/// </summary>

	public void Dispose () { }
}

/// <summary>
/// Kinds of GPU buffer.
/// </summary>

[System.Flags]
public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, IndirectArguments = 256 }

/// <summary>
/// Frustum planes and box tests.
/// </summary>

static public class GeometryUtility
{
	/// <summary>
	/// The six planes (left, right, bottom, top, near, far; normals inward) of a world-to-clip matrix.
	/// </summary>

	static public Plane[] CalculateFrustumPlanes (Matrix4x4 worldToProjectionMatrix)
	{
		var planes = new Plane[6];
		Internal_ExtractPlanes(planes, worldToProjectionMatrix);
		return planes;
	}

	/// <summary>
	/// The six planes of a camera's view.
	/// </summary>

	static public Plane[] CalculateFrustumPlanes (Camera camera) { return CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix); }

	/// <summary>
	/// Fill the planes from the matrix (found by name by the game's own frustum helper).
	/// </summary>

	static void Internal_ExtractPlanes (Plane[] planes, Matrix4x4 m)
	{
		Vector4 r3 = m.GetRow(3);

		for (int i = 0; i < 6; ++i)
		{
			Vector4 r = m.GetRow(i >> 1);
			Vector4 p = (i & 1) == 0 ? r3 + r : r3 - r;
			var n = new Vector3(p.x, p.y, p.z);
			float mag = n.magnitude;
			planes[i] = new Plane(n / mag, p.w / mag);
		}
	}

	/// <summary>
	/// Whether the box is inside or crosses all planes.
	/// </summary>

	static internal bool TestPlanesAABB (Plane[] planes, Bounds b)
	{
		for (int i = 0; i < planes.Length; ++i)
		{
			Vector3 n = planes[i].normal, e = b.extents;
			float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
			if (planes[i].GetDistanceToPoint(b.center) + r < 0f) return false;
		}
		return true;
	}
}

/// <summary>
/// Colours to and from HTML hex strings.
/// </summary>

static public class ColorUtility
{
	/// <summary>
	/// "RRGGBBAA" in upper-case hex.
	/// </summary>

	static public string ToHtmlStringRGBA (Color color)
	{
		Color32 c = color;
		return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
	}

	/// <summary>
	/// Read "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".
	/// </summary>

	static public bool TryParseHtmlString (string htmlString, out Color color)
	{
		color = new Color(0f, 0f, 0f, 1f);
		if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
		string s = htmlString.Substring(1);
		int len = s.Length;
		if (len == 3 || len == 4) { string d = ""; for (int i = 0; i < len; ++i) d += new string(s[i], 2); s = d; }
		else if (len != 6 && len != 8) return false;
		if (s.Length == 6) s += "FF";
		uint v;
		if (!uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
		color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
		return true;
	}
}

/// <summary>
/// The machine's graphics abilities: there is no graphics device.
/// </summary>

static public class SystemInfo
{
	/// <summary>
	/// Graphics API in use (none).
	/// </summary>

	static public UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Null; } }

	/// <summary>
	/// Shader model times ten (0: no device).
	/// </summary>

	static public int graphicsShaderLevel { get { return 0; } }

	/// <summary>
	/// Whether compute shaders run (no device: no).
	/// </summary>

	static public bool supportsComputeShaders { get { return false; } }
}

/// <summary>
/// Graphics quality settings, held.
/// </summary>

static public class QualitySettings
{
	/// <summary>
	/// Which shadows are drawn.
	/// </summary>

	static public ShadowQuality shadows = ShadowQuality.All;

	/// <summary>
	/// Vertical blanks to wait between frames.
	/// </summary>

	static public int vSyncCount = 1;
}

/// <summary>
/// Shadow quality levels.
/// </summary>

public enum ShadowQuality { Disable, HardOnly, All }
}

namespace UnityEngine.Rendering
{
/// <summary>
/// How a renderer casts shadows.
/// </summary>

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

/// <summary>
/// How a renderer uses light probes.
/// </summary>

public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2 }

/// <summary>
/// How a renderer uses reflection probes.
/// </summary>

public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

/// <summary>
/// When a reflection probe refreshes.
/// </summary>

public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }

/// <summary>
/// Graphics APIs.
/// </summary>

public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

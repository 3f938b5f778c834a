// Stand-in for the engine's Camera: view settings and the projection math; rendering draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// A view into the world: left-handed world, looking along its transform's +Z.
/// </summary>

public class Camera : Behaviour
{
	static internal List<Camera> mList = new List<Camera>();

	/// <summary>
	/// Called with each camera before it culls.
	/// </summary>

	public delegate void CameraCallback (Camera cam);

	/// <summary>
	/// Called with each camera before it culls.
	/// </summary>

	static public CameraCallback onPreCull;

	/// <summary>
	/// Called with each camera after it renders.
	/// </summary>

	static public CameraCallback onPostRender;

	/// <summary>
	/// The camera rendering right now (null outside a render).
	/// </summary>

	static public Camera current { get; private set; }

	/// <summary>
	/// The first enabled camera tagged "MainCamera".
	/// </summary>

	static public Camera main
	{
		get
		{
			mList.RemoveAll(c => c.mDestroyed);
			return mList.Find(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
		}
	}

	/// <summary>
	/// All enabled cameras.
	/// </summary>

	static internal Camera[] allCameras
	{
		get
		{
			mList.RemoveAll(c => c.mDestroyed);
			return mList.FindAll(c => c.isActiveAndEnabled).ToArray();
		}
	}

	/// <summary>
	/// Vertical field of view in degrees.
	/// </summary>

	public float fieldOfView = 60f;

	/// <summary>
	/// Near clipping distance.
	/// </summary>

	public float nearClipPlane = 0.3f;

	/// <summary>
	/// Far clipping distance.
	/// </summary>

	public float farClipPlane = 1000f;

	/// <summary>
	/// Whether the projection is orthographic.
	/// </summary>

	public bool orthographic;

	/// <summary>
	/// Half the view height in orthographic mode.
	/// </summary>

	public float orthographicSize = 5f;

	/// <summary>
	/// Render order.
	/// </summary>

	public float depth;

	/// <summary>
	/// Part of the target drawn to, in 0..1.
	/// </summary>

	public Rect rect = new Rect(0f, 0f, 1f, 1f);

	/// <summary>
	/// How the target is cleared.
	/// </summary>

	public CameraClearFlags clearFlags = CameraClearFlags.Skybox;

	/// <summary>
	/// Colour the target is cleared to.
	/// </summary>

	public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

	/// <summary>
	/// Extra depth textures wanted.
	/// </summary>

	public DepthTextureMode depthTextureMode;

	/// <summary>
	/// Whether HDR targets are allowed.
	/// </summary>

	public bool allowHDR = true;

	/// <summary>
	/// Layers it sees.
	/// </summary>

	public int cullingMask = -1;

	/// <summary>
	/// Texture drawn into instead of the screen.
	/// </summary>

	public RenderTexture targetTexture;

	/// <summary>
	/// Every camera made is listed.
	/// </summary>

	public Camera ()
	{
		mList.Add(this);

		if (!mHooked)
		{
			mHooked = true;
			Host.onFrameEnd += RenderAll;
		}
	}

	static bool mHooked;

	/// <summary>
	/// The frame's rendering: each enabled camera, lowest depth first, renders.
	/// </summary>

	static void RenderAll ()
	{
		Camera[] cams = allCameras;
		System.Array.Sort(cams, (a, b) => a.depth.CompareTo(b.depth));
		for (int i = 0; i < cams.Length; ++i) if (cams[i].isActiveAndEnabled) cams[i].Render();
	}

	/// <summary>
	/// Width in pixels of what it draws to.
	/// </summary>

	public int pixelWidth { get { return Mathf.RoundToInt((targetTexture != null ? targetTexture.width : Screen.width) * rect.width); } }

	/// <summary>
	/// Height in pixels of what it draws to.
	/// </summary>

	public int pixelHeight { get { return Mathf.RoundToInt((targetTexture != null ? targetTexture.height : Screen.height) * rect.height); } }

	/// <summary>
	/// Width over height, from the pixel size.
	/// </summary>

	public float aspect { get { return (float)pixelWidth / pixelHeight; } }

	/// <summary>
	/// View to clip space (OpenGL style: depth -1..1).
	/// </summary>

	public Matrix4x4 projectionMatrix
	{
		get
		{
			if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
			float w = orthographicSize * aspect;
			return Matrix4x4.Ortho(-w, w, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
		}
	}

	/// <summary>
	/// World to view space (right-handed: the camera looks along -Z).
	/// </summary>

	public Matrix4x4 worldToCameraMatrix
	{
		get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; }
	}

	/// <summary>
	/// World point to viewport (0..1 across the view, z = distance in front of the camera).
	/// </summary>

	public Vector3 WorldToViewportPoint (Vector3 position)
	{
		Vector3 v = worldToCameraMatrix.MultiplyPoint(position);
		Vector3 ndc = projectionMatrix.MultiplyPoint(v);
		return new Vector3(ndc.x * 0.5f + 0.5f, ndc.y * 0.5f + 0.5f, -v.z);
	}

	/// <summary>
	/// World point to pixels (z = distance in front of the camera).
	/// </summary>

	public Vector3 WorldToScreenPoint (Vector3 position)
	{
		Vector3 v = WorldToViewportPoint(position);
		return ViewportToScreen(v);
	}

	Vector3 ViewportToScreen (Vector3 v)
	{
		float w = pixelWidth / rect.width, h = pixelHeight / rect.height;
		return new Vector3(rect.x * w + v.x * pixelWidth, rect.y * h + v.y * pixelHeight, v.z);
	}

	Vector3 ScreenToViewport (Vector3 p)
	{
		float w = pixelWidth / rect.width, h = pixelHeight / rect.height;
		return new Vector3((p.x - rect.x * w) / pixelWidth, (p.y - rect.y * h) / pixelHeight, p.z);
	}

	/// <summary>
	/// Viewport point (z = distance in front of the camera) to world space.
	/// </summary>

	public Vector3 ViewportToWorldPoint (Vector3 position)
	{
		float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
		Vector3 local;

		if (orthographic)
		{
			local = new Vector3(x * orthographicSize * aspect, y * orthographicSize, position.z);
		}
		else
		{
			float t = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * position.z;
			local = new Vector3(x * t * aspect, y * t, position.z);
		}
		return transform.position + transform.rotation * local;
	}

	/// <summary>
	/// Pixel point (z = distance in front of the camera) to world space.
	/// </summary>

	public Vector3 ScreenToWorldPoint (Vector3 position) { return ViewportToWorldPoint(ScreenToViewport(position)); }

	/// <summary>
	/// Ray from the near plane through a pixel.
	/// </summary>

	public Ray ScreenPointToRay (Vector3 position)
	{
		Vector3 v = ScreenToViewport(position);
		v.z = nearClipPlane;
		Vector3 a = ViewportToWorldPoint(v);
		v.z = nearClipPlane + 1f;
		return new Ray(a, ViewportToWorldPoint(v) - a);
	}

	/// <summary>
	/// Take another camera's settings.
	/// </summary>

	public void CopyFrom (Camera other)
	{
		fieldOfView = other.fieldOfView;
		nearClipPlane = other.nearClipPlane;
		farClipPlane = other.farClipPlane;
		orthographic = other.orthographic;
		orthographicSize = other.orthographicSize;
		depth = other.depth;
		rect = other.rect;
		clearFlags = other.clearFlags;
		backgroundColor = other.backgroundColor;
		depthTextureMode = other.depthTextureMode;
		allowHDR = other.allowHDR;
		cullingMask = other.cullingMask;
		targetTexture = other.targetTexture;
		transform.position = other.transform.position;
		transform.rotation = other.transform.rotation;
	}

	/// <summary>
	/// Render now: the callbacks and messages of a render run in the engine's order (the camera's
	/// OnPreCull, OnWillRenderObject on each renderer in view, the camera's OnPreRender and
	/// OnPostRender); nothing is drawn.
	/// </summary>

	public void Render ()
	{
		var prev = current;
		current = this;
		if (onPreCull != null) onPreCull(this);
		Host.Send(gameObject, "OnPreCull", null, false);
		Plane[] planes = GeometryUtility.CalculateFrustumPlanes(this);
		Renderer.mList.RemoveAll(r => r.mDestroyed);
		Renderer[] rens = Renderer.mList.ToArray();

		for (int i = 0; i < rens.Length; ++i)
		{
			Renderer r = rens[i];
			if (r.enabled && r.gameObject.activeInHierarchy && (cullingMask & (1 << r.gameObject.layer)) != 0 &&
				GeometryUtility.TestPlanesAABB(planes, r.bounds)) Host.Send(r.gameObject, "OnWillRenderObject", null, false);
		}
		Host.Send(gameObject, "OnPreRender", null, false);
		Host.Send(gameObject, "OnPostRender", null, false);
		if (onPostRender != null) onPostRender(this);
		current = prev;
	}

	/// <summary>
	/// Render with a replacement shader (as Render).
	/// </summary>

	public void RenderWithShader (Shader shader, string replacementTag) { Render(); }

	/// <summary>
	/// Render the six faces of a cube texture (as Render, once a face).
	/// </summary>

	public bool RenderToCubemap (RenderTexture cubemap)
	{
		for (int i = 0; i < 6; ++i) Render();
		return true;
	}
}

/// <summary>
/// Screen size (no window here: a fixed 1920x1080 unless set).
/// </summary>

static public class Screen
{
	/// <summary>
	/// Width in pixels.
	/// </summary>

	static public int width = 1920;

	/// <summary>
	/// Height in pixels.
	/// </summary>

	static public int height = 1080;
}

/// <summary>
/// How a camera clears its target.
/// </summary>

public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

/// <summary>
/// Extra depth textures a camera makes.
/// </summary>

[System.Flags]
public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
}

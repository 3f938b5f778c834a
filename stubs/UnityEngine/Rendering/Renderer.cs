// Stand-in for the engine's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: they hold materials and meshes and report bounds; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
/// <summary>
/// Holds the mesh a renderer shows.
/// </summary>

public class MeshFilter : Component
{
	/// <summary>
	/// The mesh, shared with whoever else uses it.
	/// </summary>

	public Mesh sharedMesh;

	/// <summary>
	/// The mesh; reading it makes this filter's own copy of a shared mesh first, as the engine does.
	/// </summary>

	public Mesh mesh
	{
		get
		{
			if (sharedMesh != null && !mOwn) { sharedMesh = sharedMesh.CopyTo(new Mesh { name = sharedMesh.name }); mOwn = true; }
			return sharedMesh;
		}
		set { sharedMesh = value; mOwn = true; }
	}

	bool mOwn;
}

/// <summary>
/// Base of everything that would draw: materials, property block, bounds and visibility.
/// </summary>

public class Renderer : Component
{
	static internal System.Collections.Generic.List<Renderer> mList = new System.Collections.Generic.List<Renderer>();

	/// <summary>
	/// Every renderer made is listed for the cameras.
	/// </summary>

	public Renderer () { mList.Add(this); }

	[SerializeField] Material[] mShared = new Material[0];
	bool mInstanced;
	internal MaterialPropertyBlock mBlock = new MaterialPropertyBlock();

	/// <summary>
	/// Whether it would draw.
	/// </summary>

	public bool enabled = true;

	/// <summary>
	/// Shadow casting setting.
	/// </summary>

	public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

	/// <summary>
	/// Whether it receives shadows.
	/// </summary>

	public bool receiveShadows = true;

	/// <summary>
	/// Reflection probe setting.
	/// </summary>

	public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

	/// <summary>
	/// Light probe setting.
	/// </summary>

	public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;

	/// <summary>
	/// The materials, shared with other renderers.
	/// </summary>

	public Material[] sharedMaterials { get { return (Material[])mShared.Clone(); } set { mShared = (Material[])value.Clone(); mInstanced = false; } }

	/// <summary>
	/// The first shared material.
	/// </summary>

	public Material sharedMaterial
	{
		get { return mShared.Length != 0 ? mShared[0] : null; }
		set { if (mShared.Length == 0) mShared = new Material[1]; mShared[0] = value; mInstanced = false; }
	}

	/// <summary>
	/// This renderer's own copies of its materials (made on first use).
	/// </summary>

	public Material[] materials
	{
		get
		{
			if (!mInstanced)
			{
				for (int i = 0; i < mShared.Length; ++i) if (mShared[i] != null) mShared[i] = new Material(mShared[i]);
				mInstanced = true;
			}
			return (Material[])mShared.Clone();
		}
		set { mShared = (Material[])value.Clone(); mInstanced = true; }
	}

	/// <summary>
	/// This renderer's own copy of its first material.
	/// </summary>

	public Material material
	{
		get { var m = materials; return m.Length != 0 ? m[0] : null; }
		set { sharedMaterial = value; mInstanced = true; }
	}

	/// <summary>
	/// Copy the block's values in as this renderer's overrides.
	/// </summary>

	public void SetPropertyBlock (MaterialPropertyBlock block) { mBlock.mProps = new System.Collections.Generic.Dictionary<int, object>(block.mProps); }

	/// <summary>
	/// Copy this renderer's overrides into the block.
	/// </summary>

	public void GetPropertyBlock (MaterialPropertyBlock block) { block.mProps = new System.Collections.Generic.Dictionary<int, object>(mBlock.mProps); }

	/// <summary>
	/// The mesh in the renderer's own space, if any.
	/// </summary>

	internal virtual Bounds localBoundsOfMesh
	{
		get
		{
			var f = GetComponent<MeshFilter>();
			return (f != null && f.sharedMesh != null) ? f.sharedMesh.bounds : new Bounds();
		}
	}

	/// <summary>
	/// World-space box around what is drawn.
	/// </summary>

	public Bounds bounds { get { return Physics.ToWorld(localBoundsOfMesh, transform); } }

	/// <summary>
	/// Whether an enabled camera that sees its layer has the bounds in view.
	/// </summary>

	public bool isVisible
	{
		get
		{
			if (!enabled || !gameObject.activeInHierarchy) return false;
			Bounds b = bounds;
			Camera[] cams = Camera.allCameras;

			for (int i = 0; i < cams.Length; ++i)
				if ((cams[i].cullingMask & (1 << gameObject.layer)) != 0 &&
					GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cams[i]), b)) return true;
			return false;
		}
	}
}

/// <summary>
/// Draws the MeshFilter's mesh.
/// </summary>

public class MeshRenderer : Renderer { }

/// <summary>
/// Draws a skinned mesh.
/// </summary>

public class SkinnedMeshRenderer : Renderer
{
	/// <summary>
	/// The skinned mesh.
	/// </summary>

	public Mesh sharedMesh;

	[SerializeField] Bounds mLocal;
	[SerializeField] bool mHasLocal;

	/// <summary>
	/// Box in the renderer's own space (the mesh's bounds until set).
	/// </summary>

	public Bounds localBounds
	{
		get { return mHasLocal ? mLocal : (sharedMesh != null ? sharedMesh.bounds : new Bounds()); }
		set { mLocal = value; mHasLocal = true; }
	}

	internal override Bounds localBoundsOfMesh { get { return localBounds; } }

	/// <summary>
	/// Copy the current pose into a mesh (bones do not move here, so the rest pose).
	/// </summary>

	public void BakeMesh (Mesh mesh) { sharedMesh.CopyTo(mesh); }
}
}

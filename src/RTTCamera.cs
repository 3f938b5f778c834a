using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// This script is responsible for properly rendering all scene's cameras to one opaque image effect RenderTexture.
/// </summary>

[ExecuteInEditMode]
public class RTTCamera : MonoBehaviour
{
	public List<Camera> cameras = new List<Camera>();

	// Cached camera
	Camera mCam;

	// Render Target Texture
	RenderTexture mRT;

	void OnEnable ()
	{
		mCam = GetComponent<Camera>();
		// The depth texture is needed on this camera as well as on the merged cameras.
		mCam.depthTextureMode |= DepthTextureMode.Depth;
		Camera.onPostRender += CustomPostRender;
	}

	void OnDisable ()
	{
		Camera.onPostRender -= CustomPostRender;

		if (mRT != null)
		{
			RenderTexture.ReleaseTemporary(mRT);
			mRT = null;
		}
	}

	/// <summary>
	/// Render all the cameras at once, in order of depth.
	/// </summary>

	void OnPreRender ()
	{
		if (cameras != null && cameras.Count > 0)
		{
			// The temporary texture is taken each frame and given back in CustomPostRender after
			// this camera has rendered.
			mRT = RenderTexture.GetTemporary(mCam.pixelWidth, mCam.pixelHeight, 24, RenderTextureFormat.ARGB32);

			for (int i = 0; i < cameras.Count; ++i)
			{
				Camera cb = cameras[i];

				// Cameras whose object is inactive are skipped and leave nothing in the image.
				if (cb.gameObject.activeInHierarchy)
				{
					cb.depthTextureMode |= DepthTextureMode.Depth;
					cb.targetTexture = mRT;
					cb.Render();
					cb.targetTexture = null;
					// The camera is disabled so it renders only through this manual call and
					// doesn't also draw to the screen.
					cb.enabled = false;
				}
			}
		}
	}

	/// <summary>
	/// When there is a render target, copy the texture to the destination image.
	/// </summary>

	[ImageEffectOpaque]
	void OnRenderImage (RenderTexture source, RenderTexture destination)
	{
		if (mRT != null)
		{
			// The last camera in the list goes with the blit, so the list order matters;
			// SortByDepth puts the deepest camera last.
			GameTools.Blit(mRT, destination, cameras != null && cameras.Count > 0 ? cameras[cameras.Count - 1] : null);
		}
		else
		{
			GameTools.Blit(source, destination, cameras != null && cameras.Count > 0 ? cameras[cameras.Count - 1] : null);
		}
	}

	/// <summary>
	/// Release the temporarily acquired resource when done.
	/// </summary>

	void CustomPostRender (Camera cam)
	{
		// The postrender event fires for every camera, so only this camera's own postrender frees
		// the texture.
		if (cam == mCam && mRT != null)
		{
			RenderTexture.ReleaseTemporary(mRT);
			mRT = null;
		}
	}

	/// <summary>
	/// Sorts the list of cameras by depth.
	/// </summary>

	public void SortByDepth ()
	{
		cameras.Sort(delegate(Camera x, Camera y)
		{
			return x.depth.CompareTo(y.depth);
		});
	}
}

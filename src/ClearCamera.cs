using UnityEngine;

/// <summary>
/// Simple solid color background camera. Using an actual camera to clear the screen seems to be the preferred method on most platforms.
/// </summary>

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class ClearCamera : MonoBehaviour
{
	Camera mCam;
	public bool clearDepth = true;
	public bool clearColor = true;
	public bool drawSkybox = true;

	/// <summary>
	/// Cache up the camera component and enforce settings.
	/// </summary>

	void Awake ()
	{
		mCam = GetComponent<Camera>();
		// Turn off the camera's own clearing; OnPreRender does it instead, so the two don't clear
		// twice.
		mCam.clearFlags = CameraClearFlags.Nothing;
	}
	
	/// <summary>
	/// Clear the screen before the camera renders.
	/// </summary>

	void OnPreRender () { if (drawSkybox) GL.ClearWithSkybox(clearDepth, mCam); else GL.Clear(clearDepth, clearColor, mCam.backgroundColor); }
}

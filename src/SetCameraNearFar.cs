using UnityEngine;

/// <summary>
/// Sets the camera's near and far clip distances every frame.
/// </summary>

[RequireComponent(typeof(Camera))]
public class SetCameraNearFar : MonoBehaviour
{
	public float near = 0.01f;
	public float far = 1000f;

	Camera mCam;

	public Camera unityCamera { get { return mCam; } }

	void Start () { mCam = GetComponent<Camera>(); }

	void Update ()
	{
		// Clamped so a zero or negative inspector value never reaches the camera; far stays at
		// least 1.
		mCam.nearClipPlane = Mathf.Max(0.0000001f, near);
		mCam.farClipPlane = Mathf.Max(1f, far);
	}
}

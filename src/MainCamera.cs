using UnityEngine;

/// <summary>
/// Marks the camera the player sees the world through. Attach to that camera.
/// </summary>

[RequireComponent(typeof(Camera))]
public class MainCamera : MonoBehaviour
{
	/// <summary>
	/// Camera of the enabled main camera object, or null if there is none.
	/// </summary>

	static public Camera instance;

	void OnEnable () { instance = GetComponent<Camera>(); }

	void OnDisable () { if (instance == GetComponent<Camera>()) instance = null; }
}

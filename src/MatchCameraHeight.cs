using UnityEngine;

public class MatchCameraHeight : MonoBehaviour
{
	public float offset;

	Transform mTrans;

	void OnEnable () { mTrans = transform; }

	/// <summary>
	/// Runs in LateUpdate so it reads the camera height after this frame's movement; only Y follows
	/// the camera, raised by offset.
	/// </summary>
	void LateUpdate ()
	{
		Camera cam = MainCamera.instance;
		if (!cam) return;
		Vector3 pos = mTrans.position; pos.y = cam.transform.position.y + offset;
		mTrans.position = pos;
	}
}

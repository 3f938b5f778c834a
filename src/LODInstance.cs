using UnityEngine;

/// <summary>
/// Level of detail of a whole object (a vehicle, a building, a merged batch of static objects): it is drawn only within
/// its draw distance of the main camera. The LOD objects of its renderers follow it.
/// </summary>

public class LODInstance : MonoBehaviour
{
	[Tooltip("Distance from the main camera beyond which the object is not drawn")]
	public float drawDistance = 1500f;

	Transform mTrans;
	bool mInRange = true;

	/// <summary>
	/// Whether the object is close enough to the main camera to be drawn.
	/// </summary>

	public bool inRange { get { return mInRange; } }

	void Awake () { mTrans = transform; }

	void LateUpdate ()
	{
		Camera cam = MainCamera.instance;
		if (cam != null) mInRange = (cam.transform.position - mTrans.position).sqrMagnitude < drawDistance * drawDistance;
	}
}

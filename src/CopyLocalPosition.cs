using UnityEngine;

/// <summary>
/// Copies the position from the source.
/// </summary>

public class CopyLocalPosition : MonoBehaviour
{
	public Transform source;
	public bool worldToLocal = false;

	Transform mTrans;

	void Start () { mTrans = transform; }

	void LateUpdate ()
	{
		if (source == null) return;
		// With worldToLocal the world position of the source becomes this object's local position,
		// with no space conversion.
		mTrans.localPosition = (worldToLocal) ? source.position : source.localPosition;
	}
}

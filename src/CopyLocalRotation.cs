/*
 * Each late update, also in edit mode, sets this object's local rotation to the source's local
 * rotation, or to its world rotation when worldToLocal is set.
 */
using UnityEngine;

/// <summary>
/// Copies the rotation from the source.
/// </summary>

[ExecuteInEditMode]
public class CopyLocalRotation : MonoBehaviour
{
	public Transform source;
	public bool worldToLocal = false;

	Transform mTrans;

	void Awake () { mTrans = transform; }

	void LateUpdate ()
	{
		if (source == null) return;
		Quaternion q = (worldToLocal) ? source.rotation : source.localRotation;
		// The rotation is written only when it differs from the current one.
		if (mTrans.localRotation != q) mTrans.localRotation = q;
	}
}

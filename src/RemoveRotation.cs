using UnityEngine;

/// <summary>
/// Set the identity or zero rotation on this transform.
/// </summary>

[ExecuteInEditMode]
public class RemoveRotation : MonoBehaviour
{
	Transform mTrans;

	void Awake() { mTrans = transform; }
	/// <summary>
	/// Set in both Update and LateUpdate so that rotation applied by parents or animation in
	/// between is also undone.
	/// </summary>
	void Update() { mTrans.rotation = Quaternion.identity; }
	void LateUpdate() { mTrans.rotation = Quaternion.identity; }
}

/*
 * Keeps this object at the floating origin's local position, optionally with y forced to 0,
 * updating in Update, LateUpdate and right after every origin shift.
 */
using UnityEngine;

/// <summary>
/// Script that follows the floating origin.
/// </summary>

public class FollowOrigin : MonoBehaviour
{
	public bool ignoreY = true;
	Transform mTrans;

	void Awake () { mTrans = transform; }
	void OnEnable () { FloatingOrigin.onPostReposition += OnReposition; }
	void OnDisable () { FloatingOrigin.onPostReposition -= OnReposition; }
	void OnReposition () { Update(); }

	void Update ()
	{
		var pos = FloatingOrigin.localPosition;
		if (ignoreY) pos.y = 0f;
		mTrans.position = pos;
	}

	void LateUpdate () { Update(); }
}

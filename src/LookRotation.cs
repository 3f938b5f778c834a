using UnityEngine;

/// <summary>
/// Rotates the game object to look at the specified object whenever its local position changes.
/// </summary>

public class LookRotation : MonoBehaviour
{
	public Transform source;
	Transform mTrans;

	Vector3 mLastPos;

	void Start ()
	{
        // Starting at zero means an object whose local position is already zero never turns until
        // it moves.
        mLastPos = Vector3.zero;
		mTrans = transform;
	}

	void Update ()
	{
		if (source == null) return;

        // Only a change in local position triggers a turn, so a moving source alone is not
        // tracked.
        if (mTrans.localPosition != mLastPos)
        {
            mLastPos = mTrans.localPosition;
            mTrans.LookAt(source, source.up);
        }
	}
}

using UnityEngine;

public class SpringTransform : MonoBehaviour
{
    public Transform target;
    public bool position = true;
    public bool rotation;

    /// <summary>
    /// Cached in Awake so LateUpdate avoids the transform property each frame; it is not
    /// serialized, so it is always set at runtime.
    /// </summary>
    [System.NonSerialized]
    private Transform mTrans;

    public SpringTransform()
    {
    }

    private void Awake()
    {
        mTrans = transform;
    }

    /// <summary>
    /// LateUpdate runs after every Update, so a target moved this frame is followed in the same
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        if (target != null)
        {
            if (position)
            {
                // Springs toward the target's local position with strength 30, scaled by frame
                // time; when disabled it snaps instead.
                mTrans.localPosition = NGUIMath.SpringLerp(mTrans.localPosition, target.localPosition, 30f, Time.deltaTime);
            }
            else
            {
                mTrans.localPosition = target.localPosition;
            }
            if (rotation)
            {
                mTrans.localRotation = NGUIMath.SpringLerp(mTrans.localRotation, target.localRotation, 20f, Time.deltaTime);
            }
            else
            {
                mTrans.localRotation = target.localRotation;
            }
        }
    }
}

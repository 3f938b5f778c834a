/*
 * Floats a copy of the shared arrow prefab above this object, fading it in by scale, bobbing it
 * and spinning it each frame; disabling destroys the copy and re-enabling spawns a fresh one.
 */
using UnityEngine;

/// <summary>
/// Used to mark points on the map.
/// </summary>

public class PointOfInterest : MonoBehaviour
{
	public float scale = 1f;
	public float height = 2f;

	Transform mTrans;
	GameObject mChild;
	Transform mChildTrans;
	bool mStarted = false;
	float mAlpha = 0f;

	void Start ()
	{
		if (!mStarted)
		{
			mTrans = transform;

			if (PrefabManager.instance == null || PrefabManager.instance.arrow == null)
			{
				return;
			}

			mStarted = true;
			Create();
			LateUpdate();
		}
	}

	void Create ()
	{
		mChild = DynamicRoot.Create(PrefabManager.instance.arrow);
		mChildTrans = mChild.transform;
	}

	void LateUpdate ()
	{
		// Alpha climbs from 0 to 1 in 0.2 seconds, so the arrow grows from nothing to full scale.
		mAlpha += Time.deltaTime * 5f;
		if (mAlpha > 1f) mAlpha = 1f;

		if (mChildTrans)
		{
			float size = mAlpha * scale;
			mChildTrans.localScale = new Vector3(size, size, size);
			// The sine term swings 0..1, so the arrow bobs between height and height + scale above
			// the object.
			mChildTrans.position = mTrans.position +
				Vector3.up * (height + Mathf.Lerp(0f, scale, 0.5f + 0.5f * Mathf.Sin(Time.time * 2f)));
			mChildTrans.localRotation = Quaternion.Euler(0f, (float)(MathD.Fract(Time.time, 1f) * 180.0), 0f);
		}
	}

	void OnEnable ()
	{
		if (mStarted)
		{
			Create();
			LateUpdate();
		}
	}

	void OnDisable ()
	{
		if (Game.isShuttingDown) return;

		if (mChild)
		{
			DynamicRoot.Destroy(mChild);
			mChild = null;
			mChildTrans = null;
			mAlpha = 0f;
		}
	}
}

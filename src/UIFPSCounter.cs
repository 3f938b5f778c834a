/*
 * Counts frames over windows of just over half a second and shows the average rate in a label
 * under a root object. The static Show, Hide and Toggle calls act on the enabled instance.
 */
using UnityEngine;

/// <summary>
/// Simple FPS counter.
/// </summary>

public class UIFPSCounter : MonoBehaviour
{
	static UIFPSCounter mInst;

	public GameObject root;
	public UILabel label;

	int mFPS;
	int mCounter;
	float mElapsed;

	void OnEnable () { mInst = this; }
	void OnDisable () { if (mInst == this) mInst = null; }

	void Update ()
	{
		++mCounter;
		mElapsed += Time.deltaTime;

		if (mElapsed > 0.5f)
		{
			// For example, 31 frames in 0.52 seconds gives 59.6, which rounds to 60.
			mFPS = Mathf.RoundToInt(mCounter / mElapsed);
			mElapsed = 0f;
			mCounter = 0;

			if (label != null && root.activeInHierarchy)
				label.text = mFPS.ToString();
		}
	}

	/// <summary>
	/// Static show function.
	/// </summary>

	static public void Show ()
	{
		if (mInst != null && mInst.root != null && !mInst.root.activeSelf)
		{
			// Writes the last rate at once so the label doesn't show stale text until the next
			// window ends.
			if (mInst.label != null)
				mInst.label.text = mInst.mFPS.ToString();

			mInst.root.SetActive(true);
		}
	}

	/// <summary>
	/// Static hide function.
	/// </summary>

	static public void Hide ()
	{
		if (mInst != null && mInst.root != null && mInst.root.activeSelf)
		{
			mInst.root.SetActive(false);
		}
	}

	/// <summary>
	/// Static toggle function.
	/// </summary>

	static public void Toggle ()
	{
		if (mInst != null && mInst.root != null)
		{
			if (mInst.root.activeSelf) Hide();
			else Show();
		}
	}
}

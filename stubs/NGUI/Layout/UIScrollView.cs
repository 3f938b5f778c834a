// Stand-in for the UI library's UIScrollView: content scrolled by moving its transform and the panel's clip offset; ResetPosition scrolls back to the start.
using UnityEngine;

/// <summary>
/// A scrollable area (on an object with a clipping panel).
/// </summary>

public class UIScrollView : MonoBehaviour
{
	[System.NonSerialized] UIPanel mPanel;
	[System.NonSerialized] Vector3 mStartPos;
	[System.NonSerialized] bool mStarted = false;

	void Awake ()
	{
		mPanel = GetComponent<UIPanel>();
		mStartPos = transform.localPosition;
		mStarted = true;
	}

	/// <summary>
	/// The wheel scrolls the content: it moves and the clip offset moves the other way.
	/// </summary>

	void OnScroll (float delta)
	{
		transform.localPosition += new Vector3(0f, -delta * 50f, 0f);
		if (mPanel != null) mPanel.clipOffset += new Vector2(0f, delta * 50f);
	}

	/// <summary>
	/// Scroll back to where the view started.
	/// </summary>

	public void ResetPosition ()
	{
		if (!mStarted) Awake();
		transform.localPosition = mStartPos;
		if (mPanel != null) mPanel.clipOffset = Vector2.zero;
	}
}

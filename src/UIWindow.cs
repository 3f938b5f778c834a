using UnityEngine;

/// <summary>
/// The game's window stack: one window (a panel) is shown at a time, the windows it replaced are kept
/// in a history to go back to, and windows asked for while a priority window is up wait in a queue.
/// </summary>

static public class UIWindow
{
	struct Entry
	{
		public UIPanel panel;
		public bool priority;
	}

	static UIPanel mCurrent;
	static bool mPriority = false;
	static TNet.List<UIPanel> mHistory = new TNet.List<UIPanel>();
	static TNet.List<Entry> mQueue = new TNet.List<Entry>();

	/// <summary>
	/// Sound played when a window is shown.
	/// </summary>

	static public AudioClip showSound;

	/// <summary>
	/// Sound played when a window is hidden.
	/// </summary>

	static public AudioClip hideSound;

	/// <summary>
	/// Window currently shown, or null.
	/// </summary>

	static public UIPanel current { get { return mCurrent; } }

	/// <summary>
	/// Whether the current window was shown as a priority window: it is not replaced by other windows
	/// (they wait until it is hidden) and Escape does not close it.
	/// </summary>

	static public bool isPriority { get { return mCurrent != null && mPriority; } }

	/// <summary>
	/// Whether the window is the current one or waits in the queue.
	/// </summary>

	static public bool IsVisibleOrQueued (UIPanel panel)
	{
		if (panel == null) return false;
		if (mCurrent == panel) return true;
		for (int i = 0; i < mQueue.size; ++i) if (mQueue.buffer[i].panel == panel) return true;
		return false;
	}

	/// <summary>
	/// Show the window. The current one is hidden and remembered in the history, unless it is a priority
	/// window: then the new window waits in the queue until the priority window is hidden.
	/// </summary>

	static public void Show (UIPanel panel, bool priority = false)
	{
		if (panel == null || mCurrent == panel) return;

		if (isPriority)
		{
			if (!IsVisibleOrQueued(panel)) mQueue.Add(new Entry { panel = panel, priority = priority });
			return;
		}

		mHistory.Remove(panel);

		if (mCurrent != null)
		{
			mHistory.Add(mCurrent);
			Deactivate(mCurrent);
		}
		Activate(panel, priority);
	}

	/// <summary>
	/// Hide the current window and show the next queued window, or else the previous one from the history.
	/// </summary>

	static public void GoBack (bool playSound = false)
	{
		if (mCurrent == null) return;
		Deactivate(mCurrent);
		mCurrent = null;
		if (playSound && hideSound != null) NGUITools.PlaySound(hideSound);

		while (mQueue.size > 0)
		{
			Entry e = mQueue.buffer[0];
			mQueue.RemoveAt(0);

			if (e.panel != null)
			{
				Activate(e.panel, e.priority);
				return;
			}
		}

		while (mHistory.size > 0)
		{
			UIPanel prev = mHistory.Pop();

			if (prev != null)
			{
				Activate(prev, false);
				return;
			}
		}
	}

	/// <summary>
	/// Hide the window: the current one goes back, any other is dropped from the history and the queue.
	/// </summary>

	static public void Hide (UIPanel panel)
	{
		if (panel == null) return;
		if (mCurrent == panel) GoBack(true);
		else Forget(panel);
	}

	/// <summary>
	/// Close every window: the current one is hidden and the history is erased. Queued windows still show.
	/// </summary>

	static public void Close ()
	{
		mHistory.Clear();
		GoBack(true);
	}

	/// <summary>
	/// Close the window: if it is the current one, every window is closed; otherwise it is dropped from
	/// the history and the queue.
	/// </summary>

	static public void Close (UIPanel panel)
	{
		if (panel == null) return;
		if (mCurrent == panel) Close();
		else Forget(panel);
	}

	/// <summary>
	/// Close the window that holds the object (such as a close button inside it).
	/// </summary>

	static public void Close (GameObject go)
	{
		if (mCurrent == null) return;
		Transform root = mCurrent.transform;

		for (Transform t = go.transform; t != null; t = t.parent)
		{
			if (t == root)
			{
				Close();
				return;
			}
		}
	}

	/// <summary>
	/// Drop the window from the history and the queue.
	/// </summary>

	static void Forget (UIPanel panel)
	{
		mHistory.Remove(panel);

		for (int i = mQueue.size; i > 0; )
			if (mQueue.buffer[--i].panel == panel) mQueue.RemoveAt(i);
	}

	/// <summary>
	/// Make the window current and fade it in. It is made current before its object is activated, so its
	/// own OnEnable already sees itself as the current window.
	/// </summary>

	static void Activate (UIPanel panel, bool priority)
	{
		mCurrent = panel;
		mPriority = priority;

		if (!panel.gameObject.activeSelf)
		{
			panel.alpha = 0f;
			panel.gameObject.SetActive(true);
		}

		// Clearing onFinished drops a pending deactivation from an earlier fade-out
		TweenAlpha.Begin(panel.gameObject, 0.15f, 1f).onFinished.Clear();
		if (showSound != null) NGUITools.PlaySound(showSound);
	}

	/// <summary>
	/// Fade the window out, deactivating it at the end unless it was shown again meanwhile.
	/// </summary>

	static void Deactivate (UIPanel panel)
	{
		if (!panel.gameObject.activeSelf) return;

		TweenAlpha.Begin(panel.gameObject, 0.15f, 0f).SetOnFinished(delegate ()
		{
			if (mCurrent != panel) panel.gameObject.SetActive(false);
		});
	}
}

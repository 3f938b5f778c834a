using UnityEngine;
using TNet;

/// <summary>
/// List of elements that can be drawn on the HUD.
/// </summary>

public static class HudElements
{
	static Vector3 mRootPos;
	static List<IHudElement> mList = new List<IHudElement>();
	static int mLastFrame = -1;

	/// <summary>
	/// Register a new element.
	/// </summary>

	static public void Add (IHudElement e)
	{
		mList.Add(e);
	}

	/// <summary>
	/// Unregister an element.
	/// </summary>

	static public void Remove (IHudElement e)
	{
		mList.Remove(e);
	}

	/// <summary>
	/// Sort the elements by distance to camera.
	/// </summary>

	static void Sort ()
	{
		var cam = MainCamera.instance;
		// With no camera the list keeps its previous order and the frame stamp is not updated, so
		// the next call tries again.
		if (cam == null) return;
		mLastFrame = Time.frameCount;
		mRootPos = cam.transform.position;
		mList.Sort(SortFunc);
	}

	static int SortFunc (IHudElement a, IHudElement b)
	{
		var p0 = a.worldPos;
		var p1 = b.worldPos;
		// Squared distances keep the same order as true distances and avoid square roots.
		return (p0 - mRootPos).sqrMagnitude.CompareTo((p1 - mRootPos).sqrMagnitude);
	}

	/// <summary>
	/// Index of the element in the list sorted by distance to the camera, re-sorted once per frame.
	/// </summary>
	static public int IndexOf (IHudElement element)
	{
		if (mLastFrame != Time.frameCount) Sort();
		// Returns -1 for an element that was never added.
		return mList.IndexOf(element);
	}
}

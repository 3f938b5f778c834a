// Stand-in for the UI library's UIDragDropItem: an item that follows drags and is dropped where the drag ends.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base of draggable UI items. A drag lifts the item (or a clone of it), moves it with the pointer and drops it on release.
/// </summary>

public class UIDragDropItem : MonoBehaviour
{
	/// <summary>
	/// Items being dragged now.
	/// </summary>

	static public List<UIDragDropItem> draggedItems = new List<UIDragDropItem>();

	/// <summary>
	/// Whether the object is being dragged.
	/// </summary>

	static public bool IsDragged (GameObject go)
	{
		for (int i = 0; i < draggedItems.Count; ++i) if (draggedItems[i].gameObject == go) return true;
		return false;
	}

	/// <summary>
	/// Whether a drag drags a copy and leaves the original in place.
	/// </summary>

	public bool cloneOnDrag = false;

	/// <summary>
	/// Whether the item can be dragged.
	/// </summary>

	[System.NonSerialized] public bool interactable = true;

	[System.NonSerialized] protected Transform mTrans;
	[System.NonSerialized] protected Transform mParent;
	[System.NonSerialized] protected Vector3 mStartPos;
	[System.NonSerialized] protected bool mPressed = false;
	[System.NonSerialized] protected bool mDragging = false;
	[System.NonSerialized] protected bool mIsClone = false;

	protected virtual void Awake () { mTrans = transform; }

	/// <summary>
	/// A release without a drag ends a drag still in progress.
	/// </summary>

	protected virtual void Update ()
	{
		if (mDragging && !mPressed && UICamera.CountInputSources() == 0) StopDragging(UICamera.hoveredObject);
	}

	protected virtual void OnPress (bool isPressed) { mPressed = isPressed && interactable; }

	/// <summary>
	/// A click on an item being dragged drops it where the pointer is.
	/// </summary>

	protected virtual void OnClick () { if (mDragging) StopDragging(UICamera.hoveredObject); }

	protected virtual void OnDragStart ()
	{
		if (!interactable || !enabled) return;

		if (cloneOnDrag)
		{
			GameObject clone = NGUITools.AddChild(mTrans.parent, gameObject);
			clone.transform.localPosition = mTrans.localPosition;
			UIDragDropItem item = clone.GetComponent<UIDragDropItem>();
			item.cloneOnDrag = false;
			item.mIsClone = true;
			item.mTrans = clone.transform;
			item.OnClone(gameObject);
			item.StartDragging();
		}
		else StartDragging();
	}

	protected virtual void OnDrag (Vector2 delta)
	{
		if (mDragging) mTrans.localPosition += new Vector3(delta.x, delta.y, 0f);
	}

	protected virtual void OnDragEnd () { if (mDragging) StopDragging(UICamera.hoveredObject); }

	/// <summary>
	/// Lift the item: remember its parent and position and add it to the dragged items.
	/// </summary>

	protected void StartDragging ()
	{
		mDragging = true;
		mParent = mTrans.parent;
		mStartPos = mTrans.localPosition;
		draggedItems.Add(this);
		OnDragDropStart();
	}

	/// <summary>
	/// Drop the item on the surface.
	/// </summary>

	protected void StopDragging (GameObject surface)
	{
		mDragging = false;
		draggedItems.Remove(this);
		OnDragDropRelease(surface);
	}

	/// <summary>
	/// Called on a clone made for a drag, with the original.
	/// </summary>

	protected virtual void OnClone (GameObject original) { interactable = original.GetComponent<UIDragDropItem>().interactable; }

	/// <summary>
	/// Called when the drag starts: the item's widgets are drawn above the rest while it is dragged.
	/// </summary>

	protected virtual void OnDragDropStart () { AddDepth(100); }

	/// <summary>
	/// Called when the item is dropped: a clone is removed, the original goes back under its parent at its start position.
	/// </summary>

	protected virtual void OnDragDropRelease (GameObject surface)
	{
		AddDepth(-100);
		if (mIsClone) { NGUITools.Destroy(gameObject); return; }
		if (mParent != null && mTrans.parent != mParent) mTrans.parent = mParent;
		mTrans.localPosition = mStartPos;
	}

	void AddDepth (int d)
	{
		UIWidget[] ws = GetComponentsInChildren<UIWidget>(true);
		for (int i = 0; i < ws.Length; ++i) ws[i].depth += d;
	}
}

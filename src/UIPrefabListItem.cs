using UnityEngine;

/// <summary>
/// UI class responsible for managing a single installation button.
/// </summary>

public class UIPrefabListItem : UIDragDropItem
{
	public UITexture texture;
	public UILabel label;
	public UISprite lockIcon;

	[System.NonSerialized] public Technology missingTech;

	[System.NonSerialized] InventoryItem mItem;

	[System.NonSerialized] protected bool mIsHovering = false;
	[System.NonSerialized] protected float mRotation = 0f;
	[System.NonSerialized] protected UIWidget mWidget;
	[System.NonSerialized] protected PrefabManager.Prefab mLastPrefab;

	/// <summary>
	/// Inventory item used to set this item up.
	/// </summary>

	public InventoryItem item
	{
		get
		{
			return mItem;
		}
		set
		{
			// The label changes only when the item does; a null item clears it.
			if (mItem != value)
			{
				mItem = value;
				if (label != null) label.text = (mItem != null) ? mItem.name : string.Empty;
			}
		}
	}

	/// <summary>
	/// The prefab that should be displayed in the preview window.
	/// </summary>

	protected virtual PrefabManager.Prefab previewPrefab
	{
		get
		{
			InventoryItem it = item;
			return (it != null) ? it.prefab : null;
		}
	}

	/// <summary>
	/// Keep track of any UIWidget attached.
	/// </summary>

	protected override void Awake ()
	{
		base.Awake();
		mWidget = GetComponent<UIWidget>();
	}

	/// <summary>
	/// Buildable items should show themselves on hover.
	/// </summary>

	protected virtual void OnHover (bool isOver)
	{
		mIsHovering = isOver;
	}

	/// <summary>
	/// Whether the item is interactable.
	/// </summary>

	protected virtual bool isInteractable
	{
		get
		{
			// This getter has side effects: it refreshes missingTech and the lock icon. Only
			// Object-type items are checked for tech, and an item being dragged stays interactable
			// even with tech missing.
			missingTech = (item != null && item.type == InventoryItem.Type.Object) ? item.GetRequiredTech(GameFaction.mine) : null;
			if (lockIcon != null) lockIcon.enabled = (missingTech != null);
			return UIDragDropItem.IsDragged(gameObject) || missingTech == null;
		}
	}

	/// <summary>
	/// Update the rotation of the item in the thumbnail view.
	/// </summary>

	protected override void Update ()
	{
		base.Update();

		// Prefab needs to be updated if it's different
		PrefabManager.Prefab p = previewPrefab;

		// The thumbnail is re-evaluated only when the preview prefab changes.
		if (mLastPrefab != p)
		{
			mLastPrefab = p;

			if (p != null)
			{
				// Prefabs with a filter preview texture show it instead of a rendered thumbnail
				if (p.filter != null && p.filter.previewTex != null)
				{
					if (texture != null) texture.mainTexture = p.filter.previewTex;
				}
				else
				{
					// The first render uses the current rotation so a switch mid-spin keeps the
					// angle.
					if (p.thumbnail == null) PrefabManager.UpdatePreview(p, mRotation);
					if (texture != null) texture.mainTexture = p.thumbnail;
				}
			}
			else if (texture != null) texture.mainTexture = null;
		}

		// Interactable and the lock are re-evaluated each frame, as research or a drag changes them.
		interactable = isInteractable;

		// With no prefab there is nothing to rotate.
		if (p == null) return;

		// Keep the thumbnail rotating if hovering
		if (mIsHovering)
		{
			PrefabManager.UpdatePreview(p, (mRotation += Time.deltaTime * 60f));
		}
		else if (mRotation != 0f)
		{
			// Return the rotation to zero
			mRotation = Mathf.MoveTowardsAngle(Mathf.Repeat(mRotation, 360f), 0f, Time.deltaTime * 360f);
			// Same snap as in UIPrefabItem: stops renders once back at 0.
			if (mRotation < 0.001f || mRotation > 359.999f) mRotation = 0f;
			PrefabManager.UpdatePreview(p, mRotation);
		}
	}

	/// <summary>
	/// The item should clone the inventory item from the original.
	/// </summary>

	protected override void OnClone (GameObject original) { mItem = original.GetComponent<UIPrefabListItem>().mItem; }

	/// <summary>
	/// Set the tooltip text to show.
	/// </summary>

	protected virtual void OnTooltip (bool show)
	{
		// missingTech is whatever isInteractable computed last.
		if (show && item != null)
		{
			UIPrefabItem.ShowTooltip(item.prefab, missingTech);
		}
		else UIGameTooltip.Hide();
	}
}

/*
 * Shows an entity's inventory as a grid of attachment point widgets followed by item and
 * empty-slot widgets, and keeps every enabled window in a static list in stacking order. Set
 * subscribes to the inventory's change event, rebuilds the grid and starts a once-a-second
 * auto-close check. Change notifications refresh the existing widgets in place and fall back to a
 * full Rebuild when the counts no longer match. Close fades the window out, then calls onClose or
 * destroys it.
 */
using UnityEngine;

/// <summary>
/// Inventory viewing widget displayed when clicking on an object that has an inventory.
/// </summary>

public class UIInventory : MonoBehaviour
{
	public GameObject itemPrefab;
	public GameObject attachmentPrefab;
	public UIGrid grid;
	public UILabel titleLabel;
	public UILabel infoLabel;
	public UILabel capacityLabel;
	public UILabel fillLabel;
	public EnvelopContent envelop;

	public delegate void OnClose (UIInventory inv);

	public OnClose onClose;

	protected UIPanel mPanel;
	protected ControllableEntity mVehicle;
	protected Inventory mInv;
	protected int mBaseDepth;

	/// <summary>
	/// Enabled windows in order of opening; OnEnable adds and OnDisable removes, and the last entry
	/// gets the highest panel depth.
	/// </summary>
	static TNet.List<UIInventory> mOpen = new TNet.List<UIInventory>();
	protected TNet.List<UIInventoryItem> mItems = new TNet.List<UIInventoryItem>();
	protected TNet.List<UIAttachmentPoint> mAPs = new TNet.List<UIAttachmentPoint>();

	static public bool isOpen { get { return mOpen.size != 0; } }

	static public bool IsOpen (ControllableEntity vehicle)
	{
		foreach (var inv in mOpen)
		{
			if (inv.mVehicle == vehicle)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Marks the first attachment point whose unique ID matches, else the first item with that
	/// name; with no match nothing is marked.
	/// </summary>
	public void Highlight(string name)
	{
		for (int i = 0; i < mAPs.size; ++i)
		{
			var a = mAPs.buffer[i];

			if (a.ap.uniqueID == name)
			{
				UIPointOfInterest.Add(a.transform, new Vector3(0f, -25f, 0f), 180f);
				return;
			}
		}

		for (int i = 0; i < mItems.size; ++i)
		{
			var h = mItems.buffer[i];

			if (h.item != null && h.item.name == name)
			{
				UIPointOfInterest.Add(h.transform, new Vector3(0f, -25f, 0f), 180f);
				return;
			}
		}
	}

	public void Highlight(InventoryItem item)
	{
		for (int i = 0; i < mAPs.size; ++i)
		{
			var a = mAPs.buffer[i];

			if (a.ap.item == item)
			{
				UIPointOfInterest.Add(a.transform, new Vector3(0f, -25f, 0f), 180f);
				return;
			}
		}

		for (int i = 0; i < mItems.size; ++i)
		{
			var h = mItems.buffer[i];
			if (h.item == item)
			{
				UIPointOfInterest.Add(h.transform, new Vector3(0f, -25f, 0f), 180f);
				return;
			}
		}
	}

	static public UIInventory GetIfOpen (ControllableEntity vehicle)
	{
		foreach (var inv in mOpen)
		{
			if (inv.mVehicle == vehicle)
			{
				return inv;
			}
		}
		return null;
	}

	static public void CloseAll ()
	{
		// Close removes from mOpen, so this loop walks it from the end.
		for (int i = mOpen.size - 1; i >= 0; --i)
		{
			// The bounds check keeps the index valid if the list lost more than one entry during a
			// Close.
			if (i < mOpen.size) mOpen.buffer[i].Close();
		}
	}

	static public void Close (ControllableEntity vehicle)
	{
		foreach (var inv in mOpen)
		{
			if (inv.mVehicle == vehicle)
			{
				inv.Close();
				break;
			}
		}
	}

	public void Close ()
	{
		// Remove returns false for a window already closed, so repeated calls start only one fade;
		// disabling the colliders stops clicks on the fading window.
		if (mOpen.Remove(this))
		{
			if (mInv) mInv.onChange -= OnChange;
			CancelInvoke("AutoCloseCheck");

			var cols = GetComponentsInChildren<Collider>();
			for (int i = 0, imax = cols.Length; i < imax; ++i)
				cols[i].enabled = false;

			var ta = TweenAlpha.Begin(gameObject, 0.15f, 0f);

			EventDelegate.Set(ta.onFinished, delegate ()
			{
				if (onClose != null) onClose(this);
				else NGUITools.Destroy(gameObject);
			});
		}
	}

	public void UpdateDepth ()
	{
		if (mPanel == null)
		{
			mPanel = GetComponent<UIPanel>();
			// The panel's own depth is captured once as the base; each window then sits at base
			// plus its index in the open list, e.g. base 10 at index 2 gives depth 12.
			mBaseDepth = mPanel.depth;
		}
		mPanel.depth = mBaseDepth + mOpen.IndexOf(this);
	}

	static public void UpdateAllDepths ()
	{
		foreach (var inv in mOpen)
		{
			inv.UpdateDepth();
		}
	}

	public void BringToFront ()
	{
		if (mOpen.Remove(this))
		{
			mOpen.Add(this);
			UpdateAllDepths();
		}
	}

	protected void OnEnable () { mOpen.Add(this); }
	protected void OnDisable () { mOpen.Remove(this); }

	public void Set (ControllableEntity vehicle)
	{
		mVehicle = vehicle;
		// Unsubscribing from the previous inventory before subscribing to the new one keeps a
		// window from handling changes to an inventory it no longer shows.
		if (mInv) mInv.onChange -= OnChange;
		mInv = (vehicle != null) ? vehicle.inventory : null;
		if (mInv) mInv.onChange += OnChange;
		Rebuild();

		if (mVehicle != null)
		{
			CancelInvoke("AutoCloseCheck");
			if (mVehicle != null) InvokeRepeating("AutoCloseCheck", 1f, 1f);
		}
		else Close();
	}

	protected void AutoCloseCheck ()
	{
		// Negating the reference also closes the window once the entity is gone.
		if (!mVehicle || !mVehicle.isInteractable)
		{
			Close();
		}
	}

	protected void OnChange ()
	{
		float temp = (mVehicle != null) ? mVehicle.externalTemperature : (Weather.temperature + 273.15f);

		if (mVehicle != null)
		{
			VehicleAttachmentPoint[] aps = mVehicle.attachmentPoints;

			// Widgets are reused by index, so a different attachment point count forces a full
			// rebuild instead.
			if (aps.Length != mAPs.size)
			{
				Rebuild();
				return;
			}

			for (int i = 0, imax = aps.Length; i < imax; ++i)
			{
				var ap = aps[i];
				var uiap = mAPs.buffer[i];

				uiap.item = ap.item;
				uiap.Refresh(temp);
			}
		}

		if (mInv)
		{
			double volume;
			int compartments;

			if (mVehicle != null)
			{
				volume = mVehicle.maxCargoCapacity;
				compartments = mVehicle.maxCargoSlots;
			}
			else
			{
				volume = mInv.volume;
				compartments = mInv.compartments;
			}

			int count = mInv.items.Count;
			// An inventory holding more items than its compartment count still gets one widget per
			// item.
			if (count > compartments) compartments = count;

			if (compartments != mItems.size)
			{
				Rebuild();
				return;
			}
			int i = 0;

			for (; i < count; ++i)
			{
				var it = mInv.items[i];
				var ui = mItems.buffer[i];
				ui.item = it;
				ui.Refresh(temp);
			}

			for (int max = compartments; i < max; ++i)
			{
				var ui = mItems.buffer[i];
				ui.item = null;
				ui.Refresh(temp);
			}
		}

		UpdateCapacity();
	}

	protected void Rebuild ()
	{
		// Set the title
		if (titleLabel != null)
		{
			if (mVehicle != null) titleLabel.text = mVehicle.localizedName;
			else titleLabel.text = Localization.Get("Inventory");
		}

		NGUITools.DestroyChildren(grid.transform);
		mItems.Clear();
		mAPs.Clear();

		int count = 0;
		var go = grid.gameObject;
		float temp = (mVehicle != null) ? mVehicle.externalTemperature : (Weather.temperature + 273.15f);

		// Widgets are added in the order OnChange reads them: mAPs by attachment point index, then
		// mItems by item index with empty slots after.
		if (mVehicle != null)
		{
			foreach (var ap in mVehicle.attachmentPoints)
			{
				var child = NGUITools.AddChild(go, attachmentPrefab);
				child.name = ap.name;
				var w = child.GetComponent<UIAttachmentPoint>();
				w.onPress = BringToFront;
				w.vehicle = mVehicle;
				w.ap = ap;
				w.item = ap.item;
				w.Refresh(temp);
				mAPs.Add(w);
				OnCreateItem(ap, w);
				++count;
			}
		}

		if (mInv)
		{
			int i = 0;

			for (int imax = mInv.items.Count; i < imax; ++i)
			{
				var invItem = mInv.items[i];
				var child = NGUITools.AddChild(go, itemPrefab);
				child.name = i.ToString();
				var w = child.GetComponent<UIInventoryItem>();
				w.onPress = BringToFront;
				w.vehicle = mVehicle;
				w.item = invItem;
				w.inventory = mInv;
				w.compartmentID = i;
				mItems.Add(w);
				w.Refresh(temp);
				OnCreateItem(invItem, w);
				++count;
			}

			double volume;
			int compartments;

			if (mVehicle != null)
			{
				volume = mVehicle.maxCargoCapacity;
				compartments = mVehicle.maxCargoSlots;
			}
			else
			{
				volume = mInv.volume;
				compartments = mInv.compartments;
			}

			// Empty-slot widgets are only added when the capacity is positive.
			if (volume > 0.0)
			{
				for (int slot = i, max = compartments; slot < max; ++slot)
				{
					var child = NGUITools.AddChild(go, itemPrefab);
					var w = child.GetComponent<UIInventoryItem>();
					w.onPress = BringToFront;
					w.vehicle = mVehicle;
					w.inventory = mInv;
					w.compartmentID = i;
					mItems.Add(w);
					w.Refresh(temp);
					OnCreateItem(null, w);
					++count;
				}
			}
		}

		// Six per row is kept for fewer than seven widgets or an exact multiple of six. Otherwise
		// widths 8 down to 5 are tried, and the one leaving the fewest empty cells in the last row
		// wins; ties keep the wider width, and widths below 8 are only taken under 9 rows. For 20
		// widgets: 8 leaves 4, 7 leaves 1, 6 leaves 4, 5 leaves 0, so 5 per row.
		if (count >= 7 && (count % 6) != 0)
		{
			int space = int.MaxValue;
			int best = 6;

			for (int w = 8; w > 4; --w)
			{
				int remainder = count % w;
				int height = count / w;

				if (remainder != 0)
				{
					++height;
					remainder = w - remainder;
				}

				if (remainder < space && (w == 8 || height < 9))
				{
					space = remainder;
					best = w;
				}
			}
			grid.maxPerLine = best;
		}
		else grid.maxPerLine = 6;

		grid.Reposition();

		if (grid.transform.childCount == 0 && infoLabel != null)
		{
			infoLabel.text = Localization.Get("NoInv");
			infoLabel.enabled = true;
		}
		else if (infoLabel != null)
		{
			infoLabel.enabled = false;
		}

		UpdateCapacity();

		if (envelop != null)
		{
			envelop.Execute();
		}
	}

	protected void UpdateCapacity ()
	{
		if (mInv && grid.transform.childCount != 0)
		{
			double maxVolume = mInv.volume;

			if (capacityLabel != null)
			{
				capacityLabel.text = Compound.VolumeToString(mInv.volume);
				capacityLabel.enabled = true;
			}

			if (fillLabel != null)
			{
				// Fill is the used share of volume: capacity 10 with 2.5 available gives 75%; with
				// no positive capacity it reads 100%.
				fillLabel.text = ((maxVolume > 0.0 ? (1.0 - mInv.availableVolume / maxVolume) : 1.0) * 100.0).ToString("N0") + "%";
				fillLabel.enabled = true;
			}
		}
		else
		{
			if (capacityLabel != null)
				capacityLabel.enabled = false;

			if (fillLabel != null)
				fillLabel.enabled = false;
		}
	}

	protected void OnChange (InventoryItem item)
	{
		float temp = (mVehicle != null) ? mVehicle.externalTemperature : 293.15f; // 293 == 20 celsius

		if (item != null && mInv && mInv.items != null)
		{
			for (int i = 0; i < mItems.size; ++i)
			{
				var ig = mItems.buffer[i];
				// Matching by uid lets a single item change refresh only its own widget and the
				// attachment points; an item that is not found falls back to the full OnChange.
				if (ig.item != null && ig.item.uid == item.uid)
				{
					ig.Refresh(temp);
					UpdateCapacity();

					for (i = 0; i < mAPs.size; ++i)
					{
						mAPs.buffer[i].Refresh(temp);
					}
					return;
				}
			}
		}
		OnChange();
	}

	/// <summary>
	/// Hooks for subclasses, called after each widget's first Refresh; the item is null for empty
	/// slots.
	/// </summary>
	protected virtual void OnCreateItem (InventoryItem item, UIInventoryItem uiItem) { }
	protected virtual void OnCreateItem (VehicleAttachmentPoint ap, UIAttachmentPoint uiap) { }
}

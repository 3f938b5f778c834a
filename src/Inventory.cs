using UnityEngine;
using TNet;
using UnityEngine.Serialization;

public class Inventory : TNBehaviour
{
	public delegate void OnChange (InventoryItem item);
	public delegate void OnGiveItemCallback (ControllableEntity src, InventoryItem item);

	/// <summary>
	/// Inventory volume in cubic decimeters, per item in the stack. 1000 = 1 cubic meter.
	/// </summary>

	[Tooltip("Inventory volume in cubic decimeters, per item in the stack. 1000 = 1 cubic meter.")]
	[FormerlySerializedAs("size")]
	public double startingVolume = 5000;

	/// <summary>
	/// The number of available compartments (inventory slots).
	/// </summary>

	[Tooltip("The number of available compartments (inventory slots).")]
	[FormerlySerializedAs("compartments")]
	public int startingCompartments = 6;

	[System.NonSerialized] public double extraVolume = 0;
	[System.NonSerialized] public int extraCompartments = 0;
	[System.NonSerialized] public double extraPressure = 0;

	[System.NonSerialized]
	long mCooldown = 0;

	const double startingPressure = 5.0;

	public bool isOnCooldown { get { return mCooldown != TNManager.serverTime && mCooldown + 500 > TNManager.serverTime; } }

	public void PutOnCooldown () { mCooldown = TNManager.serverTime; }

	// What does this inventory contain?
	public System.Collections.Generic.List<InventoryItem> items = new System.Collections.Generic.List<InventoryItem>();

	// Volume this inventory can hold
	public double volume { get { return startingVolume + extraVolume; } }

	// Total number of compartments (slots) this inventory can hold. Not all have to be filled.
	public int compartments { get { return unlimitedInventory ? 64 : startingCompartments + extraCompartments; } }

	// Currently used volume.
	public double pressure { get { return extraPressure > 5.0 ? extraPressure : 5.0; } }

	// Event triggered when inventory changes.
	public OnChange onChange;

	// Event triggered when an item is given to this inventory by another entity.
	public OnGiveItemCallback onGiveItem;

	bool mNeedsSync;
	ControllableEntity mVehicle;

	public ControllableEntity vehicle { get { return mVehicle; } }

	public float internalTemperature { get { return mVehicle != null ? Mathf.Round(mVehicle.meanExternalTemperature) : 293f; } }

	public double occupiedVolume
	{
		get
		{
			double v = 0f;

			if (items != null)
			{
				float temp = internalTemperature;

				for (int i = 0, imax = items.Count; i < imax; ++i)
				{
					InventoryItem ii = items[i];
					v += ii.GetOccupipedVolume(temp, pressure);
				}
			}
			return v;
		}
	}

	/// <summary>
	/// Amount of cargo space left in this inventory.
	/// </summary>

	public double availableVolume { get { return unlimitedInventory ? 1e+6 : MathD.Max(0, volume - occupiedVolume); } }

	public int occupiedCompartments { get { return items.Count; } }

	/// <summary>
	/// Number of free compartments (slots).
	/// </summary>

	public int availableCompartments { get { return unlimitedInventory ? 64 : Mathf.Max(0, compartments - occupiedCompartments); } }

	/// <summary>
	/// A vehicle like an NPC or a station may be allowed to gain items from thin air without a mothership.
	/// </summary>

	bool unlimitedInventory { get { return mVehicle != null && mVehicle.faction != null && mVehicle.isNPCFaction; } }

	public bool isMine { get { if (mVehicle != null) return mVehicle.isMine; return tno.isMine; } }

	public Player owner { get { if (mVehicle != null) return mVehicle.owner; return tno.owner; } }

	/// <summary>
	/// Inventory contents' combined mass.
	/// </summary>

	public double mass
	{
		get
		{
			double m = 0;

			if (items != null)
			{
				float temp = internalTemperature;

				for (int i = 0, imax = items.Count; i < imax; ++i) m += items[i].mass;
			}
			return m;
		}
	}

	/// <summary>
	/// Cache references.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		mVehicle = GetComponentInParent<ControllableEntity>();
	}

	/// <summary>
	/// Give an item to this inventory. Local use only.
	/// </summary>

	public void Give (InventoryItem item) { AddItem(item, ControllableEntity.mine, true, false); }

	/// <summary>
	/// Add a new item to this inventory. Works across the network.
	/// </summary>

	public bool AddItem (InventoryItem item, ControllableEntity src = null, bool ignoreEmpty = true, bool notify = false) { return AddItem(item, (src != null) ? src.uid : 0, ignoreEmpty, notify); }
	public bool AddItems (List<InventoryItem> items, ControllableEntity src = null, bool ignoreEmpty = true, bool notify = false) { return AddItems(items, (src != null) ? src.uid : 0, ignoreEmpty, notify); }

	/// <summary>
	/// Add a new item to this inventory. Works across the network.
	/// </summary>

	public bool AddItem (InventoryItem item, ulong srcID, bool ignoreEmpty = true, bool notify = false)
	{
		if (item == null) return false;

		// Cheating detected
		if (CC() || CL()) return false;

		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		if (item.type == InventoryItem.Type.Currency)
		{
			if (item.value == 0 && ignoreEmpty) return false;
		}
		else
		{
			if (item.type == InventoryItem.Type.Object && PrefabManager.Get(item.name) == null) return false;
			BindIfNeeded(item);
		}

		if (isMine) OnAdd(item, srcID, notify);
		tno.Send("OnAdd", Target.Others, item, srcID, notify);

        if (mVehicle != null && mVehicle.isControlledByMe && item.name.StartsWith("Vehicle B"))
        {
            UITutorialManager.Show("discard drone", false);
            UITutorialManager.Show("follow me", false);
            UITutorialManager.Show("take control", false);
        }

		return true;
	}

	public void BindIfNeeded (InventoryItem item)
	{
		if (mVehicle && mVehicle.isPlayerFaction)
		{
			if (item.shouldBeBound)
			{
				if (item.boundLootID == 0) item.BindTo(mVehicle);
			}
			else if (item.isBindable && item.quality > 3 && item.faction == 0 && mVehicle != null && mVehicle.factionID != 0)
			{
				item.faction = mVehicle.factionID;
			}
		}
	}

	public bool AddItems (List<InventoryItem> items, ulong srcID, bool ignoreEmpty = true, bool notify = false)
	{
		if (items == null) return false;

		// Cheating detected
		if (CC() || CL()) return false;

		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		foreach (InventoryItem ii in items)
		{
			if (ii.type == InventoryItem.Type.Currency) continue;
			BindIfNeeded(ii);
		}

		if (isMine) OnAdd2(items, srcID, notify);
		tno.Send("OnAdd2", Target.Others, items, srcID, notify);
		return true;
	}

	/// <summary>
	/// This RFC works with the network because TNBehaviour automatically adds this class as IInventory.
	/// Because this RFC works over the network, anonymous functions should be avoided.
	/// </summary>

	[TNet.RFC]
	protected void OnAdd (InventoryItem item, ulong srcID, bool notify)
	{
		if (item == null) return;

		// Sanity check, just in case
		if (CC() || CL()) return;

		if (mVehicle != null && GameAudio.instance != null)
		{
			if (mVehicle.isControlledByMe || mVehicle.isInteractable) mVehicle.PlaySound(GameAudio.instance.craft);
		}

		// If the vehicle doesn't belong to this player, the item won't be added
		if (owner != TNManager.player) return;

		var src = (srcID != 0) ? ControllableEntity.Find(srcID) : null;

		if (item.type == InventoryItem.Type.Currency && !item.isQuestItem)
		{
			double leftover = AdjustResource(item.name, item.value, true);

			if (leftover > 0 && !unlimitedInventory)
			{
				var rest = new InventoryItem(item.name, leftover);
				if (mVehicle != null) rest.faction = mVehicle.factionID;
				Eject(rest);
			}

			if (item.value - leftover > 0)
			{
				if (src != null && mVehicle != null && mVehicle.isControlledByMe)
				{
					UIGameChat.AddCurrent(Localization.Format("OnGiveItem", src.visibleName, item.GetClickableName()), Color.yellow);
				}

				if (onGiveItem != null && src != null) onGiveItem(src, item);
			}

			if (mVehicle != null && mVehicle.isInteractable) mVehicle.AddHUDText("+" + item.GetColoredName(), 0f);

			if (mVehicle != null && mVehicle.isControlledByMe)
			{
				if (item.name == "Credits")
				{
					double credits = mVehicle.GetAvailableResource("Credits");
					if (credits > 1000) Game.UnlockAchievement("ac43");
					if (credits > 100000) Game.UnlockAchievement("ac44");
				}
			}
		}
		else
		{
			item.CL(false);

			if (!CanStore(item))
			{
				if (!unlimitedInventory)
				{
					if (mVehicle != null) item.faction = mVehicle.faction.uid;
					Eject(item);
				}
				return;
			}

			bool change = false;

			// Make sure the uid is unique
			ulong maxUid = 0;

			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				InventoryItem existing = items[i];
				if (existing.uid > maxUid) maxUid = existing.uid;
				if (existing.uid == item.uid) change = true;
			}
			if (change) item.uid = maxUid + 1;

			items.Add(item);
			MarkAsChanged(true, true, true);

			if (mVehicle != null && mVehicle.isControlledByMe)
			{
				if (src != null) UIGameChat.AddCurrent(Localization.Format("OnGiveItem", src.visibleName, item.GetColoredName(true, false)), Color.yellow);
				if (item.quality > 0 && notify) UINewItemWindow.Show(item, null);
				else mVehicle.AddHUDText("+" + item.GetColoredName());
			}
			else if (mVehicle != null && mVehicle.isInteractable) mVehicle.AddHUDText("+" + item.GetColoredName());
			if (onGiveItem != null && src != null) onGiveItem(src, item);
		}
	}

	/// <summary>
	/// When adding multiple items in one go, ensures that the items are all added locally first in case another item is spawned locally and
	/// needs to grab something from its own inventory at the same time. Example: Vehicle A blueprint contains drone, containing a blueprint.
	/// </summary>

	[TNet.RFC]
	protected void OnAdd2 (List<InventoryItem> add, ulong srcID,  bool notify)
	{
		if (add == null) return;
		
		// Sanity check, just in case
		if (CC() || CL()) return;
		
		if (mVehicle != null && GameAudio.instance != null)
		{
			if (mVehicle.isControlledByMe || mVehicle.isInteractable) mVehicle.PlaySound(GameAudio.instance.craft);
		}

		// If the vehicle doesn't belong to this player, the item won't be added
		if (!isMine) return;

		var src = (srcID != 0) ? ControllableEntity.Find(srcID) : null;

		foreach (InventoryItem item in add)
		{
			if (item.type == InventoryItem.Type.Currency)
			{
				double leftover = AdjustResource(item.name, item.value, true);

				if (leftover > 0 && !unlimitedInventory)
				{
					var rest = new InventoryItem(item.name, leftover);
					if (mVehicle != null) rest.faction = mVehicle.factionID;
					Eject(rest);
				}

				if (item.value - leftover > 0)
				{
					if (src != null && mVehicle != null && mVehicle.isControlledByMe)
					{
						UIGameChat.AddCurrent(Localization.Format("OnGiveItem", src.visibleName, item.GetClickableName()), Color.yellow);
					}

					if (onGiveItem != null && src != null) onGiveItem(src, item);
				}

				if (mVehicle != null && mVehicle.isInteractable) mVehicle.AddHUDText("+" + item.GetColoredName());
			}
			else
			{
				item.CL(false);

				if (!CanStore(item))
				{
					if (!unlimitedInventory)
					{
						if (mVehicle != null) item.faction = mVehicle.faction.uid;
						Eject(item);
					}
					continue;
				}

				bool change = false;

				// Make sure the uid is unique
				ulong maxUid = 0;

				for (int i = 0, imax = items.Count; i < imax; ++i)
				{
					InventoryItem existing = items[i];
					if (existing.uid > maxUid) maxUid = existing.uid;
					if (existing.uid == item.uid) change = true;
				}
				if (change) item.uid = maxUid + 1;

				items.Add(item);
				mLastHash = CH();
				
				if (mVehicle != null && mVehicle.isControlledByMe)
				{
					if (src != null) UIGameChat.AddCurrent(Localization.Format("OnGiveItem", src.visibleName, item.GetClickableName()), Color.yellow);
					if (item.quality > 0 && notify) UINewItemWindow.Show(item, null);
					else mVehicle.AddHUDText("+" + item.GetColoredName());
				}
				else if (mVehicle != null && mVehicle.isInteractable) mVehicle.AddHUDText("+" + item.GetColoredName());
				if (onGiveItem != null && src != null) onGiveItem(src, item);
			}
		}
		MarkAsChanged(true, true, true);
	}
	
	/// <summary>
	/// Determine whether the specified item can be removed (it's in the inventory).
	/// </summary>

	public bool CanRemove (InventoryItem item) { return items.Contains(item); }

	/// <summary>
	/// Can the list of items be removed all at once?
	/// </summary>

	public bool CanRemove (List<InventoryItem> remove)
	{
		List<InventoryItem> available = new List<InventoryItem>();
		foreach (InventoryItem ii in items) available.Add(ii.Clone(true));

		foreach (InventoryItem ii in remove)
		{
			if (!Remove(available, ii)) return false;
		}
		return true;
	}

	/// <summary>
	/// Attempt to remove the item from local inventory. Does NOT work across the network. Use an RFC.
	/// </summary>

	static bool Remove (List<InventoryItem> available, InventoryItem item)
	{
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		// Perform object removal
		if (item.type == InventoryItem.Type.Object || item.type == InventoryItem.Type.Kit)
		{
			for (int i = 0; i < available.size; ++i)
			{
				InventoryItem ii = available.buffer[i];
				if (ii == null) continue;

				if (ii == item)
				{
					available.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		// Check to see if we have sufficient amount of the item
		for (int i = 0; i < available.size; ++i)
		{
			var ii = available.buffer[i];
			if (ii == null) continue;
			if (ii.type != InventoryItem.Type.Currency) continue;

			if (item.name == ii.name)
			{
				ii.value -= item.value;
				if (ii.value < 0) return false; // Not enough requested amount of requested resources
				available.buffer[i] = ii;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Removes a bunch of items, one by one.
	/// </summary>

	public bool RemoveItems (List<InventoryItem> remove)
	{
		if (CC() || CL()) return false;
		foreach (InventoryItem ii in remove) RemoveItem(ii);
		return true;
	}

	/// <summary>
	/// Removes the specified item from the local inventory.
	/// </summary>

	public bool RemoveItem (InventoryItem item)
	{
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		if (items.Contains(item))
		{
			if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

			// If the item isn't local, tell its owner to remove it.
			if (!isMine) tno.Send("OnRemove", owner, item.uid);

			// Remove the item.
			OnRemove(item.uid);
			return true;
		}

		if (item.type == InventoryItem.Type.Currency && TestAdjustResource(item.name, -item.value) == 1.0)
		{
			AdjustResource(item.name, -item.value, true);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Removes the specified item from this inventory.
	/// </summary>

	public bool RemoveItem (ulong itemUid)
	{
		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			if (items[i].uid == itemUid)
			{
				RemoveItem(items[i]);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Move an item from this inventory to the other. Asks the owner of this inventory to do the operation,
	/// and the other side is then notified whenever the item has been removed. If you need to verify that this
	/// is possible, use CanRemove() first.
	/// </summary>

	public void Transfer (InventoryItem item, Inventory other, bool giveNotify = false)
	{
		if (CC() || CL()) return;

		if (other == this || other == null || item == null || item.isQuestItem) return;
		if (other.CC() || other.CL()) return;

		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		ulong src = (giveNotify && mVehicle != null) ? mVehicle.uid : 0;

		if (isMine)
		{
			OnTransfer(item.uid, other.tno.channelID, other.tno.uid, src);
		}
		else
		{
			if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);
			tno.Send("OnTransfer", owner, item.uid, other.tno.channelID, other.tno.uid, src);

			// Remove the item locally, assuming the above call succeeds
			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				InventoryItem ii = items[i];

				if (ii.uid == item.uid)
				{
					items.RemoveAt(i);
					MarkAsChanged(true, false);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Owner of this inventory asks to transfer the item to its final owner.
	/// </summary>

	[TNet.RFC] protected void OnTransfer (ulong itemID, int channelID, uint otherID, ulong srcID)
	{
		if (CC() || CL()) return;

		// Find the other player
		TNObject o = TNObject.Find(channelID, otherID);
		if (o == null) return;

		Inventory inv = o.GetComponent<Inventory>();

		if (inv == null || inv.CC() || inv.CL()) return;

		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		// Find the inventory item and transfer it.
		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem ii = items[i];

			if (ii.uid == itemID)
			{
				items.RemoveAt(i);
				MarkAsChanged(true, true, true);
				inv.AddItem(ii, srcID);
				return;
			}
		}
	}

	/// <summary>
	/// Given the item's unique ID (assuming it's local to this inventory), remove it.
	/// </summary>

	[TNet.RFC] protected void OnRemove (ulong itemID)
	{
		if (CC() || CL()) return;
		
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem ii = items[i];

			if (ii.uid == itemID)
			{
				items.RemoveAt(i);
				MarkAsChanged(true, true, true);
				return;
			}
		}
	}

	/// <summary>
	/// Return 'true' if this inventory contains the specified item.
	/// </summary>

	public bool Contains (InventoryItem item)
	{
		for (int i = 0, imax = items.Count; i < imax; ++i)
			if (items[i] == item) return true;

		return false;
	}

	/// <summary>
	/// Return 'true' if this inventory contains an item of the specified name.
	/// </summary>

	public bool Contains (string itemName)
	{
		for (int i = 0, imax = items.Count; i < imax; ++i)
			if (items[i].name == itemName) return true;

		return false;
	}

	/// <summary>
	/// Returns whether the inventory contains an item with the specified unique ID.
	/// </summary>

	public bool Contains (ulong itemUid)
	{
		for (int i = 0, imax = items.Count; i < imax; ++i)
			if (items[i].uid == itemUid) return true;

		return false;
	}

	/// <summary>
	/// Swap the two items locally.
	/// </summary>

	public bool Swap (InventoryItem a, InventoryItem b)
	{
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		int indexA = -1, indexB = -1;

		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem ii = items[i];

			if (indexA == -1 && ii == a) indexA = i;
			else if (indexB == -1 && ii == b) indexB = i;
			if (indexA != -1 && indexB != -1) break;
		}

		if (indexA != -1 && indexB != -1)
		{
			items[indexA] = b;
			items[indexB] = a;
			MarkAsChanged(true, true, false);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Replace the first item with a second one within this inventory.
	/// </summary>

	public bool Replace (InventoryItem a, InventoryItem b)
	{
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem ii = items[i];

			if (ii == a)
			{
				items[i] = b;
				MarkAsChanged(true, true, false);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Move an item to the end of the inventory locally.
	/// </summary>

	public bool MoveToEnd (InventoryItem item)
	{
		if (items.Remove(item))
		{
			items.Add(item);
			MarkAsChanged(true, true, false);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Calculate the inventory's hash value.
	/// </summary>

	[System.NonSerialized]
	int mLastHash = 0;

	int CH ()
	{
		if (items == null) return 0;
		int hash = 0;
		for (int i = 0, imax = items.Count; i < imax; ++i) hash += items[i].CalculateHash();
		return hash;
	}

	/// <summary>
	/// Cheat check -- whether the inventory was edited in memory since it last changed.
	/// </summary>

	internal bool CC ()
	{
		if (mLastHash != CH() && Game.MAC(TNManager.playerName + " has edited their vehicle's inventory in memory")) return true;
		return false;
	}

	/// <summary>
	/// Returns whether the inventory contains invalid items.
	/// </summary>

	internal bool CL ()
	{
		for (int i = 0, imax = items.Count; i < imax; ++i)
			if (items[i].CL(true)) return true;

		return false;
	}

	/// <summary>
	/// Mark the inventory as changed, and sync it at the end of the frame.
	/// </summary>

	public void MarkAsChanged (bool notify = true, bool sync = true, bool instant = false)
	{
		mLastHash = CH();
		if (notify && onChange != null) onChange(null);

		if (tno.hasBeenDestroyed) return;

		if (isMine && sync)
		{
			if (instant)
			{
				if (mNeedsSync)
				{
					mNeedsSync = false;
					CancelInvoke("Sync");
				}

				if (tno.canSend)
				{
					if (CL()) return;
					tno.Send("SetInv", Target.OthersSaved, items);
				}
			}
			else if (!mNeedsSync)
			{
				mNeedsSync = true;
				Invoke("Sync", 1f);
			}
		}
	}

	/// <summary>
	/// Sync this inventory when possible.
	/// </summary>

	[ContextMenu("Sync")]
	public void Sync ()
	{
		if (CC() || CL()) return;

		if (isMine)
		{
			if (tno.hasBeenDestroyed)
			{
				CancelInvoke("Sync");
				Invoke("Sync", 1f);
			}
			else
			{
				if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);
				tno.Send("SetInv", Target.OthersSaved, items);
			}
		}

		if (mNeedsSync)
		{
			mNeedsSync = false;
			CancelInvoke("Sync");
		}
	}

	/// <summary>
	/// Replace the current inventory with the assigned one.
	/// </summary>

	[TNet.RFC] protected void SetInv (System.Collections.Generic.List<InventoryItem> items)
	{
		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem ii = items[i];

			if (ii == null)
			{
				items.RemoveAt(i--);
				--imax;
			}
			else
			{
				ii.CL(false);
				BindIfNeeded(ii);
			}
		}
		this.items = items;
		mLastHash = CH();
		if (onChange != null) onChange(null);
	}

	/// <summary>
	/// Add up all currency resources with the specified name and return their sum.
	/// </summary>

	public StoredCompound GetResource (string name)
	{
		StoredCompound rs = new StoredCompound();

		rs.name = name;
		rs.available = GetAvailableResource(name);
		rs.capacity = rs.available + GetAvailableMols(rs.compound);
		return rs;
	}

	/// <summary>
	/// Calculate how many mols can be added to this inventory.
	/// </summary>

	public double GetAvailableMols (string comp) { return GetAvailableMols(Compound.Get(comp, false)); }

	/// <summary>
	/// Calculate how many mols can be added to this inventory.
	/// </summary>

	public double GetAvailableMols (Compound comp) { return (comp != null) ? comp.GetMolsFromVolume(availableVolume, internalTemperature, pressure) : 0; }

	/// <summary>
	/// Add up all currency resources with the specified name and return their sum.
	/// </summary>

	public double GetAvailableResource (string name)
	{
		double val = 0;

		if (items != null)
		{
			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				InventoryItem ii = items[i];
				if (ii.isQuestItem) continue;
				if (ii.type != InventoryItem.Type.Currency) continue;

				if (ii.name == name && !ii.isQuestItem)
				{
					val += ii.value;
				}
			}
		}
		return val;
	}

	/// <summary>
	/// Given the current storage configuration, the old item can be replaced with the new one without any changes (no items ejected).
	/// </summary>

	public bool CanReplace (InventoryItem oldItem, InventoryItem newItem)
	{
		if (newItem == null) return false;
		if (oldItem == null) return CanStore(newItem);

		float temp = internalTemperature;
		double pres = pressure;

		double available = availableVolume;
		available += oldItem.GetOccupipedVolume(temp, pres);

		return newItem.GetOccupipedVolume(temp, pres) <= available;
	}

	/// <summary>
	/// Whether the specified item can be stored within this inventory.
	/// </summary>

	public bool CanStore (PrefabManager.Prefab item)
	{
		if (item == null || item.prefab == null) return false;
		if (item.prefab == null) return false;

		IInventoryItem inv = item.prefab.GetComponent<IInventoryItem>();
		if (inv == null) return false;

		if (unlimitedInventory) return true;
		if (availableCompartments == 0 || availableVolume < inv.requiredCargoSpace) return false;
		return true;
	}

	/// <summary>
	/// Whether the specified item can be stored within this inventory.
	/// </summary>

	public bool CanStore (InventoryItem item)
	{
		if (item == null) return false;

		if (item.type == InventoryItem.Type.Currency) return CanStoreResource(item.name, item.value);

		if (item.type == InventoryItem.Type.Object) return CanStore(item.prefab);

		if (item.type == InventoryItem.Type.Kit) return unlimitedInventory || (availableCompartments > 0 && availableVolume >= 0.1);

		if (unlimitedInventory) return true;

		float item_volume = item.Get<float>("vol");
		if (availableCompartments == 0) return false;
		if (availableVolume < item_volume) return false;
		return true;
	}

	/// <summary>
	/// Whether this inventory can store the specified quantity of the resource.
	/// </summary>

	public bool CanStoreResource (string name, double mols = 0)
	{
		Compound comp = Compound.Get(name, false);
		if (comp == null) return false;

		if (unlimitedInventory) return true;

		double vol = comp.GetVolumeFromMols(mols, internalTemperature, pressure);
		double av = comp.GetVolumeFromMols(GetAvailableMols(comp), internalTemperature, pressure);
		if (vol > av) return false;

		if (av > 0f)
		{
			// Need an empty slot in case there isn't already an identical resource in there
			if (items.Count < compartments && av > 0.1) return true;

			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				InventoryItem ii = items[i];
				if (ii.type != InventoryItem.Type.Currency) continue;

				if (ii.name == name && !ii.isQuestItem)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Adjust the resource as if adjusting money.
	/// Positive value = stored item will be increased. Must have required cargo space.
	/// Negative value = stored item will be decreased. Must have at least as much as requested.
	/// Returns the number that wasn't added/removed.
	/// Intended for currency resources.
	/// </summary>

	public double TestAdjustResource (string name, double mols)
	{
		if (items != null)
		{
			if (mols < 0.0)
			{
				mols = -mols;
				double myMols = GetAvailableResource(name);
				if (myMols == 0) return 0.0;
				if (myMols > mols) return 1.0;
				return myMols / mols;
			}
			else if (mols > 0.0)
			{
				double availMols = GetAvailableMols(Compound.Get(name, false));

				if (items.Count < compartments)
				{
					if (availMols > mols) return 1.0;
					else return availMols / mols;
				}
				else
				{
					for (int i = 0, imax = items.Count; i < imax; ++i)
					{
						InventoryItem ii = items[i];
						if (ii.type != InventoryItem.Type.Currency) continue;
						if (ii.name != name || ii.isQuestItem) continue;

						if (availMols > mols) return 1.0;
						else return availMols / mols;
					}
				}
			}
		}
		return 0.0;
	}

	/// <summary>
	/// Adjust the resource as if adjusting money.
	/// Positive value = stored item will be increased. Must have required cargo space.
	/// Negative value = stored item will be decreased. Must have at least as much as requested.
	/// Returns the number that wasn't added/removed.
	/// Intended for currency resources.
	/// </summary>

	public double AdjustResource (string name, double mols, bool instantSync)
	{
		if (CC() || CL()) return mols;

		if (instantSync && mols != 0f) tno.Send("OnAdjust", Target.Others, name, mols);

		if (mols < 0.0)
		{
			bool removed = false;

			for (int i = 0; i < items.Count; ++i)
			{
				InventoryItem ii = items[i];
				if (ii.type != InventoryItem.Type.Currency) continue;
				if (ii.name != name || ii.isQuestItem) continue;

				ii.value += mols;

				if (ii.value <= 0.0)
				{
					mols = ii.value;
					items.RemoveAt(i--);
					removed = true;
				}
				else
				{
					MarkAsChanged(false, true);
					if (onChange != null) onChange(removed ? null : ii);
					return 0;
				}
			}

			if (removed)
			{
				MarkAsChanged(false, true);
				if (onChange != null) onChange(null);
			}
		}
		else if (mols >= 0.0)
		{
			double free = GetAvailableMols(name);
			if (free == 0f) return mols;
			double limit = MathD.Min(free, mols);

			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				InventoryItem ii = items[i];
				if (ii.type != InventoryItem.Type.Currency) continue;
				if (ii.name != name || ii.isQuestItem) continue;

				ii.value += limit;
				MarkAsChanged(false, true);

				if (onChange != null) onChange(ii);
				return mols - limit;
			}

			if (items.Count < compartments || unlimitedInventory)
			{
				InventoryItem item = new InventoryItem();
				item.name = name;
				item.value = limit;
				items.Add(item);
				MarkAsChanged(false, true);

				if (onChange != null) onChange(null);
				return mols - limit;
			}
		}
		return mols;
	}

	/// <summary>
	/// An item has requested an adjustment in resources.
	/// </summary>

	[TNet.RFC] protected void OnAdjust (string name, double amount) { AdjustResource(name, amount, false); }

	/// <summary>
	/// Eject an inventory item outside of the vehicle at the specified position.
	/// </summary>

	public void Eject (InventoryItem item, Vector3 pos, bool mustContain = true, string prefab = "Loot")
	{
		if (CC() || CL()) return;
		if (item == null || item.isQuestItem) return;
		if (mustContain && !RemoveItem(item)) return;

		if (item.type != InventoryItem.Type.Currency || item.value > 0f)
		{
			Quaternion rot = (mVehicle != null) ? mVehicle.trans.rotation : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
			Vector3 vel = (mVehicle != null && mVehicle.rb != null) ? mVehicle.rb.velocity : Vector3.zero;

			pos.y = Mathf.Max(pos.y, ProceduralTerrain.SampleHeight(pos.x, pos.z)) + 0.5f;

			if (item.type == InventoryItem.Type.Object && item.prefabGO != null && item.prefabGO.GetComponent<ControllableEntity>() != null)
			{
				var exportData = item.Get<byte[]>("export");

				if (exportData != null)
				{
					GameTools.ImportGroup(DataNode.Read(exportData), FloatingOrigin.positionOffset + pos, rot, mVehicle.factionID, tno.channelID);
				}
				else
				{
					ControllableEntity.Create(item.name, FloatingOrigin.positionOffset + pos, rot, delegate (DataNode d) { d.SetChild("faction", mVehicle.factionID); d.SetChild("account", mVehicle.mainAccount); });
				}
			}
			else
			{
				Player p = mVehicle.mainPlayer;
				LootItem.Create(item, pos, rot, vel, new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)), LootItem.Type.PlayerLoot, false, prefab, -1, p);
			}
		}
	}

	/// <summary>
	/// Eject an inventory item outside of the vehicle at the specified position.
	/// </summary>

	public void Eject (InventoryItem item, Vector3 pos, Quaternion rot, bool mustContain = true, string prefab = "Loot")
	{
		if (CC() || CL()) return;
		if (item == null || item.isQuestItem) return;
		if (mustContain && !RemoveItem(item)) return;

		if (item.type != InventoryItem.Type.Currency || item.value > 0f)
		{
			if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

			Vector3 vel = (mVehicle != null && mVehicle.rb != null) ? mVehicle.rb.velocity : Vector3.zero;
			pos.y = Mathf.Max(pos.y, ProceduralTerrain.SampleHeight(pos.x, pos.z)) + 0.5f;

			if (item.type == InventoryItem.Type.Object && item.prefabGO != null && item.prefabGO.GetComponent<ControllableEntity>() != null)
			{
				var exportData = item.Get<byte[]>("export");
				
				if (exportData != null)
				{
					GameTools.ImportGroup(DataNode.Read(exportData), FloatingOrigin.positionOffset + pos, rot, mVehicle.factionID, tno.channelID);
				}
				else
				{
					ControllableEntity.Create(item.name, FloatingOrigin.positionOffset + pos, rot, delegate (DataNode d) { d.SetChild("faction", mVehicle.factionID); d.SetChild("account", mVehicle.mainAccount); });
				}
			}
			else
			{
				Player p = mVehicle.mainPlayer;
				LootItem.Create(item, pos, rot, vel, new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)), LootItem.Type.PlayerLoot, false, prefab, -1, p);
			}
		}
	}

	/// <summary>
	/// Eject all inventory items near the specified position.
	/// </summary>

	public void EjectAll (Vector3 pos)
	{
		if (CC() || CL()) return;
		if (items == null || items.Count == 0) return;
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem item = items[i];
			if (item == null || item.isQuestItem) continue;

			if (item.type == InventoryItem.Type.Currency && item.value > 0f)
			{
				string s = item.name;
				if (Compound.IsAbundant(s)) continue;

				EjectNear(item, pos, 4f, LootItem.Type.PlayerLoot);
			}
			else
			{
				EjectNear(item, pos, 4f, LootItem.Type.PlayerLoot);
			}
		}
		items.Clear();
		MarkAsChanged();
	}

	/// <summary>
	/// Eject the specified inventory item outside of the vehicle, requesting the owner of this inventory to do so.
	/// </summary>

	public void Eject (InventoryItem item, bool mustContain = false)
	{
		if (CC() || CL()) return;
		Vehicle v = mVehicle as Vehicle;

		Vector3 pos = (v != null && v.lootEjectPos != null) ? v.lootEjectPos.position : mVehicle.trans.position;

		Vector3 back = mVehicle.trans.forward * mVehicle.boundsRadius;

		Eject(item, pos - back, mustContain);
	}

	/// <summary>
	/// Can eject all items at once only if there's one item and the vehicle has one storage compartment.
	/// </summary>

	[GameOption(2000, true, null)] [DoNotObfuscate] [TNet.Validator("canEjectAll")]
	public void EjectAll ()
	{
		if (CC() || CL()) return;
		if (items == null || items.Count == 0) return;

		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		Vehicle v = mVehicle as Vehicle;
		Vector3 pos = (v != null && v.lootEjectPos != null) ? v.lootEjectPos.position : mVehicle.trans.position;

		if (items.Count > 1)
		{
			EjectAll(pos);
		}
		else
		{
			InventoryItem item = items[0];
			string s = string.IsNullOrEmpty(v.lootPrefab) ? "Loot" : v.lootPrefab;
			Eject(item, pos, true, s);
		}
	}

	[DoNotObfuscate] protected bool canEjectAll
	{
		get
		{
			Vehicle v = mVehicle as Vehicle;
			return v != null && v.isInteractable && v.inventory != null && v.inventory.items.Count == 1 && v.inventory.compartments == 1;
		}
	}

	/// <summary>
	/// Tell the inventory owner to salvage the specified item.
	/// </summary>

	public void Salvage (InventoryItem item)
	{
		if (item == null || item.starter || !Contains(item) || item.isQuestItem) return;

		if (isMine)
		{
			OnSalvage(item.uid);
		}
		else
		{
			tno.Send("OnSalvage", owner, item.uid);
		}
	}

	/// <summary>
	/// Perform the requested salvage operation.
	/// </summary>

	[TNet.RFC] protected void OnSalvage (ulong uid)
	{
		if (CC() || CL()) return;
		if (GameOptions.creativeMode) TNManager.client.Validate("creative", true);

		if (mVehicle != null)
		{
			mVehicle.PlaySound(GameAudio.instance.deconstruct);
		}

		for (int i = 0, imax = items.Count; i < imax; ++i)
		{
			InventoryItem ii = items[i];
			if (ii.uid != uid) continue;

			items.RemoveAt(i);
			GameObject go = ii.prefabGO;
			if (go == null) { MarkAsChanged(); return; }

			CraftingRequirement req = go.GetComponent<CraftingRequirement>();
			if (req == null) { MarkAsChanged(); return; }
			mLastHash = CH();

			foreach (CompoundRecord cr in req.resources)
			{
				double rest = AdjustResource(cr.name, cr.value * 0.8, false);
				if (rest > 0) EjectNear(new InventoryItem(cr.name, rest), ((mVehicle != null ? mVehicle.trans.position : FloatingOrigin.localPosition) + Vector3.up) + ((mVehicle != null) ? -mVehicle.trans.forward * mVehicle.boundsRadius : Vector3.forward), 2f);
			}
			MarkAsChanged();
			return;
		}
	}

	/// <summary>
	/// Eject loot near the specified position, performing the required checks for MSL boundaries and whatnot.
	/// </summary>

	public void EjectNear (InventoryItem item, Vector3 pos, float randomize = 4f, LootItem.Type type = LootItem.Type.PlayerLoot, int expiration = -1, Player owner = null)
	{
		if (randomize != 0)
		{
			pos.x += Random.Range(-randomize, randomize);
			pos.z += Random.Range(-randomize, randomize);
		}

		pos.y = Mathf.Max(pos.y, ProceduralTerrain.SampleHeight(pos.x, pos.z) + 0.5f);

		Vector3 vel = (mVehicle != null && mVehicle.rb != null) ? mVehicle.rb.velocity : Vector3.zero;
		LootItem.Create(item, pos, Quaternion.Euler(Random.Range(0, 360f), Random.Range(0, 360f), Random.Range(0, 360f)), vel, new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)), type, true, "Loot", expiration, owner);
	}

	/// <summary>
	/// Whether it's safe to jettison all items in this inventory.
	/// </summary>

	public bool canSafelyJettisonAll
	{
		get
		{
			if (items == null || items.Count == 0) return true;

			for (int i = 0, imax = items.Count; i < imax; ++i)
			{
				InventoryItem item = items[i];
				if (item.type != InventoryItem.Type.Currency) return false;
			}
			return true;
		}
	}
}

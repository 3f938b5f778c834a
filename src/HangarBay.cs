using UnityEngine;
using TNet;
using System.Collections;

/// <summary>
/// Vehicle hangar.
/// </summary>

public class HangarBay : VehiclePart
{
	[Tooltip("Actual attachment point where vehicles will be positioned")]
	public Transform attachmentPosition;

	[Tooltip("List of filter keywords used to allow storage of vehicles")]
	public string[] accept;

	[Tooltip("List of filter keywords used to reject potential stored vehicles")]
	public string[] reject;

	[Tooltip("Sound to play when attaching a new vehicle")]
	public GameSound attachSound;

	[Tooltip("Sound to play when detaching an existing vehicle")]
	public GameSound detachSound;

	// Stored vehicle's ID
	ulong mStoredVehicleID = 0;
	[System.NonSerialized] FixedJoint mJoint;
	[System.NonSerialized] ControllableEntity mStoredVehicle;
	[System.NonSerialized] ControllableEntity mIgnored;
	[System.NonSerialized] Rigidbody mConnectedBody;
	[System.NonSerialized] ControllableEntity mVehicle;

	public override bool GetActiveState (ControllableEntity v, VehicleAttachmentPoint ap)
	{
		return (storedVehicle != null);
	}

	public override ColliderType colliderType { get { return (storedVehicle != null) ? ColliderType.None : ColliderType.Trigger; } }

	/// <summary>
	/// Object to attach the hanging vehicle to.
	/// </summary>

	public Transform dockingTarget { get { return (attachmentPosition != null) ? attachmentPosition : transform; } }

	/// <summary>
	/// Position to attach the hanging vehicle at.
	/// </summary>

	public Vector3 dockingPosition { get { return dockingTarget.position; } }

	/// <summary>
	/// Direction in which the attached vehicle will be pointing.
	/// </summary>

	public Vector3 dockingDirection { get { return dockingTarget.forward; } }

	/// <summary>
	/// Vehicle being stored here.
	/// </summary>

	public ControllableEntity storedVehicle
	{
		get
		{
			if (mStoredVehicle == null && mStoredVehicleID != 0)
			{
				mStoredVehicle = ControllableEntity.Find(mStoredVehicleID);

				if (mStoredVehicle != null)
				{
					// The stored vehicle may only be found after the ID was set, so assign the hangar here as well.
					mStoredVehicle.containerHangar = this;
				}
			}
			return mStoredVehicle;
		}
		set
		{
			var newID = (value != null) ? value.uid : 0;

			if (mStoredVehicleID != newID)
			{
				// A vehicle already held by another hangar is refused.
				if (value != null && value.containerHangar != null) return;

				if (value == null)
				{
					// Clearing is applied locally right away and then sent to the others. Storing
					// is routed through everyone including this client, so the local change
					// arrives in the same order as on the others.
					SetStored(newID);
					Send("SetStored", Target.OthersSaved, newID);
				}
				else
				{
					Send("SetStored", Target.AllSaved, newID);
				}
			}
		}
	}

	[RFC("uniqueID")] protected void SetStored (ulong vehicleID)
	{
		if (mStoredVehicleID != vehicleID)
		{
			var old = storedVehicle;

			if (old != null)
			{
				// Restore the vehicle's lift
				var av = old as AirVehicle;
				if (av != null && av.tno.isMine) av.liftForce = 1.0f;

				// The released vehicle is ignored by the trigger until it moves more than 5 units
				// away, so it is not docked again at once.
				mIgnored = old;
				old.containerHangar = null;

				if (detachSound != null) GameAudio.Play(detachSound, dockingPosition);

				if (mJoint != null)
				{
					mJoint.connectedBody = null;
					Destroy(mJoint);
					mJoint = null;
				}
			}

			mStoredVehicleID = vehicleID;
			mStoredVehicle = null;

			if (vehicleID != 0)
			{
				var active = storedVehicle;

				if (active != null)
				{
					active.containerHangar = this;
					
					// Turn off the vehicle's lift so it doesn't tumble while attached to the hangar
					var av = active as AirVehicle;
					if (av != null && av.tno.isMine) av.liftForce = 0f;

					// Players are not absorbed while the channel is being joined, since the stored
					// state is then being replayed rather than newly entered.
					if (!tno.isJoiningChannel) entity.AbsorbPlayers(active);
				}

				// The joint is created in a coroutine because the stored vehicle may not be found
				// until later.
				StartCoroutine("CreateJoint");
			}
			else StopCoroutine("CreateJoint");

			// Mass needs to be recalculated
			entity.MarkMassAsChanged();

			if (mIgnored == null)
			{
				CancelInvoke("PeriodicCheck");
			}
			else
			{
				InvokeRepeating("PeriodicCheck", 1f, 1f);
			}
		}
	}

	[DoNotObfuscate]
	protected void PeriodicCheck ()
	{
		var pos = dockingTarget.position;

		if (mIgnored == null || Vector3.Distance(mIgnored.trans.position, pos) > 5f)
		{
			mIgnored = null;
			CancelInvoke("PeriodicCheck");
		}
	}

	IEnumerator CreateJoint ()
	{
		while (TNManager.IsJoiningChannel(tno.channelID) || storedVehicle == null) yield return null;

		var mine = entity;

		if (mine == null)
		{
			Debug.LogError("No vehicle found", this);
			yield break;
		}

		var stored = storedVehicle;
		var sv = storedVehicle as Vehicle;
		// Smoothing is finished before the vehicle snaps to the attachment point and restarted
		// after the joint exists, so the snap is not interpolated.
		if (sv != null) sv.FinishSmoothTransforms();
		var t = attachmentPosition;
		if (t == null) t = transform;

		stored.trans.position = t.position;
		stored.trans.rotation = t.rotation;

		mJoint = mine.go.AddComponent<FixedJoint>();
		mJoint.connectedBody = stored.rb;
		mJoint.enableCollision = false;

		if (attachSound != null && !UILoadingScreen.isVisible) GameAudio.Play(attachSound, t.position);
		if (sv != null) sv.StartSmoothTransforms();
	}

	public override void OnPreReposition ()
	{
		if (mJoint != null)
		{
			// The body is detached before a reposition and snapped back to the attachment point
			// afterwards, so the joint does not pull across the move.
			mConnectedBody = mJoint.connectedBody;
			mJoint.connectedBody = null;
		}
	}

	public override void OnPostReposition ()
	{
		if (mConnectedBody != null)
		{
			var t = mConnectedBody.transform;
			var ct = attachmentPosition;
			if (ct == null) ct = transform;
			t.position = ct.position;
			t.rotation = ct.rotation;
			mJoint.connectedBody = mConnectedBody;
			mConnectedBody = null;
		}
	}

	static bool Contains (string[] keywords, string s)
	{
		if (keywords != null)
		{
			for (int i = 0, imax = keywords.Length; i < imax; ++i)
			{
				if (keywords[i] == s) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Whether the specified vehicle can be stored in this hangar.
	/// </summary>

	public bool CanStore (ControllableEntity v)
	{
		if (v == null || !v.isPlayerFaction) return false;
		if (v.tno != null && v.GetReaction(entity.faction) != GameFaction.Reaction.Friendly) return false;

		var prefilter = v.GetComponent<PrefabFilter>();
		if (prefilter == null) return false;

		// The rejection list takes the highest priority
		if (reject != null && reject.Length > 0)
		{
			for (int i = 0; i < prefilter.filters.Length; ++i)
			{
				if (Contains(reject, prefilter.filters[i])) return false;
			}
		}

		// The acceptance list takes the second priority. The hangar only accepts the vehicle if all of its filters are on the acceptance list
		if (accept != null && accept.Length > 0)
		{
			for (int i = 0; i < prefilter.filters.Length; ++i)
			{
				if (!Contains(accept, prefilter.filters[i])) return false;
			}
			return true;
		}
		return false;
	}

	static List<HangarBay> mList = new List<HangarBay>();

	protected virtual void OnEnable () { mList.Add(this); }

	protected virtual void OnDisable () { mList.Remove(this); }

	public override void OnStart ()
	{
		base.OnStart();
		var tno = this.tno;

		if (tno != null && tno.enabled && tno.uid != 0)
		{
			var ent = entity;

			if (ent != null)
			{
				mVehicle = ent;
				ent.onTrigger += OnTrigger;
			}
		}
	}

	protected void OnDestroy ()
	{
		if (mVehicle) mVehicle.onTrigger -= OnTrigger;
	}

	void OnTrigger (Collider mine, Collider other, bool enter)
	{
		if (UILoadingScreen.isVisible || !tno.canSend) return;

		// Only entering the part's own trigger object counts, and only while the hangar is empty
		// and this client owns the vehicle.
		if (enter && storedVehicle == null && mine.gameObject == mAP.triggerObject)
		{
			var v = other.GetComponentInParent<ControllableEntity>();
			if (v == mIgnored) return;

			if (v != null && v.filter != null && v.isMine && v.containerHangar == null && CanStore(v))
			{
				mIgnored = v;
				storedVehicle = v;
			}
		}
	}

	/// <summary>
	/// Find the vehicle's container hangar.
	/// </summary>

	static public HangarBay FindContainer (ControllableEntity pv)
	{
		if (pv == null) return null;
		var uid = pv.uid;

		for (int i = 0; i < mList.size; ++i)
		{
			var hb = mList.buffer[i];
			// Compares by ID, so the hangar is found even before the stored vehicle has been
			// resolved.
			if (hb.mStoredVehicleID == uid) return hb;
		}
		return null;
	}

	public override void OnClick ()
	{
		if (entity == null || !entity.containsMe) return;
		// A touch ID of -1 marks a left click, which launches directly; other clicks fall back to
		// the base behavior.
		if (UICamera.currentTouchID == -1) TakeControl();
		else base.OnClick();
	}

	/// <summary>
	/// Whether this hangar can be uninstalled.
	/// </summary>

	[DoNotObfuscate]
	public override bool canBeUninstalled { get { return base.canBeUninstalled && storedVehicle == null; } }

	/// <summary>
	/// Cargo name.
	/// </summary>

	[GameOption(-100), DoNotObfuscate, Validator("isNotEmpty")]
	protected string cargo { get { return (storedVehicle != null) ? storedVehicle.name : string.Empty; } }

	[DoNotObfuscate]
	protected bool isNotEmpty { get { return (storedVehicle != null); } }

	/// <summary>
	/// Take control over the hangar and start controlling the stored vehicle.
	/// </summary>

	[GameOption(100), DoNotObfuscate, Validator("canLaunch")]
	public void TakeControl ()
	{
		if (storedVehicle != null)
		{
			storedVehicle.Set("follow", entity.uid);
			storedVehicle.TakeControl();
		}
	}

	[DoNotObfuscate]
	protected bool canLaunch { get { return storedVehicle != null && entity != null && entity.containsMe; } }

	/// <summary>
	/// Clear the hangar. Whoever was in control will inherit the stored vehicle which will transition into a follow mode.
	/// </summary>

	[GameOption(200), DoNotObfuscate, Validator("canLaunch")]
	public void Decouple ()
	{
		if (storedVehicle != null)
		{
			storedVehicle.Set("follow", entity.uid);
			storedVehicle = null;
		}
	}

	/// <summary>
	/// Spawn the specified vehicle (with no inventory).
	/// </summary>

	public void Spawn (PrefabManager.Prefab prefab)
	{
		if (prefab == null) return;

		var t = dockingTarget;

		ControllableEntity.Create(prefab.name, FloatingOrigin.positionOffset + t.position, t.rotation,
			delegate (DataNode data)
			{
				data.SetChild("hangarVehicle", entity.uid);
				data.SetChild("hangarID", uniqueID);
				data.SetChild("faction", entity.factionID);
			}
		);
	}

	/// <summary>
	/// Spawn the specified inventory item, setting its NPC inventory to the content.
	/// </summary>

	public void Spawn (InventoryItem item)
	{
		if (item == null) return;

		var prefab = item.prefab;
		if (prefab == null) return;

		var t = dockingTarget;
		var pos = FloatingOrigin.positionOffset + t.position;
		var node = item.Get<byte[]>("export");

		if (node != null)
		{
			// An exported group restores the stored contents and faction; otherwise only the
			// prefab is created.
			GameTools.ImportGroup(TNet.DataNode.Read(node), pos, t.rotation, entity.factionID, tno.channelID, false, delegate (DataNode data)
			{
				data.SetChild("hangarVehicle", entity.uid);
				data.SetChild("hangarID", uniqueID);
			});
		}
		else
		{
			ControllableEntity.Create(prefab.name, pos, t.rotation,
				delegate (DataNode data)
				{
					data.SetChild("hangarVehicle", entity.uid);
					data.SetChild("hangarID", uniqueID);
					data.SetChild("faction", entity.factionID);
				}
			);
		}
	}

	/// <summary>
	/// Move the stored vehicle into the owner's inventory.
	/// </summary>

	[GameOption(null, 0), Validator("canUnequipStored")]
	protected void MoveToInventory ()
	{
		var v = entity;
		if (v == null || v.CC()) return;

		var stored = storedVehicle;
		if (stored == null || stored.CC()) return;

		// The owner must be fully repaired before cargo can be packed.
		if (v.condition < 1f)
		{
			UIStatusBar.ShowLocalized("repairFirst", 3f);
			return;
		}

		if (stored.requiredCargoSpace <= v.availableCargoCapacity && v.availableCargoSlots > 0)
		{
			var item = new InventoryItem(stored.prefab);
			item.type = InventoryItem.Type.Object;
			item.mass = stored.selfMass * 1000;
			if (!string.IsNullOrEmpty(stored.name)) item.visibleName = stored.name;

			// Export and destroy the object
			GameTools.ExportObject(stored.tno, delegate (DataNode node)
			{
				// Ensure that the original parties still exist. We can't seem to export while reaching out
				// for a certain player, for example, so we need to be able to cancel the export if needed.
				if (this && tno.canSend && stored && stored.tno.canSend && stored.requiredCargoSpace <= v.availableCargoCapacity && v.availableCargoSlots > 0)
				{
					item.Set("export", node.ToArray(DataNode.SaveType.Binary));
					Decouple();
					stored.DestroySelf();
					v.inventory.AddItem(item, null);
				}
			});
		}
		else UIStatusBar.ShowLocalizedError("insufficientCargo", 3f);
	}

	[DoNotObfuscate]
	protected bool canUnequipStored
	{
		get
		{
			var owner = entity;
			if (owner == null || !owner.isControlledByMe) return false;
			var stored = storedVehicle;
			if (stored == null) return false;
			// The menu option checks maximum capacity, while the action itself checks what is
			// still free.
			return stored.requiredCargoSpace <= owner.maxCargoCapacity && owner.availableCargoSlots > 0;
		}
	}
}

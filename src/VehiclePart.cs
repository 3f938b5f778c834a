using System;
using UnityEngine;
using TNet;
using System.Text;
using UnityEngine.Serialization;

/// <summary>
/// When attached to a vehicle, this describes the part that got attached, including weapon stats, defensive stats, power consumption and production, etc.
/// It's important to note that communication via RFCs should be done by the parts themselves rather than TNManager.instance so that parts can be move around (3D UI, etc).
/// </summary>

public class VehiclePart : TNBehaviour, IInventoryItem
{
	/// <summary>
	/// How the part gets activated: always on, or toggled by the player.
	/// </summary>

	[DoNotObfuscate]
	public enum ActiveState
	{
		Always,
		Toggle,
		AlwaysActive = Always,
		Off = Always,
	}

	/// <summary>
	/// When the mouse hovers over a part, the part's parent raycast ends up hitting a collider. This setting defines which one.
	/// </summary>

	public enum ColliderType
	{
		None,
		Collider,
		Trigger,
	}

	[Tooltip("Explicit localization key to be used for the part's name")]
	[FormerlySerializedAs("localizationKey")] public string titleKey;
	[Tooltip("Explicit extra tooltip added at the end of the part's tooltip")]
	public string tooltipKey;
	[Tooltip("If the name should be localized")]
	public bool nameIsLocalizable = true;
	[Tooltip("Massless parts won't contribute to vehicle's mass, even if they might have a mass themselves. Ideal for replacement parts such as car wheels.")]
	public bool massless = false;
	[Tooltip("Most parts should be attackable by AI when installed on external attachments. Certain ones, such as cargo containers, shouldn't be.")]
	public bool attackableByAI = false;
	[Tooltip("Whether the part is going to be active by default or not")]
	[FormerlySerializedAs("alwaysOn")] public bool onByDefault = true;
	[Tooltip("Part's center of mass -- used by the vehicle to change its own center of mass when the part gets attached")]
	public Vector3 centerOfMass = new Vector3(0f, 0f, 0f);
	[Tooltip("Power generation in Power per second (if positive), or power draw (if negative)")]
	public double powerPerSecond = 0;
	[Tooltip("How many seconds the part gets disabled for after a critical hit (will vary by +-20%)")]
	public float critDisableTime = 0f;
	[Tooltip("The number of available compartments (inventory slots).")]
	public int compartments = 0;
	[Tooltip("Cargo bay's size in cubic decimeters. 1000 = 1 cubic meter.")]
	public double volume = 0;

	[Tooltip("Most components can be toggled on/off. Some can't be (ex: armor). Others are active while the key is held (ex: thrusters).")]
	[TNet.DoNotObfuscate] public ActiveState activeState = ActiveState.Toggle;
	[Tooltip("Achievement that will be unlocked when a player creates this part")]
	public string achievement;
	[Tooltip("Skills that should be attached to the vehicle when this part is used, if any")]
	public string[] skills;

	[System.NonSerialized] public bool isDefault = false;
	[System.NonSerialized] public bool isActive;

	[System.NonSerialized] protected double mBaseMass = 1f;
	[System.NonSerialized] protected bool mHasPower = true;
	[System.NonSerialized] protected double mFuncTime = double.MinValue;
	[System.NonSerialized] protected KeyBinding mActivateKey;

	[Tooltip("Buffs that should be added to the vehicle while this part is attached")]
	public string[] buffs;

	// Whether the part provides the specified skill
	public bool HasSkill (string s)
	{
		// Null skills means no skills; comparison is ordinal string equality, so a name differing
		// only in case is not matched.
		if (skills != null) foreach (string a in skills)
			if (a == s) return true;
		return false;
	}
	
	/// <summary>
	/// If the part is toggle-able and the attachment point is under the player's control, this property returns the local toggle state.
	/// </summary>

	[DoNotObfuscate] protected virtual bool canBeToggled
	{
		get
		{
			var ve = entity;
			// Only the local controller may toggle, so remote copies of the same part never report
			// a toggle as available.
			return (activeState == ActiveState.Toggle) && (ve != null) && ve.isControlledByMe;
		}
	}

	/// <summary>
	/// World-space position of the part's center of mass. Expensive when used too often since it's not cached.
	/// </summary>

	public virtual Vector3 worldCenterOfMass { get { return trans.TransformPoint(centerOfMass); } }

	/// <summary>
	/// Return the current power usage by this part.
	/// </summary>

	public virtual double currentPowerUsage { get { return powerPerSecond; } }

	/// <summary>
	/// Whether the part has power.
	/// </summary>

	public bool hasPower
	{
		// Generators (zero or positive output) always count as powered; only consumers depend on
		// the flag the vehicle sets after its power pass.
		get { return (powerPerSecond >= 0) || mHasPower; }
		set { mHasPower = value; }
	}

	[System.NonSerialized] protected Transform mTrans;
	[System.NonSerialized] protected VehicleAttachmentPoint mAP;
	[System.NonSerialized] protected CraftingRequirement mCr;
	[System.NonSerialized] protected VehicleModification mMod;

	/// <summary>
	/// Cached transform for speed.
	/// </summary>

	public Transform trans { get { if (mTrans == null) Cache(); return mTrans; } }

	/// <summary>
	/// Attachment point this part belongs to.
	/// </summary>

	public VehicleAttachmentPoint attachmentPoint { get { if (mTrans == null) Cache(); return mAP; } }

	/// <summary>
	/// Entity this part is attached to.
	/// </summary>

	public ControllableEntity entity
	{
		get
		{
			VehicleAttachmentPoint ap = attachmentPoint;
			return (ap != null) ? ap.entity : null;
		}
	}

	/// <summary>
	/// Which collider type this part should be raycasted against.
	/// </summary>

	public virtual ColliderType colliderType { get { return ColliderType.Collider; } }

	/// <summary>
	/// Cached crafting requirement.
	/// </summary>

	public CraftingRequirement cr { get { if (mTrans == null) Cache(); return mCr; } }

	/// <summary>
	/// Cached vehicle modification.
	/// </summary>

	public VehicleModification mod { get { if (mTrans == null) Cache(); return mMod; } }

	/// <summary>
	/// Replace the vehicle modification stat set, overriding existing values if they were present on the object.
	/// </summary>

	public void ReplaceStats (StatModifiers mods)
	{
		// The mod getter runs Cache first, so an existing VehicleModification is reused and only a
		// missing one is added.
		if (mod == null) mMod = gameObject.AddComponent<VehicleModification>();
		mMod.data = mods;
	}

	/// <summary>
	/// Base mass as defined on the gameObject.
	/// </summary>

	public double baseMass { get { if (mTrans == null) Cache(); return mBaseMass; } }

	/// <summary>
	/// Player that should be controlling this item.
	/// </summary>

	public virtual Player player
	{
		get
		{
			var ap = attachmentPoint;
			return (ap == null) ? null : ap.player;
		}
		set
		{
			var ap = attachmentPoint;
			if (ap != null) ap.player = value;
		}
	}

	/// <summary>
	/// ID of the player that should be controlling this item, if any.
	/// </summary>

	public int playerID { get { var ap = attachmentPoint; if (ap == null) return 0; var p = ap.player; return p != null ? p.id : 0; } }

	/// <summary>
	/// Whether the specified vehicle is in a state where the specified attachment point should be active.
	/// </summary>

	public virtual bool GetActiveState (ControllableEntity v, VehicleAttachmentPoint ap) { return (ap.player != null) || v.isAIControlled; }

	/// <summary>
	/// Whether the part is functional and can be used.
	/// </summary>

	public virtual bool isFunctional { get { var ve = entity; return (entity != null) && !entity.isDestroyed && mFuncTime < Game.time; } }

	/// <summary>
	/// Whether the item is active, has power, and has not been critically damaged.
	/// </summary>

	public bool isActivePoweredAndFunctional { get { return isActive && hasPower && isFunctional; } }

	/// <summary>
	/// Convenience function that returns whether this part was created by the player.
	/// </summary>

	[DoNotObfuscate] public bool isMine { get { var ap = attachmentPoint; return (ap != null) && ap.isMine; } }

	/// <summary>
	/// ID of the player that owns this part.
	/// </summary>

	public int ownerID { get { var ap = attachmentPoint; return (ap != null) ? ap.ownerID : tno.ownerID; } }

	/// <summary>
	/// Player that owns this part.
	/// </summary>

	public Player owner { get { var ap = attachmentPoint; return (ap != null) ? ap.owner : tno.owner; } }

	/// <summary>
	/// Get the control source.
	/// </summary>

	public virtual VehicleAttachmentPoint.Control controlSource
	{
		get
		{
			var ap = attachmentPoint;
			// With no attachment point the part is treated as remotely controlled, so local input
			// paths stay off.
			return (ap != null) ? ap.controlSource : VehicleAttachmentPoint.Control.OtherPlayer;
		}
	}

	/// <summary>
	/// Convenience function that returns the unique ID assigned by the attachment point. It's combined with the name of the RFC function call.
	/// This makes it so that multiple functional parts can be made using the same script using just one UID. Useful for buildable turrets and such.
	/// </summary>

	[DoNotObfuscate] public string uniqueID { get { var ap = attachmentPoint; return (ap != null) ? ap.uniqueID : ""; } }

	/// <summary>
	/// Total size of the item in inventory.
	/// </summary>

	public double requiredCargoSpace { get { var c = cr; return (c != null) ? c.sizeInInventory : 1000.0; } }

	/// <summary>
	/// The name of the part to be displayed in the tooltip.
	/// </summary>

	public virtual string localizedName { get { return string.IsNullOrEmpty(titleKey) ? (nameIsLocalizable ? Localization.Get(name) : name) : Localization.Get(titleKey); } }

	/// <summary>
	/// The tooltip title.
	/// </summary>

	public virtual string tooltipTitle
	{
		get
		{
			var text = localizedName.ToUpper();
			// The "[999999]" prefix is an NGUI colour tag that greys the suffix; detached parts
			// never show it.
			if (attachmentPoint != null && (!isActive || !hasPower)) text = text + "[999999] - [" + Localization.Get("Inactive") + "]";
			return text;
		}
	}

	/// <summary>
	/// Fill the specified string builder with informative part info.
	/// </summary>

	public virtual void FillTooltipText (StringBuilder sb, StatModifiers? replacementMods = null)
	{
		var c = cr;
		var ve = entity;
		// Shop and inventory tooltips have no attached entity, so the local player's vehicle
		// supplies the power multiplier.
		if (ve == null) ve = ControllableEntity.mine;

		if (c != null)
		{
			if (sb.Length != 0) sb.Append("\n");
			sb.AppendFormat("- {0}", GameTools.HighlightText("(M) " + Compound.MassToString(mCr.totalMass, Compound.State.Solid)));
			sb.Append(", ");
			sb.Append(GameTools.HighlightText(Compound.VolumeToString(mCr.sizeInInventory)));
		}

		double power = powerPerSecond;

		// Only draw is scaled by the vehicle's multiplier; production is shown unmodified.
		// Example: -2 per second with a 1.5 multiplier shows -3.
		if (ve != null && power < 0) power *= ve.moddedPowerMult;

		if (power != 0)
		{
			if (sb.Length != 0) sb.Append("\n");
			sb.Append(Localization.Format("consumeStat2", Compound.GetPowerText(power, true, true, true)));
		}

		AppendTooltipText(sb);

		var mod = this.mod;

		if (mod != null)
		{
			mod.data.AppendTooltipText(sb, "Base Modifiers");
			mod.FillTooltipText(sb);
		}

		if (replacementMods.HasValue) replacementMods.Value.AppendTooltipText(sb, "Extra Modifiers");

		if (!string.IsNullOrEmpty(tooltipKey))
		{
			if (sb.Length != 0) sb.Append("\n\n");
			sb.Append("[i]");
			sb.Append(Localization.Get(tooltipKey));
			sb.Append("[/i]");
		}

		// Uses mAP directly; the cr access above has already run Cache, so it is populated when
		// the part is attached.
		if (mAP != null)
		{
			var item = mAP.item;

			if (item != null)
			{
				double x = item.price;

				if (x > 0.0)
				{
					sb.Append("\n\n[i]");
					sb.Append(Localization.Format("basePrice", GameTools.HighlightText("($) " + x.ToString("N2"))));
					sb.Append("[/i]");
				}
			}
		}
	}

	/// <summary>
	/// Append additional tooltip text.
	/// </summary>

	public virtual void AppendTooltipText (StringBuilder sb)
	{
		if (volume > 0.0)
		{
			GameTools.EndLine(sb);
			GameTools.AppendLocalizedFormat(sb, "inventorySizeStat", GameTools.HighlightText("(INV) " + Compound.VolumeToString(volume)));
		}

		if (compartments > 0)
		{
			GameTools.EndLine(sb);
			GameTools.AppendLocalizedFormat(sb, "compartStat", GameTools.HighlightText("(INV) " + compartments));
		}

		if (critDisableTime > 0)
		{
			GameTools.EndLine(sb);
			sb.Append(Localization.Format("critDisableTime", GameTools.HighlightText(critDisableTime.ToString("N1"))));
		}
	}

	/// <summary>
	/// Check to see if the item can be uninstalled. I.e. whether there is space left in the sum total of all other modules.
	/// </summary>

	public virtual bool UninstallCheck (bool storeSelf)
	{
		var ve = entity;
		var inv = ve.inventory;
		// Removing a cargo part removes its own volume and compartments from the total, so both
		// are subtracted before checking what remains.
		var cargoBay = ve.availableCargoCapacity - volume;
		// Storing the removed part itself also needs its inventory size and one free slot.
		if (storeSelf) cargoBay -= requiredCargoSpace;

		int slots = ve.availableCargoSlots - compartments;

		// Example: 5000 free, part volume 4000, self size 1500 gives -500, so the uninstall is
		// refused.
		if (cargoBay < 0.0 || slots < (storeSelf ? 1 : 0))
		{
			UIStatusBar.ShowLocalizedError("insufficientCargo", 3f);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Convenience function that returns a data node from the attachment point by key name.
	/// </summary>

	public T Get<T> (string name) { var ap = attachmentPoint; return (ap != null) ? ap.Get<T>(name) : default(T); }

	/// <summary>
	/// Convenience function that returns a data node from the attachment point by key name, returning a default value if it's not found.
	/// </summary>

	public T Get<T> (string name, T defVal) { var ap = attachmentPoint; return (ap != null) ? ap.Get<T>(name, defVal) : defVal; }

	/// <summary>
	/// Convenience function that allows you to set the specified data node on the attachment point.
	/// </summary>

	public void Set (string name, object val) { var ap = attachmentPoint; if (ap != null) ap.Set(name, val); }

	/// <summary>
	/// Set some passed parameters as defined on this part. Required when storing it, since the instance of this part doesn't exist at the time when the action is entered.
	/// </summary>

	public virtual void OnSetData(TNet.DataNode data) {}

	/// <summary>
	/// Cache all key components.
	/// </summary>

	protected virtual void Cache()
	{
		mTrans = transform;
		mCr = GetComponent<CraftingRequirement>();
		mMod = GetComponent<VehicleModification>();
		mAP = GetComponentInParent<VehicleAttachmentPoint>();
		// Mass comes only from the crafting requirement; parts without one weigh zero rather than
		// the field's initial 1.
		mBaseMass = (mCr != null) ? mCr.totalMass : 0f;
	}

	/// <summary>
	/// It's important to disable TNBehaviour's Start() function here, since the object is not "live" by default.
	/// </summary>

	public override void OnStart() { ignoreMissingTNO = true; base.OnStart(); }

	/// <summary>
	/// All RFCs must follow the convention of "Name/Unique ID", allowing them to work with the same script as multiple objects.
	/// </summary>

	public void Send (string rfcName, Target target, params object[] objs) { tno.Send(rfcName + "/" + uniqueID, target, objs); }
	/// <summary>
	/// Every overload appends the attachment point's uniqueID, matching the RFC("uniqueID")
	/// attributes on receiving methods, so several parts using one script on one object stay
	/// distinct.
	/// </summary>
	public void Send (string rfcName, Target target) { tno.Send(rfcName + "/" + uniqueID, target); }
	public void Send (string rfcName, Target target, object obj0) { tno.Send(rfcName + "/" + uniqueID, target, obj0); }
	public void Send (string rfcName, Target target, object obj0, object obj1) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1); }
	public void Send (string rfcName, Target target, object obj0, object obj1, object obj2) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2); }
	public void Send (string rfcName, Target target, object obj0, object obj1, object obj2, object obj3) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3); }
	public void Send (string rfcName, Target target, object obj0, object obj1, object obj2, object obj3, object obj4) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3, obj4); }
	public void Send (string rfcName, Target target, object obj0, object obj1, object obj2, object obj3, object obj4, object obj5) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3, obj4, obj5); }
	public void Send (string rfcName, Target target, object obj0, object obj1, object obj2, object obj3, object obj4, object obj5, object obj6) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3, obj4, obj5, obj6); }

	public void Send (string rfcName, Player target, params object[] objs) { tno.Send(rfcName + "/" + uniqueID, target, objs); }
	public void Send (string rfcName, Player target) { tno.Send(rfcName + "/" + uniqueID, target); }
	public void Send (string rfcName, Player target, object obj0) { tno.Send(rfcName + "/" + uniqueID, target, obj0); }
	public void Send (string rfcName, Player target, object obj0, object obj1) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1); }
	public void Send (string rfcName, Player target, object obj0, object obj1, object obj2) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2); }
	public void Send (string rfcName, Player target, object obj0, object obj1, object obj2, object obj3) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3); }
	public void Send (string rfcName, Player target, object obj0, object obj1, object obj2, object obj3, object obj4) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3, obj4); }
	public void Send (string rfcName, Player target, object obj0, object obj1, object obj2, object obj3, object obj4, object obj5) { tno.Send(rfcName + "/" + uniqueID, target, obj0, obj1, obj2, obj3, obj4, obj5); }

	public void RemoveSentRFCs () { RemoveAllSavedRFCs(); }

	/// <summary>
	/// Invoked with the player that is set to control this part.
	/// </summary>

	public virtual void OnSetPlayer (Player p) {}

	List<GameOption> mOptions;

	/// <summary>
	/// Get all options available on this part.
	/// </summary>

	public List<GameOption> GetOptions ()
	{
		// Unity's overloaded bool check catches a destroyed object, not only a null reference.
		if (!gameObject) return null;

		// Options are gathered once and cached; later changes to the object's components are not
		// picked up.
		if (mOptions == null)
		{
			mOptions = new List<GameOption>();
			gameObject.GetOptions(mOptions, null, false, false);
		}
		return mOptions;
	}

	/// <summary>
	/// Whether the part has any valid options.
	/// </summary>

	public bool hasOptions
	{
		get
		{
			var ops = GetOptions();

			if (ops != null)
			{
				for (int i = 0; i < ops.size; ++i)
					if (ops.buffer[i].isValid) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Default behaviour for left-click is toggling it active or not.
	/// </summary>

	public virtual void OnClick ()
	{
		if (entity == null || !entity.containsMe || !entity.tno.canSend) return;

		// NGUI reports -1 for left click and -2 for right click; left toggles control, right opens
		// options.
		if (UICamera.currentTouchID == -1)
		{
			if (activeState != ActiveState.Toggle) return;
			// Left click flips control between the local player and nobody; a part held by another
			// player is left as is.
			if (player == null) player = TNManager.player;
			else if (player == TNManager.player) player = null;
		}
		else if (UICamera.currentTouchID == -2)
		{
			if (entity.canEditInventory && hasOptions)
				UIOptionsWindow.Show(gameObject, null);
		}
	}

	/// <summary>
	/// Invoked when the part is about to be moved by the parent.
	/// </summary>

	public virtual void OnPreReposition () {}

	/// <summary>
	/// Invoked when the part is moved by the parent.
	/// </summary>

	public virtual void OnPostReposition () {}

	/// <summary>
	/// Default tooltip behaviour shows detailed information about the part.
	/// </summary>

	public virtual void OnTooltip (bool show)
	{
		// Parts that are themselves entities supply their own tooltip, so this default stays
		// silent for them.
		if (GetComponent<ControllableEntity>() == null)
		{
			if (show)
			{
				var sb = new StringBuilder();
				AppendTooltipText(sb);
				UIGameTooltip.Show(null, Color.white, tooltipTitle, null, sb.ToString(), null);
			}
			else UIGameTooltip.Hide();
		}
	}

	/// <summary>
	/// Whether the item can be safely uninstalled, and whether doing so won't bring the vehicle over the max weight or volume.
	/// </summary>

	[DoNotObfuscate] public virtual bool canBeUninstalled
	{
		get
		{
			var ap = attachmentPoint;
			if (ap == null) return false;
			var ve = entity;
			if (ve == null) return false;
			var item = ap.item;
			if (item == null) return false;
			return ve.canEditInventory;
		}
	}

	/// <summary>
	/// Apply a critical hit to this part.
	/// </summary>

	public void CriticalHit (float duration = -1f, bool notify = true)
	{
		// A negative duration means use the part's configured critDisableTime; zero disables
		// nothing and sends nothing.
		if (duration < 0f) duration = critDisableTime;

		if (duration > 0f && tno.canSend)
		{
			// Applied locally first and then relayed, since Target.Others excludes the sender.
			OnCrit(duration, notify);
			Send("OnCrit", Target.Others, duration, notify);
		}
	}

	/// <summary>
	/// Critical hit inflicted on this part.
	/// </summary>

	[TNet.RFC("uniqueID")]
	protected void OnCrit (float duration, bool notify)
	{
		// Crit makes it temporarily stop working, just like a browned out part
		var ve = entity;
		// The HUD message appears only if the part was working, so repeated crits on a disabled
		// part stay quiet.
		if (notify && ve != null && isActivePoweredAndFunctional)
			ve.AddHUDText(Localization.Format("critHit", localizedName).ToUpper(), Color.red);

		// Only the owner rolls the random duration and broadcasts the result, so every client ends
		// up with the same disable time.
		if (isMine)
		{
			// Example: duration 10 gives a disable of 8 to 12 seconds from now.
			double crit = Game.time + duration * UnityEngine.Random.Range(0.8f, 1.2f);

			// A shorter crit never cuts an existing disable short.
			if (crit > mFuncTime)
			{
				mFuncTime = crit;
				// OthersSaved stores the value so players joining later receive the current
				// disable time.
				Send("SetFT", Target.OthersSaved, mFuncTime);
			}
		}
	}

	/// <summary>
	/// Set the time until which the part stays disabled.
	/// </summary>

	[TNet.RFC("uniqueID")]
	protected void SetFT (double d) { mFuncTime = d; }

	/// <summary>
	/// Update function called every frame, regardless of whether the part is powered, active or whatever.
	/// IMPORTANT: This function MUST be called regardless of its state, UNLESS the entity is destroyed.
	/// </summary>

	public virtual void OnUpdate (ControllableEntity vehicle, float delta, bool isActiveAndPowered) { }

	/// <summary>
	/// Called after power calculations in the vehicle, to see how much excess power is left and whether the item can utilize it.
	/// </summary>

	public virtual double OnExcessPower (double power) { return power; }

	/// <summary>
	/// Called when another part's state may have changed. Useful for turrets that need to know when their parent vehicle's attachments change.
	/// </summary>

	public virtual void AttachmentsChanged () { }
}

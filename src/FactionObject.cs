using UnityEngine;
using TNet;

/// <summary>
/// Every unit of the game: a networked object owned by a faction, with a name, a condition and a mass.
/// Vehicles, turrets and outpost buildings all build on it.
/// </summary>

[RequireComponent(typeof(TNObject))]
public partial class FactionObject : FactionEntity
{
	/// <summary>
	/// All active faction objects.
	/// </summary>

	[System.NonSerialized] static public List<FactionObject> list = new List<FactionObject>();

	[Tooltip("Localization key of the object's name. If empty, the object's own name is localized instead.")]
	public string titleKey;

	[Tooltip("Localization key of the description shown at the bottom of the object's tooltip")]
	public string tooltipKey;

	[Tooltip("Height above the object's origin at which its name is shown on the HUD")]
	public float nameHudHeight = 3f;

	[Tooltip("Hit points of the object in full condition, before the server's health scale")]
	public double baseHP = 100.0;

	/// <summary>
	/// Condition of the object, from 0 (destroyed) to 1 (intact).
	/// </summary>

	[System.NonSerialized] protected double mPercentHP = 1.0;

	/// <summary>
	/// Mass of the object itself, in kilograms. Calculated on first use.
	/// </summary>

	[System.NonSerialized] protected double mBaseMass = 0.0;

	[System.NonSerialized] Drararix.TriggerListener mTriggers;

	/// <summary>
	/// Find an active faction object by its ID.
	/// </summary>

	static public FactionObject Find (ulong uid)
	{
		if (uid == 0) return null;

		for (int i = 0; i < list.size; ++i)
		{
			FactionObject fo = list.buffer[i];
			if (fo.uid == uid) return fo;
		}
		return null;
	}

	/// <summary>
	/// ID of the object across the server: its channel in the high 32 bits, its network ID in the low ones. 0 if it's not networked.
	/// </summary>

	public ulong uid { get { return (tno != null && tno.uid != 0) ? ((ulong)(uint)tno.channelID << 32) | tno.uid : 0UL; } }

	/// <summary>
	/// Localized name of this kind of object.
	/// </summary>

	public string localizedName { get { return Localization.Get(string.IsNullOrEmpty(titleKey) ? name : titleKey); } }

	/// <summary>
	/// Name shown to the players: the one given to this object, if any, or the localized one.
	/// </summary>

	public virtual string visibleName
	{
		get
		{
			string s = Get<string>("name");
			return string.IsNullOrEmpty(s) ? localizedName : s;
		}
	}

	/// <summary>
	/// Title of the object's tooltip.
	/// </summary>

	public string tooltipTitle { get { return visibleName; } }

	/// <summary>
	/// First line of the HUD label shown above the object.
	/// </summary>

	public virtual string hudLabel0 { get { return visibleName; } }

	/// <summary>
	/// Condition of the object, from 0 (destroyed) to 1 (intact).
	/// </summary>

	public float condition { get { return (float)mPercentHP; } }

	/// <summary>
	/// Whether the object has been destroyed.
	/// </summary>

	public bool isDestroyed { get { return mPercentHP <= 0.0; } }

	/// <summary>
	/// Whether the object is working: intact enough to function and present in the world.
	/// </summary>

	public virtual bool isActive { get { return !isDestroyed && isActiveAndEnabled; } }

	/// <summary>
	/// Player who simulates the object and receives the requests made to it.
	/// </summary>

	public Player owner { get { return (tno != null) ? tno.owner : TNManager.player; } }

	/// <summary>
	/// ID of the player who simulates the object.
	/// </summary>

	public int ownerID { get { return (tno != null) ? tno.ownerID : TNManager.playerID; } }

	/// <summary>
	/// Whether the local player's entity is close enough to use this object (its own entity always is).
	/// </summary>

	public virtual bool isCloseToPlayer
	{
		get
		{
			ControllableEntity mine = ControllableEntity.mine;
			return mine != null && (mine == this || GetFlatSqrDistanceTo(mine.trans.position) < 900f);
		}
	}

	/// <summary>
	/// Number of other bodies touching the object's triggers.
	/// </summary>

	public int activeTriggerCount { get { if (mTrans == null) Cache(); return (mTriggers != null) ? mTriggers.triggerCount : 0; } }

	/// <summary>
	/// Mass of the object itself, in kilograms.
	/// </summary>

	public double baseMass { get { if (mBaseMass == 0.0) CalculateBaseMass(); return mBaseMass; } }

	/// <summary>
	/// Work out the object's own mass: that of its rigidbody (in tons), as the prefab set it.
	/// </summary>

	protected virtual void CalculateBaseMass () { if (rb != null) mBaseMass = mRb.mass * 1000.0; }

	protected override void Cache ()
	{
		base.Cache();
		mTriggers = GetComponent<Drararix.TriggerListener>();
	}

	protected virtual void OnEnable ()
	{
		list.Add(this);
		if (tno != null) tno.onDataChanged += OnSetData;
	}

	protected virtual void OnDisable ()
	{
		if (tno != null) tno.onDataChanged -= OnSetData;
		list.Remove(this);
	}

	/// <summary>
	/// The object is gone.
	/// </summary>

	protected virtual void OnDestroy () { }

	/// <summary>
	/// The object's data changed.
	/// </summary>

	protected virtual void OnSetData (DataNode data) { }
}

using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// Every unit of the game: a networked object owned by a faction, with a name, a condition and a mass.
/// It knows where it truly is (in double precision, through the floating origin), whose it is and the colours it wears.
/// Vehicles, turrets, outposts and their buildings all build on it.
/// </summary>

[RequireComponent(typeof(TNObject))]
public class FactionObject : TNBehaviour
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
	[System.NonSerialized] protected Transform mTrans;
	[System.NonSerialized] protected GameObject mGo;
	[System.NonSerialized] protected Rigidbody mRb;

	/// <summary>
	/// Notification of a change in the object's hull or shields, in hit points.
	/// </summary>

	public delegate void OnConditionChange (double before, double after, double max, bool isShield);

	/// <summary>
	/// Called when the object's hull (or, for shields, the shields) gain or lose hit points.
	/// </summary>

	[System.NonSerialized] public OnConditionChange onConditionChange;

	/// <summary>
	/// Points other objects aim at.
	/// </summary>

	[System.NonSerialized] public List<VehicleAimTarget> aimTargets = new List<VehicleAimTarget>();

	[System.NonSerialized] protected CraftingRequirement mCr;
	[System.NonSerialized] DamageResistance mDr;
	[System.NonSerialized] bool mDrChecked = false;
	[System.NonSerialized] UIFactionObjectHUD mHUD;
	[System.NonSerialized] static GameObject mHudPrefab;

	/// <summary>
	/// Cached transform.
	/// </summary>

	public Transform trans { get { if (mTrans == null) Cache(); return mTrans; } }

	/// <summary>
	/// Cached game object.
	/// </summary>

	public GameObject go { get { if (mTrans == null) Cache(); return mGo; } }

	/// <summary>
	/// Cached rigidbody, if the object has one.
	/// </summary>

	public Rigidbody rb { get { if (mTrans == null) Cache(); return mRb; } }

	/// <summary>
	/// Position of the object 'as if' the player weren't moving: the floating origin's offset plus the scene position.
	/// </summary>

	public Vector3D truePosition
	{
		get { return FloatingOrigin.positionOffset + trans.position; }
		set { trans.position = value - FloatingOrigin.positionOffset; }
	}

	/// <summary>
	/// Whether the local player owns this object (an object that is not networked is always its own).
	/// </summary>

	public bool isMine { get { return tno == null || tno.isMine; } }

	/// <summary>
	/// ID of the faction the object belongs to, kept in its data.
	/// </summary>

	public virtual uint factionID { get { return Get<uint>("faction"); } }

	/// <summary>
	/// Colour scheme of the specified type: the one painted on this object ("VC" for vehicles, "SC" for structures), or one kept in the old format.
	/// Null if the object has none of its own.
	/// </summary>

	public virtual ColorScheme GetColorScheme (ColorScheme.Type type)
	{
		ColorScheme cs = Get<ColorScheme>((type == ColorScheme.Type.Vehicle) ? "VC" : "SC");
		if (cs == null && tno != null && ColorScheme.HasOldStyleData(tno.dataNode, type)) cs = ColorScheme.OldStyleLoad(tno.dataNode, type);
		return cs;
	}

	/// <summary>
	/// Distance to the specified scene position.
	/// </summary>

	public float GetDistanceTo (Vector3 pos) { return Mathf.Sqrt(GetSqrDistanceTo(pos)); }

	/// <summary>
	/// Distance to the specified true position.
	/// </summary>

	public float GetDistanceTo (Vector3D pos) { return (float)(truePosition - pos).magnitude; }

	/// <summary>
	/// Horizontal distance to the specified true X and Z coordinates.
	/// </summary>

	public float GetDistanceTo (double x, double z)
	{
		return Mathf.Sqrt(GetSqrDistanceTo(x, z));
	}

	/// <summary>
	/// Squared distance to the specified scene position.
	/// </summary>

	public float GetSqrDistanceTo (Vector3 pos) { return (trans.position - pos).sqrMagnitude; }

	/// <summary>
	/// Squared distance to the specified true position.
	/// </summary>

	public float GetSqrDistanceTo (Vector3D pos) { return (float)(truePosition - pos).sqrMagnitude; }

	/// <summary>
	/// Squared horizontal distance to the specified scene X and Z coordinates.
	/// </summary>

	public float GetSqrDistanceTo (float x, float z)
	{
		Vector3 pos = trans.position;
		x -= pos.x;
		z -= pos.z;
		return x * x + z * z;
	}

	/// <summary>
	/// Squared horizontal distance to the specified true X and Z coordinates.
	/// </summary>

	public float GetSqrDistanceTo (double x, double z)
	{
		Vector3D pos = truePosition;
		x -= pos.x;
		z -= pos.z;
		return (float)(x * x + z * z);
	}

	/// <summary>
	/// Squared horizontal distance to the specified scene position.
	/// </summary>

	public float GetFlatSqrDistanceTo (Vector3 pos) { return GetSqrDistanceTo(pos.x, pos.z); }

	/// <summary>
	/// Squared horizontal distance to the specified true position.
	/// </summary>

	public float GetFlatSqrDistanceTo (Vector3D pos)
	{
		Vector3D diff = truePosition - pos;
		return (float)(diff.x * diff.x + diff.z * diff.z);
	}

	/// <summary>
	/// Horizontal distance to the specified scene position.
	/// </summary>

	public float GetFlatDistanceTo (Vector3 pos) { return Mathf.Sqrt(GetFlatSqrDistanceTo(pos)); }

	/// <summary>
	/// Horizontal distance to the specified true position.
	/// </summary>

	public float GetFlatDistanceTo (Vector3D pos) { return Mathf.Sqrt(GetFlatSqrDistanceTo(pos)); }

	/// <summary>
	/// Faction the object belongs to, or null if it belongs to none.
	/// </summary>

	public virtual GameFaction faction { get { return GameFaction.Get(factionID); } }

	/// <summary>
	/// Name of the object's faction, as the players see it.
	/// </summary>

	public string factionName { get { return GameFaction.FindName(factionID); } }

	/// <summary>
	/// Whether the object belongs to one of the factions the game runs (raiders, traders...) rather than to players.
	/// </summary>

	public bool isNPCFaction { get { GameFaction fac = faction; return fac != null && !fac.isPlayerFaction; } }

	/// <summary>
	/// Whether the object is on the players' side: in a players' faction or in none.
	/// </summary>

	public bool isPlayerFaction { get { return !isNPCFaction; } }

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
	/// Title of the object's tooltip: its name, upper-cased as titles are.
	/// </summary>

	public string tooltipTitle { get { return visibleName.ToUpper(); } }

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

	protected override void Awake ()
	{
		base.Awake();
		Cache();
	}

	/// <summary>
	/// Cache the components used often.
	/// </summary>

	protected virtual void Cache ()
	{
		mTrans = transform;
		mGo = gameObject;
		mRb = GetComponent<Rigidbody>();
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

	/// <summary>
	/// What the object is made of (what building and repairing it costs).
	/// </summary>

	public CraftingRequirement cr { get { if (mCr == null) mCr = GetComponent<CraftingRequirement>(); return mCr; } }

	/// <summary>
	/// The object's resistances and vulnerabilities to the kinds of damage, if it has any.
	/// </summary>

	public DamageResistance dr
	{
		get
		{
			if (!mDrChecked)
			{
				mDrChecked = true;
				mDr = GetComponent<DamageResistance>();
			}
			return mDr;
		}
	}

	/// <summary>
	/// Hit points of the object in full condition.
	/// </summary>

	public virtual double maxHP { get { return baseHP * GameServerConfig.hpScale; } }

	/// <summary>
	/// Hit points the object has left.
	/// </summary>

	public double currentHP { get { return mPercentHP * maxHP; } }

	/// <summary>
	/// How the object's faction regards the local player.
	/// </summary>

	public GameFaction.Reaction reactionToPlayer
	{
		get
		{
			ControllableEntity mine = ControllableEntity.mine;
			if (mine != null) return GetReaction(mine);
			return GetReaction(GameFaction.mine, TNManager.player);
		}
	}

	/// <summary>
	/// How the object's faction regards the other object: its faction's stance, made hostile by a local war against the other's faction or driver.
	/// </summary>

	public GameFaction.Reaction GetReaction (FactionObject other)
	{
		if (other == null) return GameFaction.Reaction.Neutral;
		if (other == this) return GameFaction.Reaction.Allied;

		ControllableEntity ce = other as ControllableEntity;
		GameFaction.Reaction r = GetReaction(other.faction, (ce != null) ? ce.mainPlayer : null);

		if (r == GameFaction.Reaction.Neutral)
		{
			ControllableEntity self = this as ControllableEntity;
			GameFaction fac = other.faction;
			if (self != null && fac != null && fac.HostileListContains(self.mainPlayer)) r = GameFaction.Reaction.Hostile;
		}
		return r;
	}

	/// <summary>
	/// How the object's faction regards the other faction.
	/// </summary>

	public GameFaction.Reaction GetReaction (GameFaction other) { return GetReaction(other, null); }

	GameFaction.Reaction GetReaction (GameFaction other, Player player)
	{
		GameFaction fac = faction;
		GameFaction.Reaction r = GameFaction.GetReaction(fac, other);
		if (r == GameFaction.Reaction.Neutral && fac != null && player != null && fac.HostileListContains(player)) r = GameFaction.Reaction.Hostile;
		return r;
	}

	/// <summary>
	/// Whether the local player may use the object: close to it and on its side.
	/// </summary>

	public bool isInteractable { get { return !isDestroyed && isCloseToPlayer && reactionToPlayer == GameFaction.Reaction.Allied; } }

	/// <summary>
	/// Whether the object is working and has the power it needs.
	/// </summary>

	public virtual bool isActiveAndPowered { get { return isActive; } }

	/// <summary>
	/// Temperature of the air around the object, in Kelvin.
	/// </summary>

	public float externalTemperature { get { return Weather.temperature + 273.15f; } }

	/// <summary>
	/// Temperature of the air around the object over a whole day, in Kelvin: the middle of the world's temperature range.
	/// </summary>

	public float meanExternalTemperature
	{
		get
		{
			WorldGenerator wg = WorldGenerator.instance;
			if (wg == null) return 293.15f;
			Vector2 range = wg.temperatureRange;
			return (range.x + range.y) * 0.5f;
		}
	}

	/// <summary>
	/// Temperature inside the object, in Kelvin, which decides the volume of the gases it holds.
	/// </summary>

	public virtual float internalTemperature { get { return meanExternalTemperature; } }

	/// <summary>
	/// Second line of the HUD label shown above the object: its faction.
	/// </summary>

	public virtual string hudLabel1 { get { GameFaction fac = faction; return (fac != null) ? fac.visibleName : null; } }

	/// <summary>
	/// Append the object's details to its tooltip: its faction and its hull.
	/// </summary>

	public virtual void AppendTooltipText (StringBuilder sb)
	{
		GameFaction fac = faction;

		if (fac != null)
		{
			sb.EndLine();
			sb.Append(GameTools.HighlightText(fac.visibleName));
		}

		sb.EndLine();
		sb.AppendStatMinMaxPercent("(H)", currentHP, maxHP);
	}

	/// <summary>
	/// Fill the text of the object's tooltip: its details, the extra modifiers if given, and its description.
	/// </summary>

	public void FillTooltipText (StringBuilder sb, StatModifiers? extraMods = null)
	{
		AppendTooltipText(sb);
		if (extraMods.HasValue) extraMods.Value.AppendTooltipText(sb, "Extra Modifiers");

		if (!string.IsNullOrEmpty(tooltipKey))
		{
			if (sb.Length != 0) sb.Append("\n\n");
			sb.AppendFootnote(tooltipKey);
		}
	}

	/// <summary>
	/// Show or hide the object's tooltip.
	/// </summary>

	public virtual void OnTooltip (bool show)
	{
		if (show)
		{
			StringBuilder sb = new StringBuilder();
			FillTooltipText(sb);
			UIGameTooltip.Show(null, Color.white, tooltipTitle, null, sb.ToString(), null, false);
		}
		else UIGameTooltip.Hide();
	}

	/// <summary>
	/// Whether the object shows its name, bars and HUD text above it.
	/// </summary>

	protected virtual bool needsHUD { get { return true; } }

	/// <summary>
	/// The element above the object on the HUD, made from the "Faction Object HUD" prefab under the UI root when first needed.
	/// </summary>

	public UIFactionObjectHUD hud
	{
		get
		{
			if (mHUD == null && needsHUD)
			{
				if (mHudPrefab == null) mHudPrefab = UnityTools.LoadPrefab("Faction Object HUD");

				UIRoot root = (mHudPrefab != null) ? FindObjectOfType<UIRoot>() : null;

				if (root != null)
				{
					mHUD = root.gameObject.AddChild(mHudPrefab).GetComponent<UIFactionObjectHUD>();
					if (mHUD != null) mHUD.target = this;
				}
			}
			return mHUD;
		}
	}

	/// <summary>
	/// Show the text above the object for the duration (0 for the default), localized if asked.
	/// </summary>

	public void AddHUDText (string text, float duration = 0f, bool localize = false)
	{
		UIFactionObjectHUD h = hud;
		if (h != null) h.AddHUDText(localize ? Localization.Get(text) : text, duration);
	}

	/// <summary>
	/// Show the text above the object in the colour.
	/// </summary>

	public void AddHUDText (string text, Color color, float duration = 0f)
	{
		UIFactionObjectHUD h = hud;
		if (h != null) h.AddHUDText(text, color, duration);
	}

	/// <summary>
	/// Show the text above the object to everyone, or only to the player if one is given.
	/// </summary>

	public void SendHUDText (string text, float duration = 0f, bool localize = false, Player player = null)
	{
		if (player != null) tno.Send("OnHUDText", player, text, duration, localize);
		else tno.Send("OnHUDText", Target.All, text, duration, localize);
	}

	[RFC] protected void OnHUDText (string text, float duration, bool localize) { AddHUDText(text, duration, localize); }

	/// <summary>
	/// Damage the object by the amount (its resistances applied), or heal it by the amount of healing or by a negative amount.
	/// The object's owner applies it and tells the others. With 'force', invulnerability is ignored.
	/// </summary>

	public virtual void ApplyDamage (double amount, DamageResistance.DamageType type, FactionObject source = null, bool crit = false, bool force = false)
	{
		if (tno != null && tno.uid != 0 && !tno.isMine)
		{
			tno.Send("OnApplyDamage", tno.owner, amount, (int)type, (source != null) ? source.uid : 0UL, crit, force);
			return;
		}

		double change = -amount;

		if (type == DamageResistance.DamageType.Healing) change = amount;
		else if (amount > 0.0 && dr != null) change *= dr.GetMultiplier(type, crit);

		if (change < 0.0)
		{
			if (isDestroyed) return;
			OnAttacked(source, -change);
		}
		ChangeHP(change, (source != null) ? source.uid : 0UL);
	}

	[RFC] protected void OnApplyDamage (double amount, int type, ulong srcID, bool crit, bool force)
	{
		ApplyDamage(amount, (DamageResistance.DamageType)type, Find(srcID), crit, force);
	}

	/// <summary>
	/// The object is being attacked: its faction turns on the attacker.
	/// </summary>

	protected virtual void OnAttacked (FactionObject source, double damage)
	{
		if (source == null || source == this) return;
		GameFaction fac = faction;
		if (fac != null && GetReaction(source) != GameFaction.Reaction.Allied) fac.MakeHostile(source);
	}

	/// <summary>
	/// Add the hit points (remove them if negative) and tell everyone the new condition.
	/// </summary>

	protected void ChangeHP (double change, ulong srcID)
	{
		double max = maxHP;
		if (change == 0.0 || max <= 0.0) return;

		double before = mPercentHP * max;
		double after = MathD.Clamp(before + change, 0.0, max);
		if (after == before) return;

		if (onConditionChange != null)
		{
			onConditionChange(before, after, max, false);

			// A handler may have changed the hit points meanwhile (healing on the brink): the change applies to what it left
			double now = mPercentHP * max;
			if (now != before) after = MathD.Clamp(now + change, 0.0, max);
		}

		if (tno != null && tno.uid != 0) tno.Send("SetHP", Target.AllSaved, after / max, srcID);
		else SetHP(after / max, srcID);
	}

	/// <summary>
	/// The object's condition changed: it gets destroyed at 0 and repaired at 1.
	/// </summary>

	[RFC] protected void SetHP (double percent, ulong srcID)
	{
		double before = mPercentHP;
		mPercentHP = percent;

		if (percent <= 0.0 && before > 0.0) OnDestroyed(srcID);
		else if (percent >= 1.0 && before < 1.0) OnReachedMaxHP(srcID);
	}

	/// <summary>
	/// The object's hit points ran out; 'srcID' is the ID of what destroyed it.
	/// </summary>

	protected virtual void OnDestroyed (ulong srcID) { }

	/// <summary>
	/// The object was repaired to full condition; 'srcID' is the ID of what repaired it.
	/// </summary>

	protected virtual void OnReachedMaxHP (ulong srcID) { }
}

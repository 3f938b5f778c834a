using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// The faction object's faction, damage, temperatures, tooltip and HUD. (Kept apart from FactionObject.cs only until the
/// classes they use come into the build.)
/// </summary>

public partial class FactionObject
{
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
	[System.NonSerialized] static bool mHudLoaded = false;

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

	public GameFaction.Reaction GetReaction (FactionEntity other)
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
	/// Move the object to the faction (0 for none).
	/// </summary>

	public void SetFaction (uint factionID) { if (this.factionID != factionID) Set("faction", factionID); }

	/// <summary>
	/// Move the object to the faction (null for none).
	/// </summary>

	public void SetFaction (GameFaction fac) { SetFaction((fac != null) ? fac.uid : 0U); }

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
				if (!mHudLoaded)
				{
					mHudLoaded = true;
					mHudPrefab = UnityTools.LoadPrefab("Faction Object HUD");
				}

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

	/// <summary>
	/// Damage done by an entity that may not be a faction object (see the other ApplyDamage).
	/// </summary>

	public void ApplyDamage (double amount, DamageResistance.DamageType type, FactionEntity source, bool crit, bool force)
	{
		ApplyDamage(amount, type, source as FactionObject, crit, force);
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

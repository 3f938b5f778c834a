using UnityEngine;
using TNet;

/// <summary>
/// A building of an outpost: it belongs to the outpost in whose area it stands, shares its storage,
/// its temperature and its colours, and shows its options when right-clicked.
/// </summary>

public class OutpostObject : FactionObject
{
	[Tooltip("Whether hits on the sides and underside of this structure do far more damage than hits on its top")]
	public bool vulnerable = false;

	[Tooltip("Which of the faction's colour schemes the structure is painted with")]
	public ColorScheme.Type colorType = ColorScheme.Type.Structure;

	/// <summary>
	/// Outpost the object belongs to, found again whenever outposts come or go.
	/// </summary>

	[System.NonSerialized] protected FactionOutpost mOutpost;
	[System.NonSerialized] int mOutpostVersion = -1;
	[System.NonSerialized] float mRepairTime = 0f;

	/// <summary>
	/// Outpost in whose area this object stands, if any.
	/// </summary>

	public FactionOutpost outpost
	{
		get
		{
			if (mOutpostVersion != FactionOutpost.listVersion)
			{
				mOutpostVersion = FactionOutpost.listVersion;
				var op = FactionOutpost.Find(truePosition);

				if (op != mOutpost)
				{
					mOutpost = op;
					OnOutpostChanged();
				}
			}
			return mOutpost;
		}
	}

	/// <summary>
	/// Account ID of the player who built this object, 0 if it came with the world.
	/// </summary>

	public ulong creator { get { return Get<ulong>("creator"); } }

	/// <summary>
	/// Whether someone healed this object within the last few seconds.
	/// </summary>

	public bool isBeingRepaired { get { return mRepairTime > Time.time; } }

	/// <summary>
	/// Whether the player can repair this object: a damaged object of an allied faction.
	/// </summary>

	public virtual bool isRepairableByPlayer { get { return condition < 1f && reactionToPlayer == GameFaction.Reaction.Allied; } }

	/// <summary>
	/// Whether the player can change the colours of this object's outpost from it.
	/// </summary>

	[DoNotObfuscate] protected virtual bool canOpenColorPicker { get { return isInteractable && outpost != null && outpost.canBeManagedByPlayer; } }

	/// <summary>
	/// Open the colour picker for the outpost this object belongs to.
	/// </summary>

	[GameOption(900), Validator("canOpenColorPicker"), DoNotObfuscate]
	protected void ChangeColors ()
	{
		var picker = ColorPicker.instance;
		if (picker != null) picker.Show(outpost, colorType);
	}

	/// <summary>
	/// Whether the entity is within the specified distance of this object.
	/// </summary>

	public bool IsCloseTo (ControllableEntity ent, float distance)
	{
		return ent != null && (ent.truePosition - truePosition).sqrMagnitude < distance * distance;
	}

	/// <summary>
	/// Buildings wear their outpost's colours.
	/// </summary>

	public override ColorScheme GetColorScheme (ColorScheme.Type type)
	{
		var op = outpost;
		return (op != null) ? op.GetColorScheme(type) : base.GetColorScheme(type);
	}

	/// <summary>
	/// Healing marks the object as being repaired for a few seconds.
	/// </summary>

	public override void ApplyDamage (double amount, DamageResistance.DamageType type, FactionObject source = null, bool crit = false, bool force = false)
	{
		if (type == DamageResistance.DamageType.Healing) mRepairTime = Time.time + 3f;
		base.ApplyDamage(amount, type, source, crit, force);
	}

	/// <summary>
	/// Called every frame while the object is being dragged into place.
	/// </summary>

	public virtual void OnPlacementUpdate () { }

	/// <summary>
	/// The outpost this object belongs to has changed.
	/// </summary>

	protected virtual void OnOutpostChanged () { }

	/// <summary>
	/// A right-click shows the object's options, unless the player is fighting.
	/// </summary>

	protected virtual void OnClick ()
	{
		if (UICamera.currentTouchID == -2 && !MyPlayer.isInCombat) UIOptionsWindow.Show(gameObject);
	}

	/// <summary>
	/// The object starts with the data it was created with.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		if (tno != null) OnSetData(tno.dataNode);
	}
}

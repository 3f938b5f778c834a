using TNet;

/// <summary>
/// A skill that stays in effect once activated: for its "duration" in seconds, or until it is turned off again if it is a toggle.
/// Its cooldown starts when it is activated. Vehicles the AI drives activate their skills as the skill's "ai" setting says.
/// </summary>

public class ActiveSkill : Skill
{
	/// <summary>
	/// When the AI activates the skill: never, or in combat while the vehicle's weapons can use it.
	/// </summary>

	public enum AI
	{
		None,
		Weapon,
	}

	[System.NonSerialized] bool mActive = false;

	/// <summary>
	/// Whether the skill stays on until it is turned off again.
	/// </summary>

	public bool isToggle { get { return Get<bool>("toggle"); } }

	/// <summary>
	/// When the AI activates the skill.
	/// </summary>

	public AI ai { get { return Get("ai", AI.None); } }

	/// <summary>
	/// Whether the skill is in effect.
	/// </summary>

	public override bool isActive { get { return mActive; } }

	/// <summary>
	/// Whether the skill should still be in effect: it was activated and its time has not run out.
	/// </summary>

	public virtual bool shouldBeActive { get { return mActive && (record.expire == 0 || record.expire > TNManager.serverTime); } }

	/// <summary>
	/// Whether the skill works on the part. By default, on the parts that give the skill.
	/// </summary>

	public virtual bool Affects (VehiclePart part, bool needsAmmo = true) { return part != null && part.HasSkill(name); }

	/// <summary>
	/// Activate the skill, unless it is in effect already.
	/// </summary>

	public override void Activate () { if (!mActive) base.Activate(); }

	/// <summary>
	/// Stop the skill's effect.
	/// </summary>

	public void Deactivate ()
	{
		if (!mActive) return;
		mActive = false;
		record.expire = 0;
		OnDeactivate();
	}

	/// <summary>
	/// A skill in effect offers to stop it.
	/// </summary>

	public override void AddMenuOptions (UIPopupList popup)
	{
		if (mActive) popup.AddItem(Localization.Get("Deactivate"), Deactivate);
		else base.AddMenuOptions(popup);
	}

	/// <summary>
	/// The skill is now in effect.
	/// </summary>

	protected override void OnActivate ()
	{
		mActive = true;
		record.expire = isToggle ? 0 : TNManager.serverTime + (long)(Get("duration", 0f) * 1000f);
	}

	/// <summary>
	/// The skill is no longer in effect.
	/// </summary>

	protected virtual void OnDeactivate () { }

	/// <summary>
	/// The skill stops once it should no longer be active; the AI uses it in combat.
	/// </summary>

	protected override void OnUpdate (float delta)
	{
		if (mActive && !shouldBeActive) Deactivate();
		else if (!mActive && ai != AI.None && isMine && mVehicle.isAIControlled && mVehicle.isInCombat && canUse) Activate();
	}
}

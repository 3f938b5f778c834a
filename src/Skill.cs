using UnityEngine;
using System;
using System.Text;
using TNet;

/// <summary>
/// Skills are abilities a vehicle gets from its parts (VehiclePart.skills), shown on the skill bar.
/// The skills themselves are templates loaded from the "Skills" configuration, as buffs are from "Buffs".
/// A plain skill does its work when activated and then waits out its cooldown.
/// </summary>

public class Skill
{
	/// <summary>
	/// Skill's timing, in server time (milliseconds): when its activity ends and when it can be used again. 0 means not set.
	/// </summary>

	public struct Record
	{
		public long expire;
		public long cooldown;
	}

	/// <summary>
	/// Skill's name, the key of its configuration.
	/// </summary>

	[NonSerialized] public string name;

	/// <summary>
	/// Skill's timing.
	/// </summary>

	[NonSerialized] public Record record;

	[NonSerialized] protected ControllableEntity mVehicle;
	[NonSerialized] protected DataNode mData;

	/// <summary>
	/// Vehicle the skill belongs to.
	/// </summary>

	public ControllableEntity vehicle { get { return mVehicle; } }

	/// <summary>
	/// Returns 'true' if this skill is using the local player's entity.
	/// </summary>

	public bool isMine { get { return mVehicle && mVehicle.isMine; } }

	/// <summary>
	/// Visible name for the skill.
	/// </summary>

	public string visibleName { get { return Localization.Get(Get("title", name)); } }

	/// <summary>
	/// Cooldown after each use, in seconds.
	/// </summary>

	public float cooldown { get { return Get("cooldown", 0f); } }

	/// <summary>
	/// Seconds left before the skill can be used again.
	/// </summary>

	public float remainingCooldown { get { long left = record.cooldown - TNManager.serverTime; return (left > 0) ? left * 0.001f : 0f; } }

	/// <summary>
	/// Whether the skill is used when its button is pressed (and, for active skills, stops when released) rather than clicked.
	/// </summary>

	public bool reactToPress { get { return Get<bool>("press"); } }

	/// <summary>
	/// Whether the skill is in effect. A plain skill acts at once, so it never is.
	/// </summary>

	public virtual bool isActive { get { return false; } }

	/// <summary>
	/// Whether the vehicle can have the skill on its skill bar right now.
	/// </summary>

	public virtual bool isAvailable { get { return true; } }

	/// <summary>
	/// Whether the skill can be used now: it is available and its cooldown has ended.
	/// </summary>

	public virtual bool canUse { get { return mVehicle != null && isAvailable && remainingCooldown == 0f; } }

	/// <summary>
	/// Get the Hierarchy for the skill.
	/// </summary>

	public DataNode Get (string key) { return (mData != null) ? mData.GetChild(key, false) : null; }

	/// <summary>
	/// Get the value of the specified key.
	/// </summary>

	public T Get<T> (string key) { return (mData != null) ? mData.GetChild<T>(key) : default(T); }

	/// <summary>
	/// Get the value of the specified key, or the default value if there is no data.
	/// </summary>

	public T Get<T> (string key, T defaultValue) { return (mData != null) ? mData.GetChild<T>(key, defaultValue) : defaultValue; }

	/// <summary>
	/// Human-readable yet unformatted string (no tags).
	/// </summary>

	public virtual string tooltipText
	{
		get
		{
			var sb = new StringBuilder();
			sb.Append(Localization.Get(Get("title", name) + "Info"));
			OnFillTooltipText(sb);

			if (cooldown > 0f) StatModifiers.AppendValue(sb, "cooldownStat", cooldown.ToString("N1"), "(T)");
			return sb.ToString();
		}
	}

	/// <summary>
	/// Create a new skill by name from the "Skills" configuration; its type is the entry's value, or its name.
	/// </summary>

	static public Skill Create (string skillName)
	{
		DataNode config = Game.GetConfig("Skills", false);
		DataNode data = (config != null) ? config.GetChild(skillName, false) : null;
		if (data == null) return null;

		string skillType = data.Get<string>(skillName);
		Type type = UnityTools.GetType(skillType);

		if (type == null || !typeof(Skill).IsAssignableFrom(type))
		{
			Debug.LogWarning("Unable to add skill '" + skillType + "'");
			return null;
		}

		Skill s = type.Create() as Skill;
		s.name = skillName;
		s.mData = data;
		return s;
	}

	/// <summary>
	/// The skill now belongs to the vehicle.
	/// </summary>

	public virtual void Start (ControllableEntity v) { mVehicle = v; }

	/// <summary>
	/// Use the skill, if it can be used: it acts and its cooldown starts.
	/// </summary>

	public virtual void Activate ()
	{
		if (!canUse) return;
		record.cooldown = TNManager.serverTime + (long)(cooldown * 1000f);
		OnActivate();
	}

	/// <summary>
	/// Add the skill's own choices to its context menu.
	/// </summary>

	public virtual void AddMenuOptions (UIPopupList popup)
	{
		if (canUse) popup.AddItem(Localization.Get("Activate"), Activate);
	}

	/// <summary>
	/// Let the skill know that some time has passed (called by the vehicle).
	/// </summary>

	public void Update (float delta) { OnUpdate(delta); }

	/// <summary>
	/// The skill has been used.
	/// </summary>

	protected virtual void OnActivate () { }

	/// <summary>
	/// Time has passed.
	/// </summary>

	protected virtual void OnUpdate (float delta) { }

	/// <summary>
	/// Fill the tooltip text.
	/// </summary>

	protected virtual void OnFillTooltipText (StringBuilder sb) { }
}

/*
 * Reads its Stats modifiers at Start, and both activating and deactivating call
 * vehicle.UpdateStats so the vehicle's stats are refreshed; the tooltip lists those modifiers.
 */
using System.Text;

/// <summary>
/// Modifies attack or defense of the vehicle.
/// </summary>

public class SkillStatModifier : ActiveSkill
{
	[System.NonSerialized] public StatModifiers stats;

	public override void Start (ControllableEntity v)
	{
		base.Start(v);
		stats.Deserialize(Get("Stats"));
	}

	protected override void OnActivate ()	{ base.OnActivate();		vehicle.UpdateStats(); }
	protected override void OnDeactivate ()	{ base.OnDeactivate();	vehicle.UpdateStats(); }

	protected override void OnFillTooltipText (StringBuilder sb)
	{
		stats.AppendTooltipText(sb, "Modifiers");
	}
}

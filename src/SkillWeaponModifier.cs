using System.Text;
using UnityEngine;

/// <summary>
/// Modifies vehicle weapon fire speed attack or spray.
/// </summary>

public class SkillWeaponModifier : ActiveSkill
{
	[System.NonSerialized] public StatModifiers stats;
	[System.NonSerialized] public string[] affects;
	[System.NonSerialized] protected bool mHasWeapon;

	/// <summary>
	/// True if any attached weapon matches, even without ammo, so the skill can show while
	/// unusable.
	/// </summary>
	public override bool isAvailable
	{
		get
		{
			var aps = vehicle.attachmentPoints;
			if (aps == null) return false;

			for (int i = aps.Length; i > 0; )
			{
				var vap = aps[--i];
				if (Affects(vap.functionalPart, false)) return true;
			}
			return false;
		}
	}

	public override bool canUse
	{
		get
		{
			if (!base.canUse) return false;

			// Only weapon skills need a matching turret that still has ammo and is either powered
			// or toggleable.
			if (ai == AI.Weapon)
			{
				var aps = vehicle.attachmentPoints;
				if (aps == null) return false;

				for (int i = aps.Length; i > 0; )
				{
					var vap = aps[--i];
					if (Affects(vap.functionalPart, true))
					{
						// Is the weapon turned on or does it have a toggleable ability?
						if (isToggle || vap.functionalPart.isActivePoweredAndFunctional)
							return true;
					}
				}
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Whether this skill has a valid weapon to use. Different from "isAvailable" in that it also requires ammo.
	/// </summary>

	public bool hasValidWeapon
	{
		get
		{
			var aps = vehicle.attachmentPoints;
			if (aps == null) return false;

			for (int i = aps.Length; i > 0; )
			{
				var vap = aps[--i];
				if (Affects(vap.functionalPart, true)) return true;
			}
			return false;
		}
	}

	public override void Start (ControllableEntity v)
	{
		base.Start(v);
		affects = Get<string[]>("affects");
		stats.Deserialize(Get("Stats"));
	}

	/// <summary>
	/// A part qualifies if it is a turret that carries this skill by name or whose type is in the
	/// affects list. With needsAmmo, an empty turret never qualifies.
	/// </summary>
	public override bool Affects (VehiclePart part, bool needsAmmo = true)
	{
		var w = part as VehicleWeaponTurret;
		if (!w) return false;
		// A skill named on the part matches regardless of the affects list.
		if (part.HasSkill(name)) return !needsAmmo || w.hasAmmo;

		if (affects != null)
		{
			for (int i = 0, imax = affects.Length; i < imax; ++i)
			{
				if (w.type == affects[i])
				{
					if (!needsAmmo || w.hasAmmo) return true;
				}
			}
		}
		return false;
	}

	protected override void OnFillTooltipText (StringBuilder sb)
	{
		stats.AppendTooltipText(sb, "Modifiers");
	}
}

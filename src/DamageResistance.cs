/*
 * Holds per-damage-type modifiers, where a negative modifier is a resistance and a positive one a
 * vulnerability. GetMultiplier turns the matching entry into a damage scale, Append merges
 * modifiers into the list by type, and tooltipText renders the non-zero entries plus any crit
 * multiplier as localized text.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Damage resistance settings.
/// </summary>

public class DamageResistance : MonoBehaviour
{
	[TNet.DoNotObfuscate]
	public enum DamageType
	{
		None,
		Healing,
		Kinetic,
		Thermal,
		Explosive,
		Electric,
		Radiation,
		Power,
		Raw,
	}

	[System.Serializable]
	public class Entry
	{
		public DamageType type;
		public float modifier;
	}

	[Tooltip("Damage resistance and vulnerabilities")]
	public List<Entry> entries;

	[Tooltip("Damage inflicted on a critical hit. Be mindful with this. Critical hits are for disabling components, not dealing extra damage.")]
	public float critMultiplier = 1f;

	/// <summary>
	/// Text displayed in the item tooltip.
	/// </summary>

	public string tooltipText
	{
		get
		{
			string s = null;

			if (critMultiplier != 1f)
			{
				s = Localization.Format("critMultiplier", GameTools.HighlightText((critMultiplier * 100f).ToString("N0") + "%"));
			}

			if (entries != null)
			{
				for (int i = 0, imax = entries.Count; i < imax; ++i)
				{
					Entry ent = entries[i];

					// Zero modifiers add no line; a resistance shows as a positive percentage, so
					// -0.3 reads as 30%.
					if (ent.modifier < 0.0f)
					{
						if (!string.IsNullOrEmpty(s)) s += "\n";
						s += Localization.Format("resistanceStat", GameTools.HighlightText((ent.modifier * -100f).ToString("N0") + "%"),
							GameTools.HighlightText(Localization.Get("dmg" + ent.type)), GameTools.HighlightText(Localization.Get("resistance"), "00cc00"));
					}
					else if (ent.modifier > 0.0f)
					{
						if (!string.IsNullOrEmpty(s)) s += "\n";
						s += Localization.Format("resistanceStat", GameTools.HighlightText((ent.modifier * 100f).ToString("N0") + "%"),
							GameTools.HighlightText(Localization.Get("dmg" + ent.type)), GameTools.HighlightText(Localization.Get("vulnerability"), "ee5500"));
					}
				}
			}
			// Null when critMultiplier is 1 and no entry is non-zero.
			return s;
		}
	}

	/// <summary>
	/// Get the required damage modifier for the specified damage type.
	/// </summary>

	public float GetMultiplier (DamageType type, bool crit = false)
	{
		// These types skip the table and crit scaling, so they return 1 even on a crit.
		if (type == DamageType.Healing || type == DamageType.Raw || type == DamageType.Power) return 1f;

		if (entries != null)
		{
			for (int i = 0, imax = entries.Count; i < imax; ++i)
			{
				Entry ent = entries[i];

				if (ent.type == type)
				{
					// Modifier -0.25 gives 0.75, while -1.5 gives -0.5, which is clamped to 0 so
					// resistance never turns damage negative. Only the first entry of a type
					// counts.
					float mult = ent.modifier + 1f;
					if (mult < 0f) mult = 0f;
					return crit ? mult * critMultiplier : mult;
				}
			}
		}
		// With no entry for the type, a crit still scales by critMultiplier.
		return crit ? critMultiplier : 1f;
	}

	/// <summary>
	/// Clear all resistance / vulnerabilities.
	/// </summary>

	public void Clear () { if (entries != null) entries.Clear(); }

	/// <summary>
	/// Append damage resistance / vulnerability information.
	/// </summary>

	public void Append (DamageType type, float modifier)
	{
		if (entries == null) entries = new List<Entry>();

		for (int i = 0, imax = entries.Count; i < imax; ++i)
		{
			Entry ent = entries[i];

			if (ent.type == type)
			{
				// Summing into the existing entry keeps one entry per type; +0.2 then -0.5 leaves
				// -0.3.
				ent.modifier += modifier;
				return;
			}
		}
		Entry ent2 = new Entry();
		ent2.type = type;
		ent2.modifier = modifier;
		entries.Add(ent2);
	}

	/// <summary>
	/// Append damage resistance from another resistance table.
	/// </summary>

	public void Append (DamageResistance res, float multiplier)
	{
		if (res != null && res.entries != null)
		{
			foreach (Entry ent in res.entries)
			{
				// Each source modifier is scaled first, so 0.4 with multiplier 0.5 adds 0.2.
				Append(ent.type, ent.modifier * multiplier);
			}
		}
	}
}

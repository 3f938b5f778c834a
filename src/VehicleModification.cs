/*
 * Holds stat modifiers and guidance flags for a vehicle part, and adds a pilot computer line to
 * tooltips. OnValidate moves the legacy serialized fields into data: each old value is copied only
 * when it is nonzero and its new counterpart is still zero, then cleared and marked dirty. A
 * weaponCost of 3 with data.resCost 0 thus becomes resCost 3 and weaponCost 0, while a nonzero
 * resCost keeps the old value where it is.
 */
using UnityEngine;
using System.Text;
using TNet;

/// <summary>
/// Vehicle component that modifies the base stats.
/// </summary>

public class VehicleModification : MonoBehaviour
{
	public enum StatEffect
	{
		SplitByType,
		SplitByWeapon,
		NotSplit,
	}

	// Old variables
	[HideInInspector, System.Obsolete, SerializeField] float weaponDamage, weaponsRange, weaponCost, powerUsage, extractionSpeed,
		hullPercent, hullRegen, shieldPercent, shieldRegenPercent, unitScanRange, resourceScanRange, resourceIdentifyRange, stealth;

	/// <summary>
	/// Receives the legacy values in OnValidate; it is the only place the migrated stats end up.
	/// </summary>
	public StatModifiers data;

	[Tooltip("Weapon guidance: velocity compensation, target tracking for missiles, etc. Also required for the AI to use skills.")]
	public bool combatComputer;

	[Tooltip("Aircraft guidance: Land here, pick me up, scout target, pick up loot")]
	public bool pilotComputer;

	public StatEffect statEffect;

	/// <summary>
	/// Add a line describing the modifications.
	/// </summary>

	public void FillTooltipText (StringBuilder sb)
	{
		// The pilot computer line is only added when this object carries no ControllableEntity;
		// otherwise nothing is appended.
		if (GetComponent<ControllableEntity>() == null)
		{
			if (pilotComputer)
			{
				// A blank line separates this entry from text already in the builder.
				if (sb.Length > 0) sb.Append("\n\n");
				GameTools.AppendLocalized(sb, "pilotComputer");
			}
		}
	}

	protected void OnValidate ()
	{
		// Migration is per field, so a partly migrated object converts only the fields whose new
		// values are still zero.
		if (weaponDamage != 0f && data.weaponDamage == 0f)
		{
			data.weaponDamage = weaponDamage;
			weaponDamage = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (weaponsRange != 0f && data.weaponsRange == 0f)
		{
			data.weaponsRange = weaponsRange;
			weaponsRange = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		// weaponCost moves to resCost, the one field whose new name differs from the old.
		if (weaponCost != 0f && data.resCost == 0f)
		{
			data.resCost = weaponCost;
			weaponCost = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (powerUsage != 0f && data.powerUsage == 0f)
		{
			data.powerUsage = powerUsage;
			powerUsage = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (extractionSpeed != 0f && data.extractionSpeed == 0f)
		{
			data.extractionSpeed = extractionSpeed;
			extractionSpeed = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (hullPercent != 0f && data.hullPercent == 0f)
		{
			data.hullPercent = hullPercent;
			hullPercent = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (hullRegen != 0f && data.hullRegen == 0f)
		{
			data.hullRegen = hullRegen;
			hullRegen = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (shieldPercent != 0f && data.shieldPercent == 0f)
		{
			data.shieldPercent = shieldPercent;
			shieldPercent = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (shieldRegenPercent != 0f && data.shieldRegenPercent == 0f)
		{
			data.shieldRegenPercent = shieldRegenPercent;
			shieldRegenPercent = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (unitScanRange != 0f && data.unitScanRange == 0f)
		{
			data.unitScanRange = unitScanRange;
			unitScanRange = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (resourceScanRange != 0f && data.resourceScanRange == 0f)
		{
			data.resourceScanRange = resourceScanRange;
			resourceScanRange = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		if (resourceIdentifyRange != 0f && data.resourceIdentifyRange == 0f)
		{
			data.resourceIdentifyRange = resourceIdentifyRange;
			resourceIdentifyRange = 0f;
			NGUITools.SetDirty(this, "last change");
		}

		// The old stealth value maps onto threat with the same magnitude and the opposite sign.
		if (stealth != 0f && data.threat == 0f)
		{
			// A stealth of 0.2 becomes a threat of -0.2.
			data.threat = -stealth;
			stealth = 0f;
			NGUITools.SetDirty(this, "last change");
		}
	}
}

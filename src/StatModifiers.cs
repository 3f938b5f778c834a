/*
 * Holds one set of percentage-style stat modifiers for a vehicle part or item, and provides
 * everything needed to create, combine, store and display them. CreateRandom rolls stats according
 * to the part type. Each roll adds 1 to a counter, and the counters are then scaled by baseStat.
 * Levels beyond the part's heroic cap go through ImproveQuality and AddHeroicStat, and
 * CalculateLevel turns the values back into a roll count. The operators combine a part's own
 * modifiers with an item's. A struct can be stored as a versioned binary record or as a DataNode
 * whose keys are left out when zero. The Append* helpers render non-zero stats as localized
 * tooltip lines.
 */
using UnityEngine;
using System.Text;
using System.IO;
using TNet;

/// <summary>
/// Generic modifier of various kinds. Allows parts with modifiers to determine how their performance is modified,
/// as well as provide various bonuses to cargo bays.
/// </summary>

[System.Serializable]
public struct StatModifiers : IDataNodeSerializable, IBinarySerializable
{
	/// <summary>
	/// Each field must be handled in GetHashCode, in the three operators, in both serializer pairs
	/// and, where it should show, in AppendTooltipText. A field added to only some of these is
	/// silently dropped from sums, saves or tooltips.
	/// </summary>
	[Header("Extra-Powerful Stats")]

	[Range(-0.5f, 2f), Tooltip("Multiplier that affects all damage dealt. Applied AFTER all damage calculations, making it extremely powerful. Be careful with this stat.")]
	public float baseDamage;
	[Range(-0.5f, 4f), Tooltip("Multiplier that affects hull after all other stats.")]
	public float baseHull;
	[Range(-0.5f, 4f), Tooltip("Multiplier that affects shields after all other stats.")]
	public float baseShields;
	/// <summary>
	/// ImproveQuality resets this to 0 after every non-heroic step, and CreateRandom never rolls
	/// it. Random items only carry it if something else sets it.
	/// </summary>
	[Range(-0.5f, 2f), Tooltip("Global damage taken. 0.2 would mean 20% less damage taken. Affects all damage, so be careful with this stat.")]
	public float damageResistance;
	[Range(-1f, 2f), Tooltip("Threat generation. 0.5 = 50% increase in generated threat. -0.5 = 50% reduction.")]
	public float threat;

	[Header("Armor Stats")]
	[Range(-0.5f, 4f), Tooltip("Hull HP increase (percentage)")]
	public float hullPercent;
	[Range(0f, 0.05f), Tooltip("Amount of health repaired per second (works in combat, but the resource requirements still apply)")]
	public float hullRegen;
	[Range(-0.5f, 4f), Tooltip("Shield HP increase (percentage)")]
	public float shieldPercent;
	[Range(0f, 0.25f), Tooltip("Amount of shields regenerated per unit of power. 0.1 means 10% more shield HP restored per unit of power.")]
	public float shieldRegenPercent;

	[Header("Weapon Stats")]
	[Range(-0.5f, 2f), Tooltip("0.2 means 20% more damage")]
	public float weaponDamage;
	[Range(-0.5f, 1f), Tooltip("What effect the modification has on weapon range")]
	public float weaponsRange;
	[Range(-0.5f, 1f), Tooltip("Weapon accuracy depends on the weapon. If a weapon has 70% base accuracy, 0.1 (10%) precision would add (1-0.7)*0.1=3%.")]
	public float weaponAccuracy;
	[Range(-0.5f, 1f), Tooltip("Weapon focus improves the damage reduction based on distance. If a weapon has 80% damage loss, 0.1 (10%) focus would reduce the loss by (1-0.8)*0.1 = 8%")]
	public float weaponFocus;
	[Range(-0.5f, 2f), Tooltip("Weapon critical chance, added directly to the weapon. This is multiplicative, not adaditive. Base 20% weapon crit +50% = 30% total crit.")]
	public float weaponCrit;
	[Range(-0.5f, 2f), Tooltip("Affects charging and recharging times of weapons. 0.05 means 5% faster charge and recharge time. As such, it doesn't affect lasers.")]
	public float weaponSpeed;

	[Header("Common Stats")]
	[Range(-0.5f, 2f), Tooltip("0.2 means 20% more power will be consumed by all actions")]
	public float powerUsage;
	[Range(-0.5f, 2f), Tooltip("0.2 means 20% more resources used by all actions (except building)")]
	public float resCost;
	[Range(-0.5f, 2f), Tooltip("0.2 means 20% more resources extracted per tick")]
	public float extractionSpeed;
	[Range(-0.5f, 2f), Tooltip("Increase in ideal mass supported by the vehicle's suspension or turbines. 0.2 means 20% more mass supported.")]
	public float idealMassPercent;

	[Range(-0.5f, 2f), Tooltip("Suspension hydraulic strength affects jumping height. 0.05 means 5% greater hydraulic strength.")]
	public float hydraulics;
	[Range(-0.5f, 2f), Tooltip("Modifier affecting torque applied by the engine. 0.05 means 5% greater torque. This also affects the suspension turning torque.")]
	public float torque;
	[Range(-0.5f, 2f), Tooltip("Maximum movement velocity. 0.05 means 5% higher max speed.")]
	public float maxVelocity;
	[Range(-0.5f, 2f), Tooltip("Multiplier that affects wheel friction")]
	public float friction;
	[Range(0f, 1f), Tooltip("Chance that missiles will go through point defense clouds")]
	public float missileGuidance;

	[Header("Scanner Stats")]
	[Tooltip("Extra unit detection range")]
	public float unitScanRange;
	[Tooltip("Extra resource detection range")]
	public float resourceScanRange;
	[Tooltip("Extra resource identification range")]
	public float resourceIdentifyRange;

	/// <summary>
	/// Size of one rolled step. CreateRandom multiplies roll counts by it, AddHeroicStat adds it
	/// per heroic level, and CalculateTier divides by it. Changing it rescales all three
	/// consistently.
	/// </summary>
	const float baseStat = 0.05f;

	/// <summary>
	/// Adds each non-zero field plus a fixed offset for that field, so that the same values in
	/// different fields give different sums. For example, weaponDamage 0.1 alone gives 0.1, while
	/// weaponsRange 0.1 alone gives 10.1. When every field is zero, it returns 0, which
	/// AppendTooltipText uses to skip empty modifiers.
	/// </summary>
	public override int GetHashCode ()
	{
		float val = 0f;

		if (weaponDamage != 0f) val += weaponDamage;
		if (weaponsRange != 0f) val += 10f + weaponsRange;
		if (resCost != 0f) val += 20f + resCost;
		if (powerUsage != 0f) val += 30f + powerUsage;
		if (extractionSpeed != 0f) val += 40f + extractionSpeed;
		if (hullPercent != 0f) val += 50f + hullPercent;
		if (hullRegen != 0f) val += 60f + hullRegen;
		if (shieldPercent != 0f) val += 70f + shieldPercent;
		if (shieldRegenPercent != 0f) val += 80f + shieldRegenPercent;
		if (unitScanRange != 0f) val += 1000f + unitScanRange;
		if (resourceScanRange != 0f) val += 2000f + resourceScanRange;
		if (resourceIdentifyRange != 0f) val += 3000f + resourceIdentifyRange;
		if (threat != 0f) val += 90f + threat;
		if (idealMassPercent != 0f) val += 100f + idealMassPercent;
		if (weaponAccuracy != 0f) val += 110f + weaponAccuracy;
		if (weaponFocus != 0f) val += 120f + weaponFocus;
		if (weaponCrit != 0f) val += 130f + weaponCrit;
		if (weaponSpeed != 0f) val += 140f + weaponSpeed;
		if (hydraulics != 0f) val += 150f + hydraulics;
		if (torque != 0f) val += 160f + torque;
		if (maxVelocity != 0f) val += 170f + maxVelocity;
		if (friction != 0f) val += 180f + friction;
		if (damageResistance != 0f) val += 190f + damageResistance;
		if (missileGuidance != 0f) val += 200f + missileGuidance;
		if (baseDamage != 0f) val += 210f + baseDamage;
		if (baseHull != 0f) val += 220f + baseHull;
		if (baseShields != 0f) val += 230f + baseShields;
		return (val == 0f) ? 0 : val.GetHashCode();
	}

	/// <summary>
	/// Both operands arrive as struct copies, so changing a here cannot affect the caller's value.
	/// The result is a new field-by-field sum.
	/// </summary>
	public static StatModifiers operator + (StatModifiers a, StatModifiers b)
	{
		a.weaponDamage += b.weaponDamage;
		a.weaponsRange += b.weaponsRange;
		a.resCost += b.resCost;
		a.powerUsage += b.powerUsage;
		a.extractionSpeed += b.extractionSpeed;
		a.hullPercent += b.hullPercent;
		a.hullRegen += b.hullRegen;
		a.shieldPercent += b.shieldPercent;
		a.shieldRegenPercent += b.shieldRegenPercent;
		a.unitScanRange += b.unitScanRange;
		a.resourceScanRange += b.resourceScanRange;
		a.resourceIdentifyRange += b.resourceIdentifyRange;
		a.threat += b.threat;
		a.idealMassPercent += b.idealMassPercent;
		a.weaponAccuracy += b.weaponAccuracy;
		a.weaponFocus += b.weaponFocus;
		a.weaponCrit += b.weaponCrit;
		a.weaponSpeed += b.weaponSpeed;
		a.hydraulics += b.hydraulics;
		a.torque += b.torque;
		a.maxVelocity += b.maxVelocity;
		a.friction += b.friction;
		a.damageResistance += b.damageResistance;
		a.missileGuidance += b.missileGuidance;
		a.baseDamage += b.baseDamage;
		a.baseHull += b.baseHull;
		a.baseShields += b.baseShields;
		return a;
	}

	/// <summary>
	/// Field-by-field difference. Like +, it works on the copy of a and leaves the caller's value
	/// untouched.
	/// </summary>
	public static StatModifiers operator - (StatModifiers a, StatModifiers b)
	{
		a.weaponDamage -= b.weaponDamage;
		a.weaponsRange -= b.weaponsRange;
		a.resCost -= b.resCost;
		a.powerUsage -= b.powerUsage;
		a.extractionSpeed -= b.extractionSpeed;
		a.hullPercent -= b.hullPercent;
		a.hullRegen -= b.hullRegen;
		a.shieldPercent -= b.shieldPercent;
		a.shieldRegenPercent -= b.shieldRegenPercent;
		a.unitScanRange -= b.unitScanRange;
		a.resourceScanRange -= b.resourceScanRange;
		a.resourceIdentifyRange -= b.resourceIdentifyRange;
		a.threat -= b.threat;
		a.idealMassPercent -= b.idealMassPercent;
		a.weaponAccuracy -= b.weaponAccuracy;
		a.weaponFocus -= b.weaponFocus;
		a.weaponCrit -= b.weaponCrit;
		a.weaponSpeed -= b.weaponSpeed;
		a.hydraulics -= b.hydraulics;
		a.torque -= b.torque;
		a.maxVelocity -= b.maxVelocity;
		a.friction -= b.friction;
		a.damageResistance -= b.damageResistance;
		a.missileGuidance -= b.missileGuidance;
		a.baseDamage -= b.baseDamage;
		a.baseHull -= b.baseHull;
		a.baseShields -= b.baseShields;
		return a;
	}

	/// <summary>
	/// Scales every field, including the scan ranges that are stored in game units. CreateRandom
	/// applies it through the *= form.
	/// </summary>
	public static StatModifiers operator * (StatModifiers a, float b)
	{
		a.weaponDamage *= b;
		a.weaponsRange *= b;
		a.resCost *= b;
		a.powerUsage *= b;
		a.extractionSpeed *= b;
		a.hullPercent *= b;
		a.hullRegen *= b;
		a.shieldPercent *= b;
		a.shieldRegenPercent *= b;
		a.unitScanRange *= b;
		a.resourceScanRange *= b;
		a.resourceIdentifyRange *= b;
		a.threat *= b;
		a.idealMassPercent *= b;
		a.weaponAccuracy *= b;
		a.weaponFocus *= b;
		a.weaponCrit *= b;
		a.weaponSpeed *= b;
		a.hydraulics *= b;
		a.torque *= b;
		a.maxVelocity *= b;
		a.friction *= b;
		a.damageResistance *= b;
		a.missileGuidance *= b;
		a.baseDamage *= b;
		a.baseHull *= b;
		a.baseShields *= b;
		return a;
	}

	/// <summary>
	/// Writes the format version byte and then the 27 floats in a fixed order. Deserialize reads
	/// the same order and uses the version byte to know how many trailing fields exist. New fields
	/// have to be appended at the end, with the byte raised to match.
	/// </summary>
	public void Serialize (BinaryWriter writer)
	{
		writer.Write((byte)8);
		writer.Write(weaponDamage);
		writer.Write(weaponsRange);
		writer.Write(resCost);
		writer.Write(powerUsage);
		writer.Write(extractionSpeed);
		writer.Write(hullPercent);
		writer.Write(hullRegen);
		writer.Write(shieldPercent);
		writer.Write(shieldRegenPercent);
		writer.Write(unitScanRange);
		writer.Write(resourceScanRange);
		writer.Write(resourceIdentifyRange);
		writer.Write(threat);
		writer.Write(idealMassPercent);
		writer.Write(weaponAccuracy);
		writer.Write(weaponFocus);
		writer.Write(weaponCrit);
		writer.Write(weaponSpeed);
		writer.Write(hydraulics);
		writer.Write(torque);
		writer.Write(maxVelocity);
		writer.Write(friction);
		writer.Write(damageResistance);
		writer.Write(missileGuidance);
		writer.Write(baseDamage);
		writer.Write(baseHull);
		writer.Write(baseShields);
	}

	/// <summary>
	/// Reads the fields every version has, then reads the later fields only if the stored version
	/// is high enough. For example, a version-5 record stops after damageResistance. Fields that
	/// are not read keep whatever value this struct already held; they are not reset to zero.
	/// </summary>
	public void Deserialize (BinaryReader reader)
	{
		int ver = reader.ReadByte();

		weaponDamage = reader.ReadSingle();
		weaponsRange = reader.ReadSingle();
		resCost = reader.ReadSingle();
		powerUsage = reader.ReadSingle();
		extractionSpeed = reader.ReadSingle();
		hullPercent = reader.ReadSingle();
		hullRegen = reader.ReadSingle();
		shieldPercent = reader.ReadSingle();
		shieldRegenPercent = reader.ReadSingle();
		unitScanRange = reader.ReadSingle();
		resourceScanRange = reader.ReadSingle();
		resourceIdentifyRange = reader.ReadSingle();
		threat = reader.ReadSingle();

		if (ver > 1) idealMassPercent = reader.ReadSingle();
		if (ver > 2)
		{
			weaponAccuracy = reader.ReadSingle();
			weaponFocus = reader.ReadSingle();
			weaponCrit = reader.ReadSingle();
			weaponSpeed = reader.ReadSingle();
			hydraulics = reader.ReadSingle();
			torque = reader.ReadSingle();
			maxVelocity = reader.ReadSingle();
		}
		if (ver > 3) friction = reader.ReadSingle();
		if (ver > 4) damageResistance = reader.ReadSingle();
		if (ver > 5) missileGuidance = reader.ReadSingle();
		if (ver > 6) baseDamage = reader.ReadSingle();
		if (ver > 7)
		{
			baseHull = reader.ReadSingle();
			baseShields = reader.ReadSingle();
		}
		
		// Temporary, to fix DR modes created
		if (damageResistance == threat && damageResistance != 0f) damageResistance = 0f;
	}

	/// <summary>
	/// Writes only non-zero fields as two-letter child keys, so an all-zero struct adds nothing to
	/// the node. The keys must stay identical to those read in Deserialize(DataNode).
	/// </summary>
	public void Serialize (DataNode node)
	{
		if (node == null) return;
		if (weaponDamage != 0f) node.SetChild("wd", weaponDamage);
		if (weaponsRange != 0f) node.SetChild("wr", weaponsRange);
		if (resCost != 0f) node.SetChild("wc", resCost);
		if (powerUsage != 0f) node.SetChild("pu", powerUsage);
		if (extractionSpeed != 0f) node.SetChild("es", extractionSpeed);
		if (hullPercent != 0f) node.SetChild("hp", hullPercent);
		if (hullRegen != 0f) node.SetChild("hr", hullRegen);
		if (shieldPercent != 0f) node.SetChild("sp", shieldPercent);
		if (shieldRegenPercent != 0f) node.SetChild("sr", shieldRegenPercent);
		if (unitScanRange != 0f) node.SetChild("sc", unitScanRange);
		if (resourceScanRange != 0f) node.SetChild("rs", resourceScanRange);
		if (resourceIdentifyRange != 0f) node.SetChild("ri", resourceIdentifyRange);
		if (threat != 0f) node.SetChild("th", threat);
		if (idealMassPercent != 0f) node.SetChild("im", idealMassPercent);
		if (weaponAccuracy != 0f) node.SetChild("wa", weaponAccuracy);
		if (weaponFocus != 0f) node.SetChild("wf", weaponFocus);
		if (weaponCrit != 0f) node.SetChild("cr", weaponCrit);
		if (weaponSpeed != 0f) node.SetChild("ws", weaponSpeed);
		if (hydraulics != 0f) node.SetChild("hd", hydraulics);
		if (torque != 0f) node.SetChild("tq", torque);
		if (maxVelocity != 0f) node.SetChild("mv", maxVelocity);
		if (friction != 0f) node.SetChild("fr", friction);
		if (damageResistance != 0f) node.SetChild("dr", damageResistance);
		if (missileGuidance != 0f) node.SetChild("mg", missileGuidance);
		if (baseDamage != 0f) node.SetChild("dm", baseDamage);
		if (baseHull != 0f) node.SetChild("hm", baseHull);
		if (baseShields != 0f) node.SetChild("sm", baseShields);
	}

	/// <summary>
	/// Each missing key reads back as 0, which matches Serialize skipping zeros. Unlike the binary
	/// reader, this resets every field.
	/// </summary>
	public void Deserialize (DataNode node)
	{
		if (node == null) return;

		weaponDamage = node.GetChild("wd", 0f);
		weaponsRange = node.GetChild("wr", 0f);
		resCost = node.GetChild("wc", 0f);
		powerUsage = node.GetChild("pu", 0f);
		extractionSpeed = node.GetChild("es", 0f);
		hullPercent = node.GetChild("hp", 0f);
		hullRegen = node.GetChild("hr", 0f);
		shieldPercent = node.GetChild("sp", 0f);
		shieldRegenPercent = node.GetChild("sr", 0f);
		unitScanRange = node.GetChild("sc", 0f);
		resourceScanRange = node.GetChild("rs", 0f);
		resourceIdentifyRange = node.GetChild("ri", 0f);
		threat = node.GetChild("th", 0f);
		idealMassPercent = node.GetChild("im", 0f);
		weaponAccuracy = node.GetChild("wa", 0f);
		weaponFocus = node.GetChild("wf", 0f);
		weaponCrit = node.GetChild("cr", 0f);
		weaponSpeed = node.GetChild("ws", 0f);
		hydraulics = node.GetChild("hd", 0f);
		torque = node.GetChild("tq", 0f);
		maxVelocity = node.GetChild("mv", 0f);
		friction = node.GetChild("fr", 0f);
		damageResistance = node.GetChild("dr", 0f);
		missileGuidance = node.GetChild("mg", 0f);
		baseDamage = node.GetChild("dm", 0f);
		baseHull = node.GetChild("hm", 0f);
		baseShields = node.GetChild("sm", 0f);
		
		// Temporary, to fix DR modes created
		if (damageResistance == threat && damageResistance != 0f)
		    damageResistance = 0f;
	}

	/// <summary>
	/// Writes nothing at all when GetHashCode is 0. Otherwise it adds a blank-line separator if the
	/// builder already has text, a localized title, and one line per non-zero stat, each grouped
	/// under a bracketed prefix.
	/// </summary>
	public void AppendTooltipText (StringBuilder sb, string title = "Modifiers")
	{
		if (GetHashCode() == 0) return;
		if (sb.Length > 0) sb.Append("\n\n");

		sb.Append("[c][i]");
		GameTools.AppendLocalized(sb, title);
		sb.Append("[/c][/i]");

		AppendPercent(sb, "modExtraDmg", baseDamage, "(WAR)", "N1");
		AppendPercent(sb, "modDamage", weaponDamage, "(WAR)", "N1");
		AppendPercent(sb, "modRange", weaponsRange, "(WAR)", "N1");
		AppendPercent(sb, "weaponAcStat", weaponAccuracy, "(WAR)", "N2");
		AppendPercent(sb, "weaponFcStat", weaponFocus, "(WAR)", "N1");
		AppendPercent(sb, "weaponCrStat", weaponCrit, "(WAR)", "N1");
		AppendPercent(sb, "weaponSpStat", weaponSpeed, "(WAR)", "N2");
		AppendPercent(sb, "weaponMgStat", missileGuidance, "(WAR)", "N1");

		AppendPercent(sb, "modThreat", threat, "(WAR)", "N2");
		// A negative threat gets a second line under a different key and prefix, showing the same
		// percentage.
		if (threat < 0f) AppendPercent(sb, "modCombatDur", threat, "(T)", "N1");

		AppendPercent(sb, "modExtraHull", baseHull, "(H)", "N1");
		AppendPercent(sb, "modHull", hullPercent, "(H)", "N1");
		AppendPercent(sb, "modRegen", hullRegen, "(H)", "N2");
		AppendPercent(sb, "modDR", damageResistance, "(H)", "N1");
		AppendPercent(sb, "modExtraShield", baseShields, "(S)", "N1");
		AppendPercent(sb, "modShield", shieldPercent, "(S)", "N1");
		AppendPercent(sb, "modSRegen", shieldRegenPercent, "(S)", "N1");

		// The cost stats are negated for display because a negative cost is a reduction. resCost
		// -0.1 therefore shows as a positive bonus of about +9.1%.
		AppendPercent(sb, "modRes", -resCost, "(WAR)", "N1");
		AppendPercent(sb, "modPower", -powerUsage, "(POW)", "N1");
		AppendPercent(sb, "modExt", extractionSpeed, "(SLD)", "N1");
		AppendPercent(sb, "modIMass", idealMassPercent, "(SLD)", "N1");

		AppendPercent(sb, "maxVelStat", maxVelocity, "(TR)", "N1");
		AppendPercent(sb, "torqueStat", torque, "(TR)", "N1");
		AppendPercent(sb, "hydrStat", hydraulics, "(TR)", "N1");
		AppendPercent(sb, "frStat", friction, "(TR)", "N1");

		// Scan ranges are raw distances, so they go through AppendValue in meters with the metersX
		// format rather than as percentages.
		AppendValue(sb, "unitRangeStat", Game.UnitsToMeters(unitScanRange), "(RDR)", "N1", "metersX");
		AppendValue(sb, "resourceRangeStat", Game.UnitsToMeters(resourceScanRange), "(RDR)", "N1", "metersX");
		AppendValue(sb, "identifyRangeStat", Game.UnitsToMeters(resourceIdentifyRange), "(RDR)", "N1", "metersX");
	}

	/// <summary>
	/// Turns an additive modifier into a multiplier. Positive values map to 1 + val, so 0.2 becomes
	/// 1.2. Negative values map to a reciprocal, so -0.5 becomes 1 / 1.5 ≈ 0.667, and repeated
	/// penalties approach zero without ever reaching or crossing it.
	/// </summary>
	static public float ModToMultiplier (float val)
	{
		if (val < 0f)
		{
			return 1f / Mathf.Max(0.25f, 1f - val);
		}
		return 1f + val;
	}

	/// <summary>
	/// Does nothing for zero. Otherwise it shows the modifier as (multiplier - 1) * 100 with the
	/// given number format, adding a plus sign only for positive values. For example, 0.1 with N1
	/// gives "+10.0%", and with the White style and prefix "(WAR)" the final text is "(WAR)
	/// +10.0%". The text is then inserted into the localized string for key.
	/// </summary>
	static public void AppendPercent (StringBuilder sb, string key, float val, string prefix = null, string detail = "N1", HighlightType highlight = HighlightType.White)
	{
		if (val != 0f)
		{
			if (sb.Length > 0) sb.Append("\n");
			string perc = ((ModToMultiplier(val) - 1f) * 100f).ToString(detail) + "%";
			if (val > 0f) perc = "+" + perc;

			// White highlights the prefix and value together. The other styles colour only the
			// value and highlight the prefix on its own. None leaves the value uncoloured but
			// still highlights the prefix.
			if (highlight == HighlightType.White)
			{
				if (prefix != null) perc = prefix + " " + perc;
				perc = GameTools.HighlightText(perc);
			}
			else
			{
				if (highlight == HighlightType.Colored)
				{
					// Colored uses the first colour for gains and the second for losses. Inverted,
					// used where a lower value is better, swaps them.
					perc = GameTools.HighlightText(perc, (val > 0f) ? "00cc00" : "ee5500");
				}
				else if (highlight == HighlightType.Inverted)
				{
					perc = GameTools.HighlightText(perc, (val < 0f) ? "00cc00" : "ee5500");
				}

				if (prefix != null)
					perc = GameTools.HighlightText(prefix) + " " + perc;
			}
			GameTools.AppendLocalizedFormat(sb, key, perc);
		}
	}

	/// <summary>
	/// Same layout as AppendPercent, but it shows the raw number instead of a percentage and skips
	/// zero. The optional frmt pattern is applied before the plus sign is added, so the sign ends
	/// up in front of the whole formatted text.
	/// </summary>
	static public void AppendValue (StringBuilder sb, string key, float val, string prefix = null, string detail = "N1", string frmt = null, HighlightType highlight = HighlightType.White)
	{
		if (val != 0f)
		{
			if (sb.Length > 0) sb.Append("\n");
			string s = val.ToString(detail);

			if (!string.IsNullOrEmpty(frmt))
				s = Localization.Format(frmt, s);

			// Add a + sign if needed
			if (val > 0f) s = "+" + s;

			if (highlight == HighlightType.White)
			{
				if (prefix != null) s = prefix + " " + s;
				s = GameTools.HighlightText(s);
			}
			else
			{
				if (highlight == HighlightType.Colored)
				{
					s = GameTools.HighlightText(s, (val > 0f) ? "00cc00" : "ee5500");
				}
				else if (highlight == HighlightType.Inverted)
				{
					s = GameTools.HighlightText(s, (val < 0f) ? "00cc00" : "ee5500");
				}

				if (prefix != null)
					s = GameTools.HighlightText(prefix) + " " + s;
			}

			GameTools.AppendLocalizedFormat(sb, key, s);
		}
	}

	/// <summary>
	/// Always appends, because a string carries no zero or sign to test. For the same reason,
	/// Colored and Inverted each use one fixed colour, and the prefix is joined before highlighting
	/// in every style.
	/// </summary>
	static public void AppendValue (StringBuilder sb, string key, string s, string prefix = null, string frmt = null, HighlightType highlight = HighlightType.White)
	{
		if (sb.Length > 0) sb.Append("\n");

		if (!string.IsNullOrEmpty(frmt))
			s = Localization.Format(frmt, s);

		if (prefix != null)
			s = prefix + " " + s;

		if (highlight == HighlightType.White)
		{
			s = GameTools.HighlightText(s);
		}
		else if (highlight == HighlightType.Colored)
		{
			s = GameTools.HighlightText(s, "00cc00");
		}
		else if (highlight == HighlightType.Inverted)
		{
			s = GameTools.HighlightText(s, "ee5500");
		}

		GameTools.AppendLocalizedFormat(sb, key, s);
	}

	/// <summary>
	/// Returns the number of ordinary roll levels a part may have before further quality levels
	/// turn into heroic stats. It is 20 for mining-beam turrets, shield turrets, radars, jammers
	/// and suspensions, 10 for armor, and 5 for everything else, including other weapon turrets.
	/// </summary>
	static int GetHeroicLevel (VehiclePart part)
	{
		if (part is VehicleWeaponTurret)
		{
			// Mining lasers are a special case
			VehicleWeaponTurret turret = part as VehicleWeaponTurret;
			GameObject wpn = turret.weaponPrefab;
			Weapon weapon = (wpn != null) ? wpn.GetComponent<Weapon>() : null;

			if (wpn != null && weapon is MiningBeamWeapon) return 20;
		}
		else
		{
			if (part is VehicleArmor) return 10;
			if (part is VehicleShieldTurret) return 20;
			if (part is RadarPart || part is SensorJammer) return 20;
			if (part is VehicleSuspension) return 20;
		}
		return 5;
	}

	/// <summary>
	/// Builds modifiers for a part at the given quality. Quality up to the heroic cap becomes that
	/// many single-stat rolls chosen by part type, and every level above the cap adds one heroic
	/// stat. A null part, a hangar bay, armor without a VehicleModification, or a part that matches
	/// no branch and has neither filter gets an all-zero result. A seed of 0 uses an unseeded
	/// generator, while any other seed reproduces the same rolls.
	/// </summary>
	static public StatModifiers CreateRandom (VehiclePart part, int quality, uint seed = 0u)
	{
		StatModifiers sm = new StatModifiers();
		if (part == null) return sm;

		// All later draws come from this generator in a fixed order. Adding or reordering a
		// rnd.value call changes the outcome for every existing seed.
		RandomGenerator rnd = (seed == 0u) ? new RandomGenerator() : new RandomGenerator(seed);

		float lt = 1f;

		// The player should never see a regular item be more powerful than a heroic one
		int heroLevel = GetHeroicLevel(part);
		int q = (quality < heroLevel) ? quality : heroLevel;

		VehicleModification mod = part.GetComponent<VehicleModification>();

		PrefabFilter filter = part.GetComponent<PrefabFilter>();
		// Internal power generators and cargo bays fail their own type checks below and fall
		// through to the generic internal branch at the end.
		bool isInternal = (filter != null && filter.ContainsFilter("internal"));
		bool isExternal = (filter != null && filter.ContainsFilter("external"));
		bool isThreatMod = false;

		if (part is VehiclePowerGenerator && !isInternal)
		{
			for (int i = 0; i < q; ++i)
			{
				// One draw per level, split 30% power cost, 30% hull, 20% shield regen and 20%
				// threat.
				float val = rnd.value;

				if (val < 0.3f) sm.powerUsage += 1f;
				else if (val < 0.6f) sm.hullPercent += 1f;
				else if (val < 0.8f) sm.shieldRegenPercent += 1f;
				else sm.threat += 1f;
			}
		}
		else if (part is VehicleWeaponTurret)
		{
			// Mining lasers are a special case
			VehicleWeaponTurret turret = part as VehicleWeaponTurret;
			GameObject wpn = turret.weaponPrefab;
			Weapon weapon = (wpn != null) ? wpn.GetComponent<Weapon>() : null;

			if (wpn != null && weapon is MiningBeamWeapon)
			{
				for (int i = 0; i < q; ++i)
				{
					float val = rnd.value;

					// 4 types of mods affect a mining laser
					if (val < 0.25f)
						sm.resCost += 1f;
					else if (val < 0.5f)
						sm.weaponDamage += 1f;
					else if (val < 0.75f)
						sm.weaponsRange += 1f;
					else sm.extractionSpeed += 1f;
				}
			}
			else
			{
				float roll = 0;
				// True as soon as any listed resource is not named "Power". This sends cost rolls
				// to resCost instead of powerUsage.
				bool doesWeaponUseAmmo = false;
				// Hack to determine if weapon uses ammo
				if (turret.resources != null)
				{
					foreach (CompoundRecord r in turret.resources)
					{
						if (r.name != "Power")
						{
							doesWeaponUseAmmo = true;
							break;
						}
					}
				}

				for (int i = 0; i < q; ++i)
				{
					float val = rnd.value;


					// Scales the draw into eight equal buckets. Each bucket prefers a stat that
					// suits this turret and falls back through the turret's guidance, range, crit,
					// recharge and damage-type properties.
					roll = val * 8;

					// Assign roll results
					if (roll < 1f)
					{
						// Guided, distance-falloff or inaccurate weapons receive accuracy, focus
						// and missile guidance together. CalculateLevel counts that bundle only
						// once.
						if (turret.isGuided || turret.damageLoss > 0.1f || turret.accuracy < 0.95f)
						{
							sm.weaponAccuracy += 1f; // Accuracy
							sm.weaponFocus += 1f; // Focus
							sm.missileGuidance += 1f;// Missile guidance
						}
						else if (turret.maxRange < 85f)
						{
							sm.weaponsRange += 1f;
						}
						else if (turret.damageType == DamageResistance.DamageType.Healing && rnd.value < 0.5f)
						{
							sm.threat += 1f;
							isThreatMod = true;
						}
						else
						{
							sm.weaponDamage += 1f;
						}
					}
					else if (roll < 2f)
					{
						if (turret.isGuided || turret.damageLoss > 0.1f || turret.accuracy < 0.95f)
						{
							sm.weaponAccuracy += 1f; // Accuracy
							sm.weaponFocus += 1f; // Focus
							sm.missileGuidance += 1f;// Missile guidance
						}
						else if (turret.critChance < 0.3f)
						{
							sm.weaponCrit += 1f; // Crit
						}
						else if (doesWeaponUseAmmo)
						sm.resCost += 1f;// Res Cost
						else sm.powerUsage += 1f;// Power Cost
					}
					else if (roll < 3f)
					{
						// Any weapon whose crit chance is below 1 takes crit in this bucket, so
						// the later fallbacks apply only to weapons that already have certain
						// crit.
						if (turret.critChance < 1f)
						{
							sm.weaponCrit += 1f; // Crit
						}
						else if (turret.isGuided || turret.damageLoss > 0.1f || turret.accuracy < 0.95f)
						{
							sm.weaponAccuracy += 1f; // Accuracy
							sm.weaponFocus += 1f; // Focus
							sm.missileGuidance += 1f;// Missile guidance
						}
						else if (doesWeaponUseAmmo)
						sm.resCost += 1f;// Res Cost
						else sm.powerUsage += 1f;// Power Cost
					}
					else if (roll < 4f)
					{
						if (turret.maxRange < 80f)
						{
							sm.weaponsRange += 1f;
						}
						else if (turret.isGuided || turret.damageLoss > 0.1f || turret.accuracy < 0.95f)
						{
							sm.weaponAccuracy += 1f; // Accuracy
							sm.weaponFocus += 1f; // Focus
							sm.missileGuidance += 1f;// Missile guidance
						}
						else if (turret.damageType == DamageResistance.DamageType.Healing && rnd.value < 0.5f)
						{
							sm.threat += 1f;
							isThreatMod = true;
						}
						else
						{
							sm.weaponDamage += 1f;
						}
					}
					else if (roll < 5f)
					{
						// Speed
						if (turret.rechargeTime > 0f)
						{
							sm.weaponSpeed += 1f; // Reload Speed
						}
						else if (turret.damageType == DamageResistance.DamageType.Healing)
						{
							sm.threat += 1f;
							isThreatMod = true;
						}
						else
						{
							sm.weaponDamage += 1f;
						}
					}
					else if (roll < 6f)
					{
						// Both branches add threat, but only healing weapons mark it as a threat
						// mod. This forces their threat negative after conversion.
						if (turret.damageType == DamageResistance.DamageType.Healing)
						{
							sm.threat += 1f;
							isThreatMod = true;
						}
						else
						{
							sm.threat += 1f;
						}
					}
					else if (roll < 7f)
					{
						// Res Cost
						// Power Use
						if (doesWeaponUseAmmo)
							sm.resCost += 1f;
						else sm.powerUsage += 1f;
					}
					else
					{
						sm.weaponDamage += 1f;
					}
				}
			}
		}
		else if (part is VehicleArmor)
		{
			VehicleArmor armor = part as VehicleArmor;
			if (armor.mod == null)
			{
				Debug.LogError("Forgot to set up VehicleModification on the armor", part);
				return sm;
			}
			// Copy the modifications from the armor itself, and base characteristics off them
			StatModifiers sourceSm = armor.mod.data;
				 // The source armor's negative threat flags the whole result, so any rolled threat
				 // is inverted when the result is finished.
				 if (sourceSm.threat < 0f)
			{ // Armor that has a negative effect on threat is special...
				isThreatMod = true;
			}

			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value;
				float chance = 1f;
				// Shield-specific options
				if (sourceSm.shieldPercent != 0f)
				{
					// The draw is scaled to 0..2.5, which for a uniform draw gives 40% shields,
					// 40% shield regen and 20% threat. The same scaling in the standard branch
					// below gives hull regen, hull and threat the same 40/40/20 split.
					val *= 2.5f;

					if (val < 1f) sm.shieldPercent += chance;
					else if (val < 2f) sm.shieldRegenPercent += chance;
					else sm.threat += 1f;
				}
				// Weapon-specific options
				else if (sourceSm.weaponDamage > sourceSm.extractionSpeed)
				{
					// The 3.5 scaling gives each of the first three stats about 28.6% and threat
					// about 14.3%. Threat here also forces the final threat negative.
					val *= 3.5f;

					if (val < 1f) sm.weaponDamage += chance;
					else if (val < 2f) sm.resCost += chance;
					else if (val < 3f) sm.hullPercent += chance;
					else { sm.threat += chance; isThreatMod = true; }
				}
				// Miner-specific options
				else if (sourceSm.extractionSpeed != 0f)
				{
					val *= 3.5f;

					if (val < 1f) sm.powerUsage += chance;
					else if (val < 2f) sm.extractionSpeed += chance;
					else if (val < 3f) sm.hullPercent += chance;
					else { sm.threat += chance; isThreatMod = true; }
				}
				// Standard armor options
				else
				{
					val *= 2.5f;

					if (val < 1f) sm.hullRegen += chance;
					else if (val < 2f) sm.hullPercent += chance;
					else sm.threat += chance;
				}
			}
		}
		else if (part is VehicleEngine)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value;

				// Engine levels are split 30% max speed, 30% torque, 20% power cost and 20% hull.
				if (val < 0.3f) sm.maxVelocity += 1f;
				else if (val < 0.6f) sm.torque += 1f;
				else if (val < 0.8f) sm.powerUsage += 1f;
				else sm.hullPercent += 1f;
			}
		}
		else if (part is VehicleTurbine)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value * 3;

				// Turbines support more cargo
				if (val < 1f) sm.maxVelocity += 1f;
				else if (val < 2f) sm.idealMassPercent += 1f;
				else sm.hullPercent += 1f;
			}
		}
		else if (part is VehicleSuspension)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value * 3;
				float chance = 1f;

				// Suspensions support more cargo
				if (val < 1f) sm.idealMassPercent += chance;
				else if (val < 2f) sm.hydraulics += chance;
				else sm.hullPercent += chance;
			}
		}
		else if (part is VehicleWheels)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value * 3;

				// Wheels provide even more friction
				if (val < 1f) sm.friction += 1f;
				else if (val < 2f) sm.maxVelocity += 1f;
				else sm.hullPercent += 1f;
			}
		}
		else if (part is VehicleCargoBay && !isInternal)
		{
			for (int i = 0; i < q; ++i)
			{
				// Each quarter picks a different stat. Threat rolls here are always marked for
				// inversion.
				float val = rnd.value * 4;

				if (val < 1f) sm.hullPercent += 1f;
				else if (val < 2f) { sm.threat += 1f; isThreatMod = true; }
				else if (val < 3f) sm.resCost += 1f;
				else sm.hullRegen += 1f;
			}
		}
		else if (part is VehicleShieldTurret)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value;
				float chance = 1f;

				// Split 40% shield, 40% shield regen and 20% hull.
				if (val < 0.4f) sm.shieldPercent += chance;
				else if (val < 0.8f) sm.shieldRegenPercent += chance;
				else sm.hullPercent += 1f;
			}
		}
		else if (part is RadarPart)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value * 4;
				float chance = 1f;

				if (val < 1f) sm.unitScanRange += chance;
				else if (val < 2f) sm.resourceScanRange += chance;
				else if (val < 3f) { sm.threat += chance; isThreatMod = true; }
				else sm.resourceIdentifyRange += chance;
			}
		}
		else if (part is SensorJammer)
		{
			for (int i = 0; i < q; ++i)
			{
				float val = rnd.value * 5;
				float chance = 1f;

				// A guidance roll again grants the accuracy, focus and missile-guidance bundle.
				// Scaled values of 3 and up, two fifths of a uniform draw, become threat.
				if (val < 1f) sm.weaponCrit += chance;
				else if (val < 2f) { sm.weaponAccuracy += chance; sm.weaponFocus += chance; sm.missileGuidance += chance; }
				else if (val < 3f) sm.hullPercent += chance;
				else sm.threat += 1f;
			}
		}
		else if (part is HangarBay)
		{
			// Hangar bays return before conversion and before any heroic levels, so they always
			// carry zero modifiers.
			return sm;
		}
		else
		{
			// Generic parts are handled by their filter tags. Internal parts roll according to the
			// VehicleModification they already have, external parts roll a general mix, and
			// untagged parts get nothing.
			if (isInternal)
			{
				for (int i = 0; i < q; ++i)
				{
					float val = rnd.value;

					if (mod != null)
					{
						if (mod.data.shieldPercent != 0f)
						{
							val *= 4f;

							// Shield mods
							if (val < 1f) sm.shieldPercent += 1f;
							else if (val < 2f) sm.shieldRegenPercent += 1f;
							else if (val < 3f) sm.powerUsage += 1f;
							else sm.threat += 1f;
						}
						else if (mod.data.extractionSpeed != 0f)
						{
							// The remaining miner share grants resource scan and identify range
							// together. CalculateLevel scores those two by the larger of them.
							val *= 4f;

							// Miner mods
							if (val < 1f) sm.extractionSpeed += 1f;
							else if (val < 2f) sm.powerUsage += 1f;
							else { sm.resourceScanRange += 1f; sm.resourceIdentifyRange += 1f; }
						}
						else if (mod.data.weaponDamage != 0f)
						{
							val *= 6f;

							// Weapon mods
							if (val < 1f) sm.weaponDamage += 1f;
							else if (val < 2f) sm.weaponsRange += 1f;
							else if (val < 3f) { sm.weaponAccuracy += 1f; sm.weaponFocus += 1f; sm.missileGuidance += 1f;}
							else if (val < 4f) sm.weaponCrit += 1f;
							else if (val < 5f) sm.resCost += 1f;
							else sm.weaponSpeed += 1f;
						}
						else
						{
							val *= 4f;

							// Common mods
							if (val < 1f) sm.powerUsage += 1f;
							else if (val < 2f) sm.hullRegen += 1f;
							else if (val < 3f) sm.hullPercent += 1f;
							else sm.threat += 1f;
						}
					}
					else
					{
						// With no VehicleModification, the draw scaled to 0..5 covers power, hull
						// regen and hull for one fifth each, and values from 3 up to 5 fall to
						// resCost.
						val *= 5f;

						// Common mods
						if (val < 1f) sm.powerUsage += 1f;
						else if (val < 2f) sm.hullRegen += 1f;
						else if (val < 3f) sm.hullPercent += 1f;
						else if (val < 6f) sm.resCost += 1f;
						else sm.threat += 1f;
					}
				}
			}
			else if (isExternal)
			{
				for (int i = 0; i < q; ++i)
				{
					// Seven equal buckets. The accuracy bucket again grants the three-stat bundle.
					float val = rnd.value * 7f;

					// Common mods
					if (val < 1f) sm.weaponDamage += 1f;
					else if (val < 2f) sm.weaponsRange += 1f;
					else if (val < 3f) { sm.weaponAccuracy += 1f; sm.weaponFocus += 1f; sm.missileGuidance += 1f; }
					else if (val < 4f) sm.weaponCrit += 1f;
					else if (val < 5f) sm.resCost += 1f;
					else if (val < 6f) sm.extractionSpeed += 1f;
					else sm.hullPercent += 1f;
				}
			}
			else return sm;
		}

		// Convert them over to the common base
		sm.weaponDamage = Convert(baseStat, sm.weaponDamage);
		// Cost counters are scaled by a negative step, so every cost roll becomes a reduction. For
		// example, two resCost rolls become -0.10.
		sm.resCost = Convert(-baseStat, sm.resCost);
		sm.powerUsage = Convert(-baseStat, sm.powerUsage);
		sm.extractionSpeed = Convert(baseStat, sm.extractionSpeed);
		sm.hullPercent = Convert(baseStat, sm.hullPercent);
		// Hull regen uses a much smaller step of baseStat squared, 0.0025 per roll. CalculateTier
		// mirrors this by being called with mult = baseStat.
		sm.hullRegen = Convert(baseStat * baseStat, sm.hullRegen);
		sm.shieldPercent = Convert(baseStat, sm.shieldPercent);
		sm.shieldRegenPercent = Convert(baseStat, sm.shieldRegenPercent);
		sm.threat = Convert(baseStat, sm.threat);
		sm.weaponsRange = Convert(baseStat * 0.8f, sm.weaponsRange);
		// Scan ranges grow by 1.5 game units per roll. CalculateTier uses mult 30, which times
		// baseStat is the same 1.5.
		sm.unitScanRange = Convert(1.5f, sm.unitScanRange);
		sm.resourceScanRange = Convert(1.5f, sm.resourceScanRange);
		sm.resourceIdentifyRange = Convert(1.5f, sm.resourceIdentifyRange);
		sm.idealMassPercent = Convert(baseStat, sm.idealMassPercent);
		// Accuracy and crit gain 0.1 per roll and range 0.04. CalculateLevel passes the same
		// factors, 2 and 0.8, so each roll still scores one level.
		sm.weaponAccuracy = Convert(baseStat * 2f, sm.weaponAccuracy);
		sm.weaponFocus = Convert(baseStat, sm.weaponFocus);
		sm.weaponCrit = Convert(baseStat * 2f, sm.weaponCrit);
		sm.weaponSpeed = Convert(baseStat, sm.weaponSpeed);
		sm.missileGuidance = Convert(baseStat, sm.missileGuidance);
		sm.hydraulics = Convert(baseStat, sm.hydraulics);
		sm.torque = Convert(baseStat, sm.torque);
		sm.maxVelocity = Convert(baseStat, sm.maxVelocity);
		sm.friction = Convert(baseStat, sm.friction);

		// Threat becomes negative when a threat mod was flagged. Otherwise it is negative half the
		// time. The && and || short-circuit means no random value is drawn when isThreatMod is
		// already true.
		if (isThreatMod || rnd.value < 0.5f) sm.threat = -sm.threat;
		if (lt != 1f) sm *= lt;

		// Quality levels above the heroic level add heroic stats one level at a time
		if (quality > heroLevel)
		{
			// The heroic steps look at the part's own modifier data as well as the rolled stats
			// when choosing a category, so totalMods is rebuilt after each step.
			StatModifiers totalMods = sm;
			if (mod != null) totalMods += mod.data;

			// Runs once per level above the cap. For example, armor with heroLevel 10 at quality
			// 13 gets 10 rolled stats and then heroic steps for levels 10, 11 and 12.
			// ImproveQuality routes each of these to AddHeroicStat. With a nonzero seed, each call
			// re-creates its generator from that same seed, so only the changing modifiers can
			// vary the result.
			for (int level = heroLevel; level < quality; ++level)
			{
				ImproveQuality(part, totalMods, ref sm, level, seed);
				totalMods = sm;
				if (mod != null) totalMods += mod.data;
			}
		}
		return sm;
	}

	/// <summary>
	/// Estimates how many roll steps the values are worth by summing CalculateTier over each stat,
	/// with the same per-stat factors CreateRandom used. For example, hullPercent 0.15 counts 3.
	/// Stats that are always rolled together are counted through Max, so a bundle counts once.
	/// </summary>
	public int CalculateLevel ()
	{
		int val = 0;

		// Threat increases the power level the most
		int threatLevel = CalculateTier(threat, 1.0f);
		int drLevel = CalculateTier(damageResistance, 1.0f);

		// The rest of stats sum up
		val += CalculateTier(weaponDamage, 1.0f);
		val += CalculateTier(resCost, 1.0f);
		val += CalculateTier(powerUsage, 1.0f);
		val += CalculateTier(extractionSpeed, 1.0f);
		val += CalculateTier(hullPercent, 1.0f);
		val += CalculateTier(hullRegen, baseStat);
		val += CalculateTier(shieldPercent, 1.0f);
		val += CalculateTier(shieldRegenPercent, 1.0f);
		// When threat is positive, only the larger of the threat and damage-resistance tiers
		// counts. When threat is zero or negative, both are added.
		val += (threat > 0f) ? Mathf.Max(threatLevel, drLevel) : threatLevel + drLevel;
		val += CalculateTier(weaponsRange, 0.8f);
		val += CalculateTier(unitScanRange, 30f);
		val += Mathf.Max(CalculateTier(resourceScanRange, 30f), CalculateTier(resourceIdentifyRange, 30f));
		val += CalculateTier(idealMassPercent, 1f);
		val += Mathf.Max(Mathf.Max(CalculateTier(weaponAccuracy, 2f), CalculateTier(weaponFocus, 1f)), CalculateTier(missileGuidance, 1f));
		val += CalculateTier(weaponCrit, 2f);
		val += CalculateTier(weaponSpeed, 1f);
		val += CalculateTier(hydraulics, 1f);
		val += CalculateTier(torque, 1f);
		val += CalculateTier(maxVelocity, 1f);
		val += CalculateTier(friction, 1f);
		val += CalculateTier(baseDamage, 1f);

		return val;
	}

	/// <summary>
	/// Returns the item's modifiers raised by one quality level, without changing the item itself,
	/// because the struct is copied. With a null part, the copy comes back unchanged. The item's
	/// current quality decides whether an ordinary roll or a heroic stat is added.
	/// </summary>
	static public StatModifiers GetImprovedQuality (InventoryItem item, VehiclePart part, uint seed = 0u)
	{
		// Clone the modifiers
		StatModifiers sm = item.modifiers;

		// We can add modifiers
		if (part != null)
		{
			StatModifiers totalMods = sm;
			VehicleModification mod = part.GetComponent<VehicleModification>();
			if (mod != null) totalMods = totalMods + mod.data;

			// Improve the item's quality in the current direction it is going
			ImproveQuality(part, totalMods, ref sm, item.quality, seed);
		}
		return sm;
	}

	/// <summary>
	/// Add stat bonuses for the next quality level up.
	/// </summary>

	static void ImproveQuality (VehiclePart part, StatModifiers totalMods, ref StatModifiers modsToImprove, int currentQuality, uint seed = 0u)
	{
		// Below the heroic cap, it adds one fresh single-roll modifier. CreateRandom with quality
		// 1 never reaches its heroic loop, since every cap is at least 5, so the two methods
		// cannot recurse into each other. At or above the cap, it adds a heroic stat instead.
		int heroicLevel = GetHeroicLevel(part);

		if (currentQuality < heroicLevel)
		{
			// Create a new random modifier entirely for the new quality level
			StatModifiers newMod = StatModifiers.CreateRandom(part, 1, seed);

			// If the original one was going in a negative direction, invert this one too
			if (newMod.threat != 0f && totalMods.threat != 0f)
			{
				// When both modifiers have threat, the new roll's threat magnitude is kept but its
				// sign is copied from totalMods, so the item keeps moving in one direction. For
				// example, totalMods.threat -0.1 with a new +0.05 gives -0.05.
				if (totalMods.threat < 0f)
				{
					newMod.threat = -Mathf.Abs(newMod.threat);
				}
				else
				{
					newMod.threat = Mathf.Abs(newMod.threat);
				}
			}
			// Add it to the old mod
			modsToImprove = modsToImprove + newMod;

			// DR is just plain bad -- it affects all damage dealt to a unit, and it's not limited in any way.
			modsToImprove.damageResistance = 0f;
		}
		else
		{
			// The same basic stat should be returned
			// The same stat type should be returned
			AddHeroicStat(ref modsToImprove, part, totalMods, seed);
		}
	}

	/// <summary>
	/// Adds one baseStat-sized step to a stat in a category the part already leans toward. Armor
	/// parts first have a 35% chance to grow threat in its existing direction, or in a random
	/// direction if threat is zero.
	/// </summary>
	static void AddHeroicStat (ref StatModifiers mod, VehiclePart part, StatModifiers totalMods, uint seed = 0u)
	{
		float amount = baseStat;
		RandomGenerator rnd = (seed == 0u) ? new RandomGenerator() : new RandomGenerator(seed);

		if (part is VehicleArmor && rnd.value < 0.35f)
		{
			if (mod.threat < 0f)
			{
				mod.threat -= amount;
			}
			else if (mod.threat > 0f || rnd.value < 0.5f)
			{
				mod.threat += amount;
			}
			else
			{
				mod.threat -= amount;
			}
		}
		else
		{
			int stat = 0;

			// Each flag is set by a positive value in either modifier set or by the part's type.
			// The number of flags set decides how many equal slices the next draw is split into.
			bool armor = totalMods.hullPercent > 0f || mod.hullPercent > 0f || part is VehicleArmor;
			bool shields = totalMods.shieldPercent > 0f || mod.shieldPercent > 0f || part is VehicleShieldTurret;
			bool weapon = totalMods.weaponDamage > 0f || mod.weaponDamage > 0f || part is VehicleWeaponTurret;

			if (armor) ++stat;
			if (shields) ++stat;
			if (weapon) ++stat;

			// If there are no stats present, it must be an armor piece
			if (stat == 0)
			{
				stat = 1;
				armor = true;
			}

			// The draw is walked through the present categories, with 1 subtracted per category,
			// and the category where it lands in [0, 1) receives the stat. For example, with armor
			// and weapon present, stat is 2, and val 1.4 skips armor, leaving 0.4, then lands in
			// weapon.
			float val = rnd.value * stat;

			if (armor)
			{
				if (val >= 0f && val < 1f)
				{
					// Hull regen again uses the smaller baseStat-squared step, so it gains 0.0025
					// where hull gains 0.05.
					if (rnd.value < 0.5f) mod.hullPercent += amount;
					else mod.hullRegen += amount * baseStat;
				}
				val -= 1f;
			}

			if (shields)
			{
				if (val >= 0f && val < 1f)
				{
					if (rnd.value < 0.5f) mod.shieldPercent += amount;
					else mod.shieldRegenPercent += amount;
				}
				val -= 1f;
			}

			// Weapon is the last category, so any remaining non-negative value lands here. It then
			// splits 20% to the accuracy bundle, 30% to crit at double step, and 50% to damage.
			if (weapon && val >= 0f)
			{
				float w = rnd.value;
				if (w < 0.2f)
				{
					mod.weaponAccuracy += amount * 2;
					mod.weaponFocus += amount;
					mod.missileGuidance += amount;
				}
				else if (w < 0.5f)
				{
					mod.weaponCrit += amount * 2;
				}
				else
				{
					mod.weaponDamage += amount;
				}
			}
		}
	}

	/// <summary>
	/// Convenience function -- converts a value into a proper converted value, based on specified tier.
	/// </summary>

	static float Convert (float value, float tier) { return value * tier; }

	/// <summary>
	/// Convenience function, calculates level tier for MOST modifiers.
	/// </summary>

	static int CalculateTier (float stat, float mult = 1.0f)
	{
		// Negative stats count by magnitude, so penalties such as the rolled cost reductions score
		// the same as bonuses. For example, resCost -0.10 with mult 1 gives 0.10 / 0.05 = 2.
		if (stat < 0f) stat = -stat;
		mult *= baseStat;
		float val = (stat / mult);

		// If above +5, then it has to become a lot harder to obtain or you'd get a +125 modifier!
		if (val > 5)
		{
			float sub = mult * 5f;
			stat -= sub;
			return 5 + Mathf.RoundToInt(stat / mult);
		}
		return Mathf.RoundToInt(val);
	}

	/// <summary>
	/// Chooses how the Append* helpers colour their value. None skips colouring, White uses the
	/// default highlight, Colored marks gains with the first colour, and Inverted marks losses with
	/// it.
	/// </summary>
	public enum HighlightType
	{
		None,
		White,
		Colored,
		Inverted,
	}
}

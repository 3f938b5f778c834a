/*
 * Adds radiation-danger and buoyancy values to a vehicle part and shows them in its tooltip. The
 * dr property reruns Cache while mTrans is still null, so the resistance component is found on
 * first use. The tooltip lists radiation, then buoyancy, then the base part's lines, then the
 * resistance text.
 */
using UnityEngine;
using System.Text;

/// <summary>
/// Armor that stores additional armor data.
/// </summary>

[RequireComponent(typeof(DamageResistance))]
public class VehicleArmor : VehiclePart
{
	[System.NonSerialized] protected DamageResistance mDr;

	/// <summary>
	/// Dangerous level of radiation when the vehicle starts taking damage (in mSv)
	/// </summary>

	[Tooltip("Dangerous level of radiation when the vehicle starts taking damage (in mSv)")]
	public float radDanger = 1f;

	/// <summary>
	/// Amount of buoyancy offered by the armor.
	/// </summary>

	[Range(0f, 1f)]
	[Tooltip("Amount of buoyancy offered by the armor")]
	public float buoyancy = 0.1f;

	public DamageResistance dr { get { if (mTrans == null) Cache(); return mDr; } }

	protected override void Cache ()
	{
		base.Cache();
		mDr = GetComponent<DamageResistance>();
		// Falls back to a DamageResistance higher in the hierarchy.
		if (mDr == null) mDr = GetComponentInParent<DamageResistance>();
	}

	public override void AppendTooltipText (StringBuilder sb)
	{
		GameTools.EndLine(sb);
		sb.Append(Localization.Format("radStat", GameTools.HighlightText(GetRadiationText(radDanger))));
		GameTools.EndLine(sb);
		sb.Append(Localization.Format("buoyancyStat", GameTools.HighlightText((buoyancy * 100f).ToString("N0") + "%")));
		base.AppendTooltipText(sb);

		if (dr != null)
		{
			string drt = dr.tooltipText;

			if (!string.IsNullOrEmpty(drt))
			{
				// The newline is added only when text already exists, so the tooltip never starts
				// blank.
				if (sb.Length != 0) sb.Append("\n");
				sb.Append(drt);
			}
		}
	}

	public static string GetRadiationText (double rad)
	{
		// Sieverts
		if (rad > 1000f)
		{
			// For example, 2500 mSv becomes 2.5 and prints as "(RAD) 2.5 Sv".
			rad /= 1000f;
			return "(RAD) " + Print(rad) + " Sv";
		}

		// MicroSieverts
		if (rad < 1f)
		{
			// For example, 0.5 mSv becomes 500 and prints as "(RAD) 500 uSv".
			rad *= 1000f;
			return "(RAD) " + Print(rad) + " uSv";
		}

		// MiliSieverts
		return "(RAD) " + Print(rad) + " mSv";
	}

	static string Print (double val)
	{
		// Smaller values get more decimals: 0.05 prints as 0.05, while 12.7 rounds to 13.
		if (val < 0.001) return "0";
		if (val < 0.01) return val.ToString("N3");
		if (val < 0.1) return val.ToString("N2");
		if (val < 10f) return val.ToString("N1");
		return val.ToString("N0");
	}
}

using System.Text;
using UnityEngine;

/// <summary>
/// Attachable cargo container that increases vehicle cargo capacity.
/// </summary>

public class VehicleCargoBay : VehiclePart
{
	[Tooltip("Additional internal pressure, in atmospheres. If the container is not pressurized, leave this at 0.")]
	public double pressure = 0f;

	/// <summary>
	/// Append a suffix tooltip that displays internal pressure.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		// The pressure line is only shown for a pressurized bay, so a value of 0 or below adds nothing
		// to the tooltip.
		if (pressure > 0.0)
		{
			GameTools.EndLine(sb);
			string p = Localization.Format("pressureBar", pressure);
			GameTools.AppendLocalizedFormat(sb, "pressureStat2", GameTools.HighlightText("(INV) " + p));
		}
		base.AppendTooltipText(sb);
	}

	/// <summary>
	/// Check to see if the cargo bay can be uninstalled.
	/// </summary>

	public override bool UninstallCheck (bool storeSelf)
	{
		ControllableEntity ent = entity;
		Inventory bag = ent.inventory;
		// Removing the bay takes away its own volume and compartments from what is left; if it
		// goes to storage, it also needs its own required cargo space and one free slot.
		double cargoSpace = ent.availableCargoCapacity - volume;
		if (storeSelf) cargoSpace -= requiredCargoSpace;

		int cargoSlots = ent.availableCargoSlots - compartments;

		if (cargoSpace < 0.0 || cargoSlots < (storeSelf ? 1 : 0))
		{
			UIStatusBar.ShowLocalizedError("insufficientCargo", 3f);
			return false;
		}

		// Pressurised bays block removal while any stored compound is a gas at the vehicle's
		// internal temperature, and the first such item found is named in the error.
		if (bag != null && pressure > 0.0)
		{
			float temp = ent.internalTemperature;
			
			foreach (InventoryItem item in bag.items)
			{
				if (item.type != InventoryItem.Type.Currency) continue;
				if (item.compound.GetState(temp) != Compound.State.Gas) continue;
				UIStatusBar.ShowError(Localization.Format("mustRemove", item.localizedName), 3f);
				return false;
			}
		}
		return true;
	}
}

using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// What crafting an object takes, and the room the object takes in an inventory once made.
/// The resources are checked against, taken from and given back to the inventory of the entity the player controls.
/// Wherever amounts are worked out, each resource's value is multiplied by the multiplier and the factors, then kept
/// between the minimum and the maximum where they are given.
/// </summary>

public class CraftingRequirement : MonoBehaviour
{
	[Tooltip("Resources it takes to make the object, in mols")]
	public CompoundRecord[] resources;

	[Tooltip("Inventory volume the object takes, in cubic decimeters. 1000 = 1 cubic meter.")]
	public double sizeInInventory = 1000.0;

	/// <summary>
	/// Set on the parts a starter vehicle comes with.
	/// </summary>

	[System.NonSerialized] public bool starterItem = false;

	[System.NonSerialized] float mHoldRepairs = 0f;

	/// <summary>
	/// Whether the object's entity is repairing itself: it is damaged, its hull regenerates and its repairs are not held back.
	/// </summary>

	public bool isRepairing
	{
		get
		{
			ControllableEntity ent = GetComponent<ControllableEntity>();
			return ent != null && ent.condition < 1f && ent.moddedRegenAmount > 0f && Time.time > mHoldRepairs;
		}
	}

	/// <summary>
	/// Hold the entity's repairs back for a moment (an aircraft can't repair itself while it flies).
	/// </summary>

	public void CancelAllRepairs () { mHoldRepairs = Time.time + 1f; }

	/// <summary>
	/// Mass of the resources the object is made of, in kilograms.
	/// </summary>

	public double totalMass
	{
		get
		{
			double m = 0.0;
			if (resources != null) for (int i = 0; i < resources.Length; ++i) m += resources[i].GetMass();
			return m;
		}
	}

	/// <summary>
	/// Read the resources from a node of the configuration's "Prefabs" list: one child per resource, its amount as the value.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		resources = new CompoundRecord[node.children.size];
		for (int i = 0; i < resources.Length; ++i)
			resources[i] = new CompoundRecord(node.children.buffer[i].name, node.children.buffer[i].Get<double>());
	}

	static double Amount (CompoundRecord rec, double multiplier, double factor0, double factor1, double minimum, double maximum)
	{
		double val = rec.value * multiplier * factor0 * factor1;
		return (val < minimum) ? minimum : (val > maximum ? maximum : val);
	}

	/// <summary>
	/// Entity the player controls, else the player's own.
	/// </summary>

	static ControllableEntity player { get { return (ControllableEntity.controlled != null) ? ControllableEntity.controlled : ControllableEntity.mine; } }

	static Inventory playerInventory { get { ControllableEntity ent = player; return (ent != null) ? ent.inventory : null; } }

	/// <summary>
	/// Whether the player's entity holds the resources, showing an error if asked to.
	/// </summary>

	public bool CheckRequiredResources (bool showError) { return CheckRequiredResources(1.0, 1.0, 1.0, showError); }

	/// <summary>
	/// Whether the player's entity holds the resources, scaled, showing the first missing one as an error if asked to.
	/// </summary>

	public bool CheckRequiredResources (double multiplier = 1.0, double factor0 = 1.0, double factor1 = 1.0, bool showError = false)
	{
		Inventory inv = playerInventory;
		if (inv == null) return false;

		for (int i = 0; resources != null && i < resources.Length; ++i)
		{
			double need = Amount(resources[i], multiplier, factor0, factor1, 0.0, double.MaxValue);

			if (inv.GetAvailableResource(resources[i].name) < need)
			{
				if (showError) UIStatusBar.ShowError(Localization.Get("craftingRequirements") + ": " + Compound.GetResourceText(resources[i].name, need));
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Take the scaled resources from the player's entity, showing what was taken above it if asked to.
	/// </summary>

	public void ConsumeResources (double multiplier = 1.0, double factor0 = 1.0, double factor1 = 1.0, bool notify = true)
	{
		Adjust(-multiplier, factor0, factor1, notify);
	}

	/// <summary>
	/// Give the scaled resources back to the player's entity, showing what was given above it if asked to.
	/// </summary>

	public void RefundResources (double multiplier = 1.0, double factor = 1.0, bool notify = true)
	{
		Adjust(multiplier, factor, 1.0, notify);
	}

	void Adjust (double multiplier, double factor0, double factor1, bool notify)
	{
		ControllableEntity ent = player;
		Inventory inv = (ent != null) ? ent.inventory : null;
		if (inv == null || resources == null) return;

		for (int i = 0; i < resources.Length; ++i)
		{
			double val = Amount(resources[i], multiplier, factor0, factor1, double.MinValue, double.MaxValue);
			inv.AdjustResource(resources[i].name, val, true);
			if (notify) ent.AddHUDText((val < 0.0 ? "-" : "+") + new InventoryItem(resources[i].name, System.Math.Abs(val)).GetColoredName(), 0f);
		}
	}

	/// <summary>
	/// Resources available to the entity: those in its inventory and, if asked and the entity is an outpost's turret, the outpost's.
	/// </summary>

	static public List<CompoundRecord> CollectAvailableResources (ControllableEntity ent, bool includeOutpost = false)
	{
		List<CompoundRecord> list = new List<CompoundRecord>();
		Inventory inv = (ent != null) ? ent.inventory : null;

		if (inv != null)
		{
			for (int i = 0; i < inv.items.Count; ++i)
			{
				InventoryItem ii = inv.items[i];
				if (ii.type == InventoryItem.Type.Currency && !ii.isQuestItem) CompoundRecord.Append(list, ii.name, ii.value);
			}
		}

		OutpostTurret turret = includeOutpost ? ent as OutpostTurret : null;
		if (turret != null && turret.outpost != null) Collect(list, turret.outpost);
		return list;
	}

	/// <summary>
	/// Resources the outpost holds.
	/// </summary>

	static public List<CompoundRecord> CollectAvailableResources (FactionOutpost outpost)
	{
		List<CompoundRecord> list = new List<CompoundRecord>();
		if (outpost != null) Collect(list, outpost);
		return list;
	}

	static void Collect (List<CompoundRecord> list, FactionOutpost outpost)
	{
		List<DataNode> comps = Compound.list.children;
		for (int i = 0; i < comps.size; ++i) CompoundRecord.Append(list, comps.buffer[i].name, outpost.GetAvailableResource(comps.buffer[i].name));
	}

	/// <summary>
	/// Take an amount (at least the minimum) from collected resources. What is missing leaves the resource below zero.
	/// </summary>

	static public void ConsumeAvailableResource (List<CompoundRecord> available, string name, double amount, double minimum = 0.0)
	{
		CompoundRecord.Append(available, name, -System.Math.Max(amount, minimum));
	}

	/// <summary>
	/// Take the scaled required resources from collected resources. Returns whether they were all there; when they were not
	/// and all or nothing is asked for, nothing is taken.
	/// </summary>

	static public bool ConsumeAvailableResources (List<CompoundRecord> available, List<CompoundRecord> required, double multiplier = 1.0,
		double factor0 = 1.0, double factor1 = 1.0, double minimum = 0.0, double maximum = double.MaxValue, bool allOrNothing = false)
	{
		bool all = true;

		for (int i = 0; i < required.size; ++i)
			if (CompoundRecord.GetAmount(available, required.buffer[i].name) < Amount(required.buffer[i], multiplier, factor0, factor1, minimum, maximum)) all = false;

		if (all || !allOrNothing)
			for (int i = 0; i < required.size; ++i)
				ConsumeAvailableResource(available, required.buffer[i].name, Amount(required.buffer[i], multiplier, factor0, factor1, minimum, maximum));
		return all;
	}

	/// <summary>
	/// Append the amount of the resource, shown in red when the collected resources have fallen short of it.
	/// </summary>

	static public void Append (StringBuilder sb, string name, double amount, List<CompoundRecord> available, double temp)
	{
		bool isShort = available != null && CompoundRecord.GetAmount(available, name) < 0.0;
		sb.Append(isShort ? GameTools.HighlightText(Compound.GetAmountText(name, amount, false, temp), "ee5500") : Compound.GetAmountText(name, amount, false, temp, true));
		sb.Append(' ');
		sb.Append(Compound.GetTaggedText(name, temp));
	}

	/// <summary>
	/// The resources, one a line, each shown in red when the player's entity does not hold it after the lines above.
	/// </summary>

	static public string ToString (List<CompoundRecord> records, double multiplier = 1.0, double factor0 = 1.0, double factor1 = 1.0,
		double minimum = 0.0, double maximum = double.MaxValue)
	{
		return ToString(records.ToArray(), multiplier, factor0, factor1, minimum, maximum);
	}

	/// <summary>
	/// The resources, one a line, each shown in red when the player's entity does not hold it after the lines above.
	/// </summary>

	static public string ToString (CompoundRecord[] records, double multiplier = 1.0, double factor0 = 1.0, double factor1 = 1.0,
		double minimum = 0.0, double maximum = double.MaxValue)
	{
		StringBuilder sb = new StringBuilder();
		List<CompoundRecord> available = CollectAvailableResources(player);

		for (int i = 0; records != null && i < records.Length; ++i)
		{
			double amount = Amount(records[i], multiplier, factor0, factor1, minimum, maximum);
			ConsumeAvailableResource(available, records[i].name, amount);
			if (i != 0) sb.Append('\n');
			Append(sb, records[i].name, amount, available, 293.15);
		}
		return sb.ToString();
	}

	/// <summary>
	/// The resources it takes, one a line.
	/// </summary>

	public override string ToString () { return ToString(resources); }
}

using TNet;
using UnityEngine;

/// <summary>
/// Version of Generator Object that supports a wide range of fuels.
/// </summary>

public class CombustionChamberObject : GeneratorObject
{
	public double size = 1.0;
	public string startingFormula = "...";

	[GameOption(-36, true, null)]
	[DoNotObfuscate]
	[ConversionList("IsSuitable")]
	[Validator("isInteractable")]
	public string burn
	{
		get { return startingFormula; }
		set
		{
			// Only stores the new formula and drops any saved SetFormula call; the resources are
			// rebuilt when the data arrives in OnSetData.
			if (startingFormula != value)
			{
				Set("formula", value);
				tno.RemoveSavedRFC("SetFormula");
			}
		}
	}

	protected override bool needsHUD
	{
		get
		{
			if (resources == null || resources.Length == 0) return false;
			if (reactionToPlayer != GameFaction.Reaction.Allied) return false;
			return true;
		}
	}

	public override string hudLabel0
	{
		get
		{
			if (resources == null || resources.Length == 0) return base.hudLabel0;
			if (reactionToPlayer != GameFaction.Reaction.Allied) return null;

			for (int i = 0, imax = resources.Length; i < imax; ++i)
			{
				CompoundRecord cr = resources[i];

				// The first consumed compound, one with a negative amount, is the fuel being
				// shown.
				if (cr.value < 0.0)
				{
					string form = Compound.GetFormula(cr.name, false);
					// Shows the formula when one exists, otherwise the localized name; hudLabel1
					// then shows the name only when a formula was shown.
					if (string.IsNullOrEmpty(form)) return cr.localizedName;
					return form;
				}
			}
			return null;
		}
	}

	public override string hudLabel1
	{
		get
		{
			if (reactionToPlayer != GameFaction.Reaction.Allied) return null;
			if (resources == null || resources.Length == 0) return base.hudLabel1;

			for (int i = 0, imax = resources.Length; i < imax; ++i)
			{
				CompoundRecord cr = resources[i];

				if (cr.value < 0.0)
				{
					if (string.IsNullOrEmpty(Compound.GetFormula(cr.name, false))) return null;
					return cr.localizedName;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Check to see if the specified data node is suitable for this fuel combustion chamber.
	/// Data node is expected to be an integer! 1 if to be inserted, 0 if to be removed.
	/// </summary>

	[DoNotObfuscate]
	protected bool IsSuitable (DataNode node)
	{
		if (outpost == null) return false;
		// The node must hold 1, meaning insertion; removal requests are never checked here.
		if (node == null || node.Get<int>() != 1) return false;

		// Compounds that need a tech must be researched by the faction
		GameFaction fac = faction;

		// The local player's inventory can also supply the compound
		ControllableEntity ent = ControllableEntity.mine;
		Inventory currentInventory = (ent != null) ? ent.inventory : null;

		// Evaluate each resource
		for (int i = 0; i < node.children.size; ++i)
		{
			string res = node.children.buffer[i].name;
			Compound comp = Compound.Get(res, false);
			if (comp == null || string.IsNullOrEmpty(comp.tech)) continue;

			// A compound locked behind unresearched tech is only accepted if the outpost can hold
			// it or the local player's inventory has at least some to give.
			if (fac == null || !fac.HasTech(comp.tech))
			{
				if (!outpost.CanHold(res))
				{
					if (currentInventory == null || currentInventory.TestAdjustResource(res, -1.0) == 0.0) return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Request a change in the desired compound.
	/// </summary>

	[RFC]
	protected void SetFormula (string s)
	{
		startingFormula = s;
		UpdateResources();
	}

	protected void UpdateResources ()
	{
		// Resets the cached base power so it is recomputed from the new resources.
		mBasePower = double.MinValue;

		DataNode conv = Compound.GetConversion(startingFormula, false);

		// If a conversion formula exists for this compound
		if (conv != null)
		{
			double fuelPower = TNManager.GetServerData("combustionPower", 1f);
			double mult      = TNManager.GetServerData("combustionMult",  1f);

			List<CompoundRecord> res  = new List<CompoundRecord>();
			List<CompoundRecord> cata = new List<CompoundRecord>();
			// Starts at 1, so catalysts are capped at a rate of at least 1 even when nothing is
			// consumed.
			double biggestNeg = 1.0;

			for (int i = 0; i < conv.children.size; ++i)
			{
				DataNode node = conv.children.buffer[i];
				double rVal = node.Get<double>();

				// Catalyst
				if (rVal == 0d)
				{
					cata.Add(new CompoundRecord(node.name, 0.0));
					continue;
				}

				// Power is scaled by the server's combustion power; consumed compounds track the largest rate.
				// All amounts are then scaled by the chamber's size and the server's multiplier.
				if (node.name == "Power")
				{
					rVal *= fuelPower;
				}
				else if (rVal < 0d)
				{
					biggestNeg = MathD.Max(-rVal, biggestNeg);
				}
				// Example: size 2, mult 1, rVal -3 gives -6; Power 5 with fuelPower 2 gives 20.
				res.Add(new CompoundRecord(node.name, size * rVal * mult));
			}

			// We set the catalyst values after all other values have been collected so that
			// they can use the biggest negative value as a guide to how fast they should be capped.
			for (int i = 0; i < cata.size; ++i)
			{
				// Catalyst values are raw, not scaled by size or mult. Example: consumed amounts
				// -3 and -0.5 give a catalyst value of 3.
				cata.buffer[i].value = biggestNeg;
			}

			// Recreate the resources and catalysts
			resources = res.ToArray();
			catalysts = cata.ToArray();
		}
		else
		{
			resources = new CompoundRecord[0];
			catalysts = new CompoundRecord[0];

			if (!string.IsNullOrEmpty(startingFormula) && startingFormula != "...")
				Debug.LogWarning("Unable to find a conversion formula for " + startingFormula, this);
		}
	}

	/// <summary>
	/// Saved values.
	/// </summary>

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			string formula = Get("formula", startingFormula);

			// Resources are rebuilt only when the saved formula differs from the current one.
			if (formula != startingFormula)
			{
				startingFormula = formula;
				UpdateResources();
			}
		}
	}
}

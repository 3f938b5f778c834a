using TNet;

/// <summary>
/// Converter objects iterate over their formula and produce some resources while consuming others.
/// </summary>

public class ConverterObject : GeneratorObject
{
	/// <summary>
	/// Size multiplier for the converter.
	/// Same formula but with size 2 will have twice as many reagents as a conversion of size 1.
	/// </summary>

	public double size = 1f;

	/// <summary>
	/// Which formula to start with.
	/// </summary>

	public string startingFormula = "H2O";

	/// <summary>
	/// Currently active formula on this building.
	/// </summary>

	[GameOption(OptionField.EditorAdvanced | OptionField.Speed, true, null)]
	[DoNotObfuscate]
	[ConversionList("IsSuitable")]
	[Validator("isInteractable")]
	protected string formula { get { return startingFormula; } set { if (startingFormula != value) { SetFormula(value); tno.Send("SetFormula", Target.AllSaved, value); } } }

	/// <summary>
	/// Check to see if the faction can use this formula at this point in time.
	/// </summary>

	[DoNotObfuscate]
	protected bool IsSuitable (DataNode node)
	{
		if (node == null) return false;
		// A node carrying its own non-zero value is rejected; only grouping nodes whose children
		// list the compounds count as formulas.
		if (node.Get<int>() != 0) return false;

		GameFaction f = faction;

		for (int i = 0; i < node.children.size; ++i)
		{
			Compound c = Compound.Get(node.children.buffer[i].name, false);
			if (c == null || string.IsNullOrEmpty(c.tech)) continue;
			// Any compound with a tech requirement blocks the formula when there is no faction or
			// the faction lacks that tech.
			if (f == null || !f.HasTech(c.tech)) return false;
		}
		return true;
	}

	/// <summary>
	/// Reassign the formula.
	/// </summary>

	[RFC] protected void SetFormula (string s)
	{
		startingFormula = s;
		UpdateResources();
	}

	/// <summary>
	/// Recalculate the resource conversion.
	/// </summary>

	protected void UpdateResources ()
	{
		// Reset so the base power is recomputed from the new resource list.
		mBasePower = double.MinValue;
		DataNode formula = Compound.GetConversion(startingFormula, false);

		if (formula != null)
		{
			double power = TNManager.GetServerData<float>("conversionPower", 1f);
			double mult = TNManager.GetServerData<float>("conversionMult", 1f);
			List<CompoundRecord> compounds = new List<CompoundRecord>();
			List<CompoundRecord> catalysts = new List<CompoundRecord>();
			double shortage = 1f;

			for (int i = 0; i < formula.children.size; ++i)
			{
				DataNode node = formula.children.buffer[i];
				double val = node.Get<double>();
				// A zero amount marks a catalyst: it is neither produced nor consumed, so it is
				// kept apart from the scaled resources.
				if (val == 0f)
				{
					catalysts.Add(new CompoundRecord(node.name, 0f));
					continue;
				}
				// Only the Power entry takes the server power factor; it is also left out of the
				// shortage check.
				if (node.name == "Power") val *= power;
				else if (val < 0) shortage = MathD.Max(-val, shortage);
				compounds.Add(new CompoundRecord(node.name, size * val * mult));
			}
			// Every catalyst requires the shortage amount, so a formula consuming up to 3 needs 3
			// of each catalyst.
			for (int i = 0; i < catalysts.size; ++i) catalysts.buffer[i].value = shortage;
			resources = compounds.ToArray();
			this.catalysts = catalysts.ToArray();
		}
		else
		{
			resources = new CompoundRecord[0];
			catalysts = new CompoundRecord[0];
		}
	}
}

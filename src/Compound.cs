using UnityEngine;
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using TNet;

/// <summary>
/// Compound is a defined substance, such as CO2. Compounds can easily be created in the data tree.
/// </summary>

[Serializable]
[DoNotObfuscate]
public class Compound : IDataNodeSerializable, IBinarySerializable
{
	[DoNotObfuscate] public enum State
	{
		Special,
		Solid,
		Liquid,
		Gas,
		Energy,
	}

	public float mass;		// g/Mol
	public Vector2 density;	// Kg/L = solid, liquid -- only solid and liquid
	public float melting;	// C, 1 atm
	public float boiling;	// C, 1 atm
	public float hardness;	// 0 = soft, 10 = hard
	public float ductility;	// 0 = not at all, 10 = easy
	public float radioactivity;	// 0 = not at all, 10 = max
	public float price;     // Price per kilo in Credits
	public bool metal = false;
	public bool pollution = false;
	public string tech;

	[NonSerialized] static Dictionary<string, Compound> mDict = new Dictionary<string, Compound>();
	[NonSerialized] static Dictionary<string, DataNode> mConversion = new Dictionary<string, DataNode>();

	/// <summary>
	/// Whether this compound is of a tangible state.
	/// </summary>

	public bool isTangible { get { return (density.x != 0f && mass != 0f); } }

	/// <summary>
	/// Is the material a hard metal?
	/// </summary>

	public bool isHardMetal { get { return (metal && radioactivity == 0f && hardness > 2.7f); } }

	/// <summary>
	/// Whether this compound is radioactive.
	/// </summary>

	public bool isRadioactive { get { return (radioactivity > 0f); } }

	/// <summary>
	/// List of all compounds and their details as a node.
	/// </summary>

	static public DataNode list { get { return Game.GetConfig("Compounds", true); } }

	/// <summary>
	/// List of all possible conversions as a node.
	/// </summary>

	static public DataNode conversion { get { return Game.GetConfig("Conversion", true); } }

	/// <summary>
	/// Clears the cached compound and conversion lookups.
	/// </summary>

	static void Cache ()
	{
		mDict.Clear();
		mConversion.Clear();
	}

	/// <summary>
	/// Retrieve an existing compound.
	/// </summary>

	static public Compound Get (string name, bool createIfMissing = false)
	{
		// Null or empty names return null before the cache is consulted, so they are never stored
		// as keys.
		if (string.IsNullOrEmpty(name)) return null;
		Compound c;

		// A miss is cached as well, including a null result, so a name absent from the list is
		// looked up in the data tree only once until Cache clears the dictionary.
		if (!mDict.TryGetValue(name, out c) || (c == null && createIfMissing))
		{
			var node = list;
			c = node.GetChild<Compound>(name);

			// With createIfMissing the new blank compound is added to the config node itself, so
			// it persists in the list rather than only in this cache.
			if (c == null && createIfMissing)
			{
				c = new Compound();
				node.SetChild(name, c);
			}

			mDict[name] = c;
		}
		return c;
	}

	/// <summary>
	/// Get the composition data for a given compound.
	/// </summary>

	static public DataNode GetConversion (string name, bool createIfMissing = false)
	{
		if (string.IsNullOrEmpty(name)) return null;
		DataNode node;

		// Unlike Get, a name that is not found is not cached, so each failed lookup without
		// createIfMissing scans all conversion children again.
		if (!mConversion.TryGetValue(name, out node))
		{
			var dn = conversion;

			for (int i = 0; i < dn.children.size; ++i)
			{
				var child = dn.children.buffer[i];

				if (child.name == name)
				{
					mConversion[name] = child;
					return child;
				}
			}

			// A node created here is attached to the conversion list and cached.
			if (createIfMissing)
			{
				var tn = dn.AddChild(name);
				mConversion[name] = tn;
				return tn;
			}
			return null;
		}
		return node;
	}

	/// <summary>
	/// Since we're changing power usage to have a consistent unit of measurement, we need a function to convert
	/// it to a string by either Watts or Kilowatts.
	/// </summary>

	static public string GetPowerText (double power, bool perSecond = false, bool highlight = false, bool addSymbol = false)
	{
		var text = PowerToString(power);

		// A leading plus sign is added only for positive per-second values; negative values
		// already carry their own minus sign.
		if (perSecond && power > 0f) text = "+" + text;
		if (addSymbol) text += " (POW)";

		if (highlight)
		{
			// Per-second values are green when positive and orange when negative; zero and totals
			// use the default highlight.
			if (perSecond && power != 0f)
			{
				text = GameTools.HighlightText(text, power > 0f ? "00cc00" : "ee5500");
			}
			else
			{
				text = GameTools.HighlightText(text);
			}
		}
		// The per-tick suffix is appended after highlighting, so it stays outside the coloured
		// span.
		if (perSecond) text += " / (T)";
		return text;
	}

	/// <summary>
	/// Convert the compound's amount into a (color-coded + or -) string.
	/// </summary>

	static public string GetAmountText(string name, double amount, bool perSecond = false, double temperature = 293.15, bool highlight = false, bool isVolume = false, double pressure = 1d)
	{
		// Power takes a separate unit path and ignores isVolume, temperature and pressure.
		if (name == "Power") return GetPowerText(amount, perSecond, highlight);
		string text;

		if (isVolume)
		{
			var comp = Get(name);
			// Volume is shown only for tangible compounds; unknown names and energy-like entries
			// fall back to moles.
			text = (comp != null && comp.isTangible) ? VolumeToString(comp.GetVolumeFromMols(amount, temperature, pressure)) : MolesToString(amount);
		}
		else
		{
			text = MolesToString(amount);
		}

		if (perSecond && amount > 0f) text = "+" + text;

		if (highlight)
		{
			if (perSecond && amount != 0f)
			{
				text = GameTools.HighlightText(text, amount > 0f ? "00cc00" : "ee5500");
			}
			else
			{
				text = GameTools.HighlightText(text);
			}
		}
		if (perSecond) text += " / (T)";
		return text;
	}

	/// <summary>
	/// Agglomerate the amount and the symbol into a single string.
	/// </summary>

	static public string GetResourceText (string name, double amount, bool perSecond = false,
		double temperature = 293.15, bool highlight = true, bool isVolume = false)
	{
		var text = GetAmountText(name, amount, perSecond, temperature, highlight, isVolume);
		var sym = GetResourceSymbol(name, temperature);
		// Entries without a symbol show the raw name; otherwise the symbol is followed by the
		// localized name.
		return text + " " + (string.IsNullOrEmpty(sym) ? name : (sym + " " + Localization.Get(name)));
	}

	/// <summary>
	/// Agglomerate the amount and the symbol into a single string.
	/// </summary>

	static public string GetTaggedText (string name, double temperature = 293.15)
	{
		var sym = GetResourceSymbol(name, temperature);
		return string.IsNullOrEmpty(sym) ? name : (sym + " " + Localization.Get(name));
	}

	/// <summary>
	/// Get the appropriate symbol for specified compound.
	/// </summary>

	static public string GetResourceSymbol (string name, double temperature = 293.15)
	{
		// Fixed resource names are checked before the compound lookup, so they never reach Get.
		if (name == "Science") return "(I)";
		if (name == "Power") return "(POW)";
		if (name == "Pollution") return "(HAZ)";
		if (name == "Radiation") return "(RAD)";
		if (name == "Credits") return "($)";
		if (name == "Metal") return "(MTL)";

		Compound comp = Get(name);

		if (comp != null)
		{
			var state = comp.GetState(temperature);

			// Radioactivity takes precedence over pollution when both apply.
			if (comp.isRadioactive)
			{
				switch (state)
				{
					case State.Gas: return "(RAD)(GAS)";
					case State.Liquid: return "(RAD)(LIQ)";
					case State.Solid: return "(RAD)(SLD)";
				}
			}
			else if (comp.pollution)
			{
				switch (state)
				{
					case State.Gas: return "(HAZ)(GAS)";
					case State.Liquid: return "(HAZ)(LIQ)";
					case State.Solid: return "(HAZ)(SLD)";
				}
			}
			else
			{
				switch (state)
				{
					case State.Gas: return "(GAS)";
					case State.Liquid: return "(LIQ)";
					// Only non-radioactive, non-polluting solids can show the hard-metal tag.
					case State.Solid: return comp.isHardMetal ? "(HRD)" : "(SLD)";
				}
			}
		}
		// An Energy state, or an unknown name, yields an empty symbol.
		return string.Empty;
	}

	/// <summary>
	/// Convert the compound's amount into a (color-coded + or -) string with an appropriate symbol.
	/// </summary>

	static public string GetResourceChangeText (string name, double amount, double temperature = 293.15, bool highlight = true, bool isVolume = false)
	{
		// Plain amount text; the sign and colour are applied below instead of by GetAmountText.
		var text = GetAmountText(name, amount, false, temperature, false, isVolume);

		if (highlight)
		{
			if (amount > 0f)
			{
				text = GameTools.HighlightText("+" + text, "00cc00");
			}
			else if (amount < 0f)
			{
				text = GameTools.HighlightText(text, "ee5500");
			}
			else
			{
				text = GameTools.HighlightText(text);
			}
		}
		return text + " " + GetTaggedText(name, temperature);
	}

	/// <summary>
	/// Convert the compound's amount into a (color-coded + or -) string with an appropriate symbol.
	/// </summary>

	static public string GetResourceText (string name, double amount, double perSecond,
		double temperature = 293.15, bool highlight = true)
	{
		var text = GetAmountText(name, amount, false, temperature);

		// The rate is shown in brackets only when it is non-zero, e.g. "5.0 (+1.00 / (T))".
		if (perSecond != 0f)
		{
			text += " (" + GetAmountText(name, perSecond, true, temperature, highlight) + ")";
		}
		return text + " " + GetTaggedText(name, temperature);
	}

	/// <summary>
	/// Convert mols of this compound to Volume.
	/// </summary>

	public string MolsToVolumeString (double mols, double temperature, double pressure)
	{
		return VolumeToString(GetVolumeFromMols(mols, temperature, pressure));
	}

	/// <summary>
	/// Convert mols of this compound to Mass.
	/// </summary>

	public string MolsToMassString (double mols)
	{
		return MassToString(GetMassFromMols(mols));
	}

	/// <summary>
	/// Amount ranging from milli mols to displayable megmols.
	/// </summary>

	static public string MolesToString (double mols)
	{
		// Precision drops as magnitude grows: 0.1234 gives N3 "0.123", 5.5 gives N2 "5.50", 250
		// gives N1 "250.0", and 12000 gives N0 "12,000".
		double mag = Math.Abs(mols);

		// Exact zero is printed without decimals.
		if (mag == 0f) return Localization.Format("Mol A", mols.ToString("N0"));
		if (mag < 1f) return Localization.Format("Mol A", mols.ToString("N3"));
		if (mag < 10f) return Localization.Format("Mol A", mols.ToString("N2"));
		if (mag < 1000f) return Localization.Format("Mol A", mols.ToString("N1"));
		return Localization.Format("Mol A", mols.ToString("N0"));
	}

	/// <summary>
	/// Convert any power quantity to user-friendly text taking into account user preferences.
	/// </summary>

	static public string PowerToString (double power)
	{
		switch (GameOptions.unitOfPower)
		{
			// "Watts"
			case GameOptions.PowerVisualization.Watt:
			{
				double mag = Math.Abs(power);

				//giga
				if (mag >= 1e9f)
				{
					power /= 1e9;
					return Localization.Format("Power E", (Math.Abs(power) < 10f ? power.ToString("N2") : power.ToString("N1")));
				}

				//mega
				if (mag >= 1e6f)
				{
					power /= 1e6;
					return Localization.Format("Power D", (Math.Abs(power) < 10f ? power.ToString("N2") : power.ToString("N1")));
				}

				//kilo
				if (mag >= 1000f)
				{
					power /= 1000;
					return Localization.Format("Power C", (Math.Abs(power) < 10f ? power.ToString("N2") : power.ToString("N1")));
				}

				//watts
				if (mag >= 1f)
				{
					return Localization.Format("Power B", (mag < 10f ? power.ToString("N2") : power.ToString("N1")));
				}

				//milliwatts
				power *= 1000;
				// Below 1 W the value is scaled to milliwatts: 0.5 W becomes 500, printed with N0.
				return Localization.Format("Power A", (Math.Abs(power) >= 100 ? power.ToString("N0") : power.ToString(power < 10f ? "N2" : "N1")));
			}

			// Any other unit setting prints the raw number with precision stepped by magnitude and
			// no unit text.
			default:
			{
				double mag = Math.Abs(power);
				if (mag >= 1000f) return power.ToString("N0");
				if (mag >= 10f) return power.ToString("N1");
				if (mag >= 0.1) return power.ToString("N2");
				return power.ToString("N3");
			}
		}
	}

	/// <summary>
	/// Convert any kilogram-based quantity to string.
	/// </summary>
	/// <returns>The tonnage string.</returns>

	static public string MassToString (double mass, State state = State.Solid)
	{
		if (state == State.Liquid)
		{
			double mag = Math.Abs(mass);
			// Values of 1000 or more are divided by 1000, e.g. 2500 becomes "2.50"; values below 1
			// are multiplied by 1000.
			if (mag >= 1000f) return Localization.Format("Liquid C", (mass / 1000d).ToString("N2"));
			else if (mag >= 1f) return Localization.Format("Liquid B", mass.ToString("N2"));
			else if (mag >= 0.01) return Localization.Format("Liquid A", (mass * 1000f).ToString("N1"));
			else return Localization.Format("Liquid A", (mass * 1000f).ToString("N2"));
		}
		else if (state == State.Gas)
		{
			double mag = Math.Abs(mass);
			if (mag >= 1000f) return Localization.Format("Gas C", (mass / 1000d).ToString("N2"));
			else if (mag >= 1f) return Localization.Format("Gas B", mass.ToString("N2"));
			else if (mag >= 0.01) return Localization.Format("Gas A", (mass * 1000f).ToString("N1"));
			else return Localization.Format("Gas A", (mass * 1000f).ToString("N2"));
		}
		else
		{
			double mag = Math.Abs(mass);
			if (mag >= 1000f) return Localization.Format("Solid C", (mass / 1000d).ToString("N2"));
			else if (mag >= 1f) return Localization.Format("Solid B", mass.ToString("N2"));
			else if (mag >= 0.01) return Localization.Format("Solid A", (mass * 1000f).ToString("N1"));
			else return Localization.Format("Solid A", (mass * 1000f).ToString("N2"));
		}
	}

	/// <summary>
	/// Convert any liter-based quantity to string.
	/// </summary>
	/// <returns>The liter string.</returns>

	static public string VolumeToString (double volume)
	{
		double mag = Math.Abs(volume);
		// The middle band starts at 0.1 rather than 1, so 0.5 prints as "0.50" with the B label,
		// not as 500 with A.
		if (mag >= 1000f) return Localization.Format("Volume C", (volume / 1000d).ToString("N2"));
		else if (mag >= 0.1) return Localization.Format("Volume B", volume.ToString("N2"));
		else if (mag >= 0.01) return Localization.Format("Volume A", (volume * 1000f).ToString("N1"));
		else return Localization.Format("Volume A", (volume * 1000f).ToString("N2"));
	}

	/// <summary>
	/// Get a presentable chemical formula for the specified compound.
	/// </summary>

	static public string GetFormula (string name, bool allowNonFormulas = false)
	{
		if (string.IsNullOrEmpty(name)) return null;

		if (name == "Power") return GetResourceSymbol("Power");
		if (name == "Science") return GetResourceSymbol("Science");
		if (name == "Credits") return GetResourceSymbol("Credits");
		if (name == "Gravel") return (allowNonFormulas ? Localization.Get(name) : null);
		if (name == "Metal") return (allowNonFormulas ? Localization.Get(name) : null);
		if (name == "Oil") return (allowNonFormulas ? Localization.Get(name) : null);
		if (name == "Rubber") return (allowNonFormulas ? Localization.Get(name) : null);
		if (name == "Steel") return (allowNonFormulas ? Localization.Get(name) : null);
		if (name == "Coal") return (allowNonFormulas ? Localization.Get(name) : null);

		bool subscript = false;
		var sb = new StringBuilder();

		// Each run of digits is wrapped in a single sub tag pair, so "C6H12O6" becomes
		// C[sub]6[/sub]H[sub]12[/sub]O[sub]6[/sub].
		for (int i = 0, imax = name.Length; i < imax; ++i)
		{
			char c = name[i];

			if (c >= '0' && c <= '9')
			{
				if (!subscript)
				{
					subscript = true;
					sb.Append("[sub]");
				}
			}
			else
			{
				if (subscript)
				{
					subscript = false;
					sb.Append("[/sub]");
				}
			}
			sb.Append(c);
		}
		// A formula ending in a digit still needs its sub tag closed.
		if (subscript) sb.Append("[/sub]");
		return sb.ToString();
	}

	/// <summary>
	/// Whether the specified compound is considered abundant.
	/// </summary>

	static public bool IsAbundant (string name)
	{
		if (name == "O2") return true;
		if (name == "N2") return true;
		return false;
	}

	/// <summary>
	/// Querying the state of this compound based on its temperature.
	/// </summary>

	public State GetState (double temperature)
	{
		if (isTangible)
		{
			// Melting and boiling are compared directly with the passed temperature, so the caller
			// must use the same scale as these fields.
			if (temperature < melting) return State.Solid;
			if (temperature < boiling) return State.Liquid;
			return State.Gas;
		}
		return State.Energy;
	}

	/// <summary>
	/// Name of the small icon sprite matching this compound's state at the given temperature.
	/// </summary>

	public string GetIconSprite (double temperature)
	{
		var state = GetState(temperature);
		if (state == State.Solid) return isHardMetal ? "Metal Icon - Mini" : "Solid Icon - Mini";
		if (state == State.Liquid) return "Liquid Icon - Mini";
		if (state == State.Gas) return "Gas Icon - Mini";
		if (state == State.Energy) return "Power Icon - Mini";
		return "Tiny Atomic Symbol";
	}

	/// <summary>
	/// Density, kg/m3
	/// </summary>

	public double GetDensity (double temperature, double pressure)
	{
		// Density fields are in kg/L, and multiplying by 1000 gives kg/m3.
		if (temperature < melting) return (density.x * 1000);
		if (temperature < boiling) return (density.y * 1000);

		if (pressure > 0d)
		{
			// Gas density uses R = 0.08206 L·atm/(mol·K) with the molar mass, giving g/L, which
			// equals kg/m3.
			return pressure * mass / (temperature * 0.08206);
		}
		// Zero or negative pressure returns MaxValue instead of dividing by zero.
		return double.MaxValue;
	}

	public double GetVolumeFromMass (double mass, double temperature = 293.15, double pressure = 1d)
	{
		return GetVolumeFromMols(GetMolsFromMass(mass), temperature, pressure);
	}

	/// <summary>
	/// Given this compound's volume, determine its mass.
	/// </summary>

	public double GetMassFromVolume (double volume, double temperature = 293.15, double pressure = 1d)
	{
		// Non-tangible entries pass the input through unchanged in all the conversion methods
		// below.
		if (!isTangible) return volume; // Return what is essentially a null input: power in Kilojoules

		if (temperature < melting) return volume * density.x;
		if (temperature < boiling) return volume * density.y;

		if (pressure > 0d)
		{
			// PV = nRT -> n = PV/RT --> mass = volume * P * mass / RT
			return (volume * mass) * pressure / (temperature * 0.08206) / 1000d;
		}
		return 0d;
	}

	/// <summary>
	/// Given the amount of mols of this compound, determine its volume.
	/// </summary>

	public double GetVolumeFromMols (double mols, double temperature, double pressure = 1d)
	{
		if (!isTangible) return mols; // Return what is essentially a null input: power in Kilojoules

		// The formula is g/mol times mol divided by g/L, giving litres. For example, 10 mol of 18
		// g/mol at 1 kg/L gives 180 / 1000 = 0.18 L.
		if (temperature < melting) return mols * mass / (density.x * 1000);
		if (temperature < boiling) return mols * mass / (density.y * 1000);

		if (pressure > 0d)
		{
			// Ideal gas law: PV = nRT -> V = nRT/P
			return mols * temperature * 0.08206 / pressure;
		}
		return double.MaxValue;
	}

	/// <summary>
	/// Given this compound's volume, determine the amount of mols.
	/// </summary>

	public double GetMolsFromVolume (double volume, double temperature, double pressure = 1d)
	{
		if (!isTangible) return volume; // Return what is essentially a null input: power in Kilojoules

		if (temperature < melting) return volume / mass * (density.x * 1000);
		if (temperature < boiling) return volume / mass * (density.y * 1000);

		if (pressure > 0d)
		{
			// Ideal gas law: PV = nRT
			return volume * pressure / (temperature * 0.08206);
		}
		return 0d;
	}

	/// <summary>
	/// Given the amount of Kg, determine how many Mols are in it.
	/// Unlike volume and mass, no configuration is necessary.
	/// </summary>

	public double GetMolsFromMass (double kg)
	{
		// Mass is in g/mol, so 1 kg of 18 g/mol gives 1 / 18 * 1000 ≈ 55.6 mol; a zero mass
		// returns 0 instead of Infinity.
		return (mass != 0f) ? kg / mass * 1000d : 0d;
	}

	/// <summary>
	/// Given the amount of Mols, determine how many kg are in it.
	/// </summary>

	public double GetMassFromMols (double mols)
	{
		return mols * mass / 1000d;
	}

	#region Data Node and Binary Serialization

	/// <summary>
	/// Serialization function is expected to write out differences from Compound.list.
	/// The Conversion list is part of the server, and should not be sent to clients.
	/// </summary>

	public void Serialize (DataNode node)
	{
		if (mass != 0f) node.SetChild("mass", mass);
		// Equal solid and liquid densities are stored as one float; two zeros are omitted
		// entirely.
		if (density.x != density.y) node.SetChild("density", density);
		else if (density.x != 0f) node.SetChild("density", density.x);

		if (melting != 0f) node.SetChild("melting", melting);
		if (boiling != 0f) node.SetChild("boiling", boiling);
		if (hardness != 0f) node.SetChild("hardness", hardness);
		if (ductility != 0f) node.SetChild("ductility", ductility);
		if (radioactivity != 0f) node.SetChild("radioactivity", radioactivity);
		if (price != 0f) node.SetChild("price", price);
		if (metal) node.SetChild("metal", true);
		if (pollution) node.SetChild("pollution", true);
		if (!string.IsNullOrEmpty(tech)) node.SetChild("tech", tech);
	}

	/// <summary>
	/// Deserialize the compound from a data tree node.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		mass = node.GetChild("mass", mass);
		density = node.GetChild("density", density);
		melting = node.GetChild("melting", melting);
		boiling = node.GetChild("boiling", boiling);
		hardness = node.GetChild("hardness", hardness);
		ductility = node.GetChild("ductility", ductility);
		radioactivity = node.GetChild("radioactivity", radioactivity);
		price = node.GetChild("price", price);
		metal = node.GetChild<bool>("metal", metal);
		tech = node.GetChild("tech", tech);
		// Pollution has no fallback to the current value, so it is reset whenever the key is
		// absent.
		pollution = node.GetChild<bool>("pollution");
	}

	/// <summary>
	/// Serialization function is expected to write out differences from Compound.list.
	/// The Conversion list is part of the server, and should not be sent to clients.
	/// </summary>

	public void Serialize (BinaryWriter writer)
	{
		// Version byte, which Deserialize reads and discards.
		writer.Write((byte)1);

		writer.Write(mass);
		Serialization.Write(writer, density);

		writer.Write(melting);
		writer.Write(boiling);
		writer.Write(hardness);
		writer.Write(ductility);
		writer.Write(radioactivity);
		writer.Write(price);
		writer.Write(metal);
		// Null tech is written as empty, so it reads back as empty rather than null.
		writer.Write(tech != null ? tech : string.Empty);
		writer.Write(pollution);
	}

	/// <summary>
	/// Deserialize the compound from a binary reader.
	/// </summary>

	public void Deserialize (BinaryReader reader)
	{
		reader.ReadByte();

		mass = reader.ReadSingle();
		density = Serialization.ReadVector2(reader);

		melting = reader.ReadSingle();
		boiling = reader.ReadSingle();
		hardness = reader.ReadSingle();
		ductility = reader.ReadSingle();
		radioactivity = reader.ReadSingle();
		price = reader.ReadSingle();
		metal = reader.ReadBoolean();
		tech = reader.ReadString();
		pollution = reader.ReadBoolean();
	}
	#endregion
}

/// <summary>
/// The attribute can be thought of as a type of string enumeration, where the 'enum' values are the names of the compounds.
/// </summary>

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public sealed class CompoundListAttribute : StringEnumAttribute
{
	string mValidator;
	string[] mValues;

	public CompoundListAttribute (string validator = null)
	{
		mValidator = validator;
	}

	public override string[] GetValues (object target)
	{
		// With a validator the list is rebuilt on every call, because the result depends on the
		// target; without one it is built once and reused.
		if (mValues == null || !string.IsNullOrEmpty(mValidator))
		{
			var dn = Compound.list;
			var count = dn.children.size;
			var list = new TNet.List<string>();

			for (int i = 0; i < count; ++i)
			{
				var node = dn.children.buffer[i];

				if (!string.IsNullOrEmpty(mValidator))
				{
					object val = target.InvokeGetResult(mValidator, node.name);

					// If returned true, validator is essentially saying "include me in the list"
					if (val == null || val.GetType() != typeof(bool) || !(bool)val) continue;
				}

				var c = Compound.Get(node.name);
				// Entries whose node does not yield a compound are skipped.
				if (c != null) list.Add(node.name);
			}

			// Sorted by localized display name, not by key.
			list.Sort(SortFunc);
			mValues = list.ToArray();
		}
		return mValues;
	}

	static int SortFunc (string a, string b) { return Localization.Get(a).CompareTo(Localization.Get(b)); }
}

using System;
using System.IO;
using TNet;

/// <summary>
/// A small struct used to store the amount of a compound.
/// </summary>

[Serializable]
[DoNotObfuscate]
public struct CompoundRecord : IDataNodeSerializable, IBinarySerializable
{
	public string name;
	public double value;

	[NonSerialized] Compound mComp;
	[NonSerialized] byte mIsPower;

	public CompoundRecord (string name, double value)
	{
		this.name = name;
		this.value = value;
		// mIsPower 0 means not yet checked; 1 means Power, 2 means any other name.
		mIsPower = 0;
		mComp = null;
	}

	public CompoundRecord (CompoundRecord src)
	{
		this.name = src.name;
		this.value = src.value;
		// The power flag is recomputed rather than copied, while the cached compound is kept.
		this.mIsPower = 0;
		this.mComp = src.mComp;
	}

	public bool isValid { get { return !string.IsNullOrEmpty(name); } }

	public static bool operator == (CompoundRecord a, object b)
	{
		// Comparing with null asks whether the record is empty, which is a null or empty name.
		if (b == null) return string.IsNullOrEmpty(a.name);
		if (b is CompoundRecord)
		{
			CompoundRecord rs = (CompoundRecord)b;
			return (a.name == rs.name) && (a.value == rs.value);
		}
		return false;
	}

	public static bool operator != (CompoundRecord a, object b)
	{
		if (b == null) return !string.IsNullOrEmpty(a.name);
		if (b is CompoundRecord)
		{
			CompoundRecord rs = (CompoundRecord)b;
			return (a.name != rs.name) || (a.value != rs.value);
		}
		return true;
	}

	public override int GetHashCode ()
	{
		// Empty records all hash to 0, matching the null equality above.
		return string.IsNullOrEmpty(name) ? 0 : (name.GetHashCode() * 17 + value.GetHashCode());
	}

	public override bool Equals (object obj)
	{
		return this == obj;
	}

	public bool isPower { get { if (mIsPower == 0) mIsPower = (name == "Power") ? (byte)1 : (byte)2; return mIsPower == 1; } }

	public Compound compound
	{
		get
		{
			// The looked-up compound is cached until SetName changes the name.
			if (mComp == null) mComp = Compound.Get(name, true);
			return mComp;
		}
	}

	public bool isTangible { get { Compound c = compound; if (c == null) return false; return c.isTangible; } }

	public string localizedName { get { return Localization.Get(name, false); } }

	public string localizedNameOrSymbol
	{
		get
		{
			if (name == "Power") return Compound.GetResourceSymbol("Power", 293.15);
			if (name == "Science") return Compound.GetResourceSymbol("Science", 293.15);
			return Localization.Get(name, false);
		}
	}

	public void SetName (string s)
	{
		if (name != s)
		{
			name = s;
			mComp = null;
			mIsPower = 0;
		}
	}

	/// <summary>
	/// Get the amount of the specified resource from the list.
	/// </summary>

	static public double GetAmount (List<CompoundRecord> resList, string resName)
	{
		for (int i = 0; i < resList.size; ++i)
		{
			CompoundRecord rv = resList.buffer[i];
			if (rv.name == resName) return rv.value;
		}
		return 0.0;
	}

	/// <summary>
	/// Append all of the specified compounds.
	/// </summary>

	static public void Append (List<CompoundRecord> resList, CompoundRecord[] rs)
	{
		for (int i = 0, imax = rs.Length; i < imax; ++i) Append(resList, rs[i]);
	}

	/// <summary>
	/// Add the specified resource to the list.
	/// </summary>

	static public double Append (List<CompoundRecord> resList, CompoundRecord r)
	{
		return Append(resList, r.name, r.value);
	}

	/// <summary>
	/// Add the specified resource to the list.
	/// </summary>

	static public double Append (List<CompoundRecord> resList, string resName, double resValue)
	{
		// A zero amount never adds an entry.
		if (resValue == 0.0) return 0.0;

		for (int i = 0; i < resList.size; ++i)
		{
			// Matching is by name; the first match takes the sum and returns the new total.
			if (resList.buffer[i].name == resName)
			{
				resList.buffer[i].value += resValue;
				return resList.buffer[i].value;
			}
		}

		int index = resList.Expand();
		resList.buffer[index] = new CompoundRecord(resName, resValue);
		return resValue;
	}

	/// <summary>
	/// Calculate the mass of the contained compounds.
	/// </summary>

	public double GetMass ()
	{
		// Throws if the name does not resolve to a compound.
		return compound.GetMassFromMols(value);
	}

	/// <summary>
	/// State of this compound at the specified temperature.
	/// </summary>

	public Compound.State GetState (double temp)
	{
		return compound.GetState(temp);
	}

	/// <summary>
	/// Calculate volume taken up by this compound (in kl).
	/// </summary>

	public double GetVolume (double temp, double pressure)
	{
		return compound.GetVolumeFromMols(value, temp, pressure);
	}

	/// <summary>
	/// Get the formatted string of the compound's mass.
	/// </summary>

	public string GetMassString (double temp, bool perSecond = false)
	{
		return Compound.MassToString(compound.GetMassFromMols(value), compound.GetState(temp));
	}

	/// <summary>
	/// Get the formatted string of the compound's volume. Returned value is in Kl (kiloliters).
	/// </summary>

	public string GetVolumeString (double temp, double pressure)
	{
		return Compound.VolumeToString(compound.GetVolumeFromMols(value, temp, pressure));
	}

	public override string ToString ()
	{
		return name + " " + Compound.MolesToString(value);
	}

	/// <summary>
	/// Binary serialization.
	/// </summary>

	public void Serialize (BinaryWriter writer)
	{
		// A null name is written as empty, so it reads back as an empty string rather than null.
		writer.Write(string.IsNullOrEmpty(name) ? string.Empty : name);
		writer.Write(value);
	}

	/// <summary>
	/// Binary deserialization.
	/// </summary>

	public void Deserialize (BinaryReader reader)
	{
		name = reader.ReadString();
		mComp = null;
		mIsPower = 0;
		value = reader.ReadDouble();
	}

	/// <summary>
	/// TNet serialization function.
	/// </summary>

	public void Serialize (DataNode node)
	{
		node.AddChild("name", (string.IsNullOrEmpty(name) ? string.Empty : name));
		node.AddChild("value", value);
	}

	/// <summary>
	/// TNet deserialization function.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		name = node.GetChild<string>("name");
		mComp = null;
		mIsPower = 0;
		value = node.GetChild<double>("value");
	}
}

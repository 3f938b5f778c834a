/*
 * Holds a named compound with a capacity and an available amount, and saves it either as binary or
 * as TNet DataNode children. The Compound is looked up by name on first access to compound and
 * cached in mComp, which is never saved; each deserializer clears it so the next access looks up
 * the new name.
 */
using System;
using System.IO;
using TNet;

/// <summary>
/// Record of a compound stored in a storage tank.
/// </summary>

[Serializable]
[DoNotObfuscate]
public struct StoredCompound : IDataNodeSerializable, IBinarySerializable
{
	public string	name;
	public double	capacity;
	public double	available;

	/// <summary>
	/// Filled lazily by compound; the copy constructor carries it over instead of looking it up
	/// again.
	/// </summary>
	[NonSerialized] Compound mComp;

	public StoredCompound (StoredCompound a)
	{
		name = a.name;
		capacity = a.capacity;
		available = a.available;
		mComp = a.mComp;
	}

	public StoredCompound (string name, double capacity, double available)
	{
		this.name = name;
		this.capacity = capacity;
		this.available = available;
		mComp = null;
	}

	public Compound compound { get { if (mComp == null) mComp = Compound.Get(name, true); return mComp; } }
	public bool isValid { get { return !string.IsNullOrEmpty(name); } }

	public static bool operator == (StoredCompound a, object b)
	{
		// A record with a null or empty name equals null, so default(StoredCompound) == null is
		// true.
		if (b == null) return string.IsNullOrEmpty(a.name);
		if (b is StoredCompound)
		{
			StoredCompound rs = (StoredCompound)b;
			return (rs.name == a.name) && (rs.available == a.available) && (rs.capacity == a.capacity);
		}
		return false;
	}

	public static bool operator != (StoredCompound a, object b)
	{
		if (b == null) return !string.IsNullOrEmpty(a.name);
		if (b is StoredCompound)
		{
			StoredCompound rs = (StoredCompound)b;
			return (rs.name != a.name) || (rs.available != a.available) || (rs.capacity != a.capacity);
		}
		return true;
	}

	public override int GetHashCode ()
	{
		// Capacity is left out of the hash; records equal under == still hash alike because they
		// share name and available.
		return string.IsNullOrEmpty(name) ? 0 : (name.GetHashCode() * 17 + available.GetHashCode());
	}

	public override bool Equals (object obj)
	{
		return this == obj;
	}

	/// <summary>
	/// Binary serialization.
	/// </summary>

	public void Serialize (BinaryWriter writer)
	{
		// A null name is written as empty, since BinaryWriter.Write(string) throws on null.
		writer.Write(string.IsNullOrEmpty(name) ? string.Empty : name);
		writer.Write(capacity);
		writer.Write(available);
	}

	/// <summary>
	/// Binary deserialization.
	/// </summary>

	public void Deserialize (BinaryReader reader)
	{
		name = reader.ReadString();
		mComp = null;
		// Reads must follow the order Serialize writes: name, capacity, then available.
		capacity = reader.ReadDouble();
		available = reader.ReadDouble();
	}

	/// <summary>
	/// TNet serialization function.
	/// </summary>

	public void Serialize (DataNode node)
	{
		node.AddChild("name", name);
		node.AddChild("capacity", capacity);
		node.AddChild("available", available);
	}

	/// <summary>
	/// TNet deserialization function.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		name = node.GetChild<string>("name");
		mComp = null;
		capacity = node.GetChild<double>("capacity");
		available = node.GetChild<double>("available");
	}
}

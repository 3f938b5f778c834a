/*
 * Describes one extractable resource by name, amount (value) and base extraction rate, looks up
 * its Compound on demand, and maps a rate and amount to a localized abundance label. The binary
 * and DataNode save/load pairs write and read the same three fields, and both loaders clear the
 * cached compound.
 */
using UnityEngine;
using TNet; using System;
using System.IO;

[Serializable]
[DoNotObfuscate]
public class ExtractableResource : IDataNodeSerializable
{
	public string name;
	public double value;

	[Tooltip("Base extraction rate percentage")]
	public float rate;

	[NonSerialized] Compound mComp;

	/// <summary>
	/// Looked up once on first access and cached in mComp until a Deserialize call clears it.
	/// </summary>
	public Compound compound { get { if (mComp == null) mComp = Compound.Get(name, true); return mComp; } }

	/// <summary>
	/// Scales the stored base rate by the spawner's per-resource extraction multiplier for this
	/// name.
	/// </summary>
	public float effectiveRate { get { return rate * ResourceNodeSpawner.GetExtractionRate(name, 5f); } }

	public ExtractableResource() {}

	public ExtractableResource(string name, double value, float rate = 0f)
	{
		this.name = name;
		this.rate = rate;
		this.value = value;
	}

	public static string GetAbundanceText (float rate, double amount)
	{
		// A double.MaxValue amount skips capping, so the rate alone picks the label.
		if (amount != double.MaxValue)
		{
			// Smaller amounts cap the rate: with an amount of 500000 and a rate of 0.9, the rate
			// becomes 0.3, which returns "Small"; below 100000 the rate is forced to 0.1, which
			// always returns "Tiny".
			if (amount < 100000f) rate = 0.1f;
			else if (amount < 1000000f) rate = Mathf.Min(rate, 0.3f);
			else if (amount < 3000000f) rate = Mathf.Min(rate, 0.5f);
		}
		if (rate < 0.11f) return Localization.Get("Tiny", true);
		if (rate < 0.35f) return Localization.Get("Small", true);
		if (rate < 0.75f) return Localization.Get("Medium", true);
		if (rate < 1.25f) return Localization.Get("Large", true);
		return Localization.Get("Huge", true);
	}

	/// <summary>
	/// Localized name of the resource
	/// </summary>

	public string localizedName { get { return Localization.Get(name, false); } }

	/// <summary>
	/// Retrieve the state of the compound at the specified temperature.
	/// </summary>

	public Compound.State GetState (double temp) { return compound.GetState(temp); }

	/// <summary>
	/// Save the resource.
	/// </summary>

	public void Serialize (BinaryWriter writer)
	{
		// The write order must match the read order in Deserialize(BinaryReader).
		writer.Write(name);
		writer.Write(value);
		writer.Write(rate);
	}

	/// <summary>
	/// Load the resource.
	/// </summary>

	public void Deserialize (BinaryReader reader)
	{
		name = reader.ReadString();
		// Cleared so the compound property resolves again for the newly read name.
		mComp = null;
		value = reader.ReadDouble();
		rate = reader.ReadSingle();
	}

	/// <summary>
	/// Save the resource.
	/// </summary>

	public void Serialize (DataNode node)
	{
		node.AddChild("name", name);
		node.AddChild("value", value);
		node.AddChild("rate", rate);
	}

	/// <summary>
	/// Load the resource.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		name = node.GetChild<string>("name");
		mComp = null;
		value = node.GetChild<double>("value");
		rate = node.GetChild<float>("rate");
	}
}

using System;
using UnityEngine;
using TNet;

/// <summary>
/// Technology definition, loaded from the game's configuration.
/// Note that the same object needs to exist on the server side, so it needs to be serialized.
/// </summary>

[Serializable]
[DoNotObfuscate]
public class Technology : IDataNodeSerializable
{
	[Tooltip("Technology's name. If changing it, make sure all requirements get updated as well.")]
	public string name;

	[Tooltip("Optional localization key used for the technology's description. If none specified, the name + ' Info' will be used instead.")]
	public string infoKey;

	[Tooltip("Tech's tier affects its cost.")]
	public int tier;

	[Tooltip("If specified, each time this technology gets researched, further technologies of this grade have their tier increased by 1")]
	public string grade;

	[Tooltip("Whether the technology can be researched manually. If not, it's likely an artifact technology.")]
	public bool hidden = false;

	[Tooltip("What other technologies must be unlocked first before this one becomes available.")]
	public List<string> requires;

	[Tooltip("What prefabs get unlocked with this technology.")]
	public List<string> unlocks;

	[Tooltip("What buffs get applied to the faction that researched this technology")]
	public List<string> buffs;

	[Tooltip("For automatic item quality-based unlocks this specifies the name of the item required to unlock this technology")]
	public string itemReq;

	[Tooltip("For automatic item quality-based unlocks this specifies the name of the vehicle required to unlock this technology")]
	public string vehicleReq;

	[Tooltip("For automatic item quality-based unlocks this specifies the quality of the item required to unlock this technology")]
	public int itemTier = 0;

	[Tooltip("Achievement unlocked when this technology gets researched")]
	public string ac;

	// Resources required may not be included by design in direct versus (duel) games, hence marking this field as non-serializable
	[NonSerialized] public List<CompoundRecord> resources;

	/// <summary>
	/// Technology's full name.
	/// </summary>

	public string localizedName { get { return Localization.Get(name, true); } }

	/// <summary>
	/// Technology's description.
	/// </summary>

	public string localizedInfo { get { return Localization.Get(string.IsNullOrEmpty(infoKey) ? name + " Info" : infoKey, true); } }

	/// <summary>
	/// How much tech acceleration factions with this tech should receive. +X% if faction has the required amount of sciences.
	/// </summary>

	static public float inspireBoost { get { return 1f + GameServerConfig.techBoost; } }

	/// <summary>
	/// How much tech acceleration allied factions should receive - the same as for inspire, except this one doesn't have the extra +1 research.
	/// </summary>

	static public float allianceBoost { get { return 1f + GameServerConfig.allyBoost; } }

	/// <summary>
	/// Calculate the cost of researching this technology for the specified faction, given the applicable modifiers.
	/// </summary>

	public double CalculateCost (GameFaction fac)
	{
		int t = tier;
		double b = GameServerConfig.techCost;
		double g = 1.0 + GameServerConfig.techInc;

		// With no faction or no grade, the cost depends only on the configured tier.
		if (fac != null && !string.IsNullOrEmpty(grade))
		{
			List<DataNode> nodes = list.children;

			// Calculate the effective tier based on the upgrades
			for (int i = 0, imax = nodes.size; i < imax; ++i)
			{
				Technology t0 = nodes[i].Get<Technology>();
				if (t0 == null || t0 == this) continue;
				// Every other researched tech sharing this grade raises the effective tier by one.
				// This tech is skipped, so owning it does not raise its own price.
				if (grade == t0.grade && fac.HasTech(t0.name)) ++t;
			}
		}
		// Without upgrades the base cost applies; otherwise it grows geometrically. Example:
		// techCost 100, techInc 0.5, effective tier 3 gives 100 * 1.5^2 = 225. Tiers 0 and 1 both
		// pay the base cost.
		return (t > 1) ? b * MathD.Pow(g, t - 1) : b;
	}

	/// <summary>
	/// Convenience function that returns all available technologies.
	/// </summary>

	static public DataNode list { get { return Game.GetConfig("Tech", true); } }

	[NonSerialized] static System.Collections.Generic.Dictionary<string, Technology> mDict = new System.Collections.Generic.Dictionary<string, Technology>();

	/// <summary>
	/// Invalidate all cached information.
	/// </summary>

	static void Cache () { mDict.Clear(); }

	/// <summary>
	/// Get the technology object by its name.
	/// </summary>

	static public Technology Get (string name, bool createIfMissing = false)
	{
		if (string.IsNullOrEmpty(name)) return null;

		Technology t;

		if (!mDict.TryGetValue(name, out t) || (ReferenceEquals(t, null) && createIfMissing))
		{
			DataNode nodes = list;
			t = nodes.GetChild<Technology>(name);

			if (t == null && createIfMissing)
			{
				t = new Technology();
				t.name = name;
				// The placeholder is hidden so it is never offered for manual research. Adding it
				// to the config node lets list scans find it as well.
				t.hidden = true;
				nodes.SetChild(name, t);
			}
			// Misses are cached as null too. Entries stay until Cache clears the dictionary, but a
			// cached null is looked up again when createIfMissing is set.
			mDict[name] = t;
		}
		return t;
	}

	/// <summary>
	/// Get the technology associated with the specified item, if any.
	/// </summary>

	static public Technology Get (InventoryItem item, GameFaction fac = null, Technology ignore = null)
	{
		// Factions other than the player's own (aka player's allies) should not be auto-unlocking new techs
		if (fac != null && !fac.isPlayerFaction) return null;

		if (item.type == InventoryItem.Type.Currency)
		{
			Compound comp = item.compound;

			if (comp != null)
			{
				// Materials map to a tech through their compound. Other item types are matched by
				// scanning each tech's unlocks, and the first match in config order wins.
				Technology t = Get(comp.tech);

				// The ignore parameter lets a caller skip a tech it is already handling, so the
				// next candidate is returned instead.
				if (!ReferenceEquals(t, null) && ignore != t)
				{
					if (fac == null || !fac.HasTech(t.name))
						return t;
				}
			}
			return null;
		}
		else
		{
			DataNode nodes = list;
			if (nodes == null) return null;

			foreach (DataNode dn in nodes.children)
			{
				Technology t = dn.Get<Technology>();
				if (t == null || t == ignore || t.unlocks == null) continue;

				if (t.unlocks.Contains(item.name))
				{
					if (fac == null || !fac.HasTech(t.name)) return t;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Get the state of the tech for the specified faction.
	/// </summary>

	static public TechState GetTechState (GameFaction fac, string name)
	{
		Technology t = Get(name);
		if (t == null) return TechState.Invalid;

		// This check runs before the prerequisite checks. A researched tech reports Researched
		// even if its requirements are not all unlocked.
		if (fac != null && fac.unlockedResearch != null && fac.unlockedResearch.Contains(name))
			return TechState.Researched;

		if (t.requires == null || t.requires.size == 0)
			return TechState.Researchable;

		// A tech that has requirements but no faction to check them against counts as not yet met.
		if (fac == null)
			return TechState.NeedsPreReq;

		// Check for prerequisites
		if (t.requires != null)
		{
			foreach (string req in t.requires)
			{
				if (fac.unlockedResearch == null || !fac.unlockedResearch.Contains(req))
					return TechState.NeedsPreReq;
			}
		}
		return TechState.Researchable;
	}

	/// <summary>
	/// If this technology requires a prerequisite that hasn't been unlocked already, return the prerequisite.
	/// </summary>

	static public string GetPrerequisite (GameFaction fac, string name)
	{
		Technology t = Get(name);
		if (t == null) return null;
		if (t.requires == null || t.requires.size == 0) return null;

		if (fac == null) return null;
		if (fac.unlockedResearch != null && fac.unlockedResearch.Contains(name)) return null;

		// Returns the first unmet requirement in list order. Null means there are no requirements,
		// no faction, or the tech is already researched.
		foreach (string req in t.requires)
		{
			if (fac.unlockedResearch == null || !fac.unlockedResearch.Contains(req))
				return req;
		}
		return null;
	}

	/// <summary>
	/// Unlock the item's associated technology.
	/// </summary>

	static public void UnlockNextTech (InventoryItem item)
	{
		if (item == null) return;
		GameFaction mine = GameFaction.mine;
		if (mine == null) return;

		List<DataNode> nodes = list.children;

		foreach (DataNode dn in nodes)
		{
			Technology t = dn.Get<Technology>();
			// An itemTier of 0 means the tech is never auto-unlocked. One call can unlock several
			// techs.
			if (t == null || t.itemTier == 0 || mine.HasTech(t.name)) continue;

			// Example: an item of quality 3 unlocks every matching tech with itemTier 1, 2 or 3.
			if (t.itemTier <= item.quality && t.itemReq == item.name)
			{
				mine.UnlockTech(t.name);
			}
		}
	}

	static public void UnlockNextTech (Vehicle v)
	{
		if (v == null) return;
		// The loot tier is rounded, so a value below 0.5 becomes 0 and unlocks nothing.
		int tier = Mathf.RoundToInt(v.lootTier);
		if (tier == 0) return;
		GameFaction mine = v.faction;
		if (mine == null) return;

		List<DataNode> nodes = list.children;
		// When unlockPrefab is set, it replaces the vehicle's prefab for matching against
		// vehicleReq.
		string prefab = string.IsNullOrEmpty(v.unlockPrefab) ? v.prefab : v.unlockPrefab;

		foreach (DataNode dn in nodes)
		{
			Technology t = dn.Get<Technology>();
			if (t == null || t.itemTier == 0 || mine.HasTech(t.name)) continue;

			if (t.itemTier <= tier && t.vehicleReq == prefab)
			{
				mine.UnlockTech(t.name);
			}
		}
	}

	/// <summary>
	/// Status of the technology from the specified faction's perspective.
	/// </summary>

	public enum TechState
	{
		Invalid,
		Researched,
		Researchable,
		NeedsPreReq,
	}

	/// <summary>
	/// Technology doesn't need to store the name as it's used as the node's key in the dictionary.
	/// </summary>

	public void Serialize (DataNode node)
	{
		// The name is the node key, and Deserialize reads it back from node.name.
		node.name = name;
		// Tier is always written. Optional fields are written only when set, so Deserialize falls
		// back to 0, false or null for the rest.
		node.SetChild("tier", tier);
		if (!string.IsNullOrEmpty(grade)) node.SetChild("grade", grade);
		if (!string.IsNullOrEmpty(infoKey)) node.SetChild("infoKey", infoKey);
		if (hidden) node.SetChild("hidden", true);

		// The NonSerialized attribute only affects the built-in serializers. This DataNode path
		// still writes resources whenever there are any.
		if (resources != null && resources.size > 0)
		{
			DataNode res = node.AddChild("Resources");
			for (int i = 0; i < resources.size; ++i)
			{
				CompoundRecord cr = resources.buffer[i];
				res.SetChild(cr.name, cr.value);
			}
		}
		if (requires != null && requires.size > 0) node.SetChild("requires", requires);
		if (unlocks != null && unlocks.size > 0) node.SetChild("unlocks", unlocks);
		if (buffs != null && buffs.size > 0) node.SetChild("buffs", buffs);
		if (!string.IsNullOrEmpty(itemReq)) node.SetChild("itemReq", itemReq);
		if (!string.IsNullOrEmpty(vehicleReq)) node.SetChild("vehicleReq", vehicleReq);
		if (itemTier > 0) node.SetChild("itemTier", itemTier);
		if (!string.IsNullOrEmpty(ac)) node.SetChild("ac", ac);
	}

	/// <summary>
	/// Technology doesn't need to read back the name as it's used as the node's key in the dictionary.
	/// </summary>

	public void Deserialize (DataNode node)
	{
		name = node.name;
		tier = node.GetChild<int>("tier");
		hidden = node.GetChild<bool>("hidden", false);
		requires = node.GetChild<List<string>>("requires");
		unlocks = node.GetChild<List<string>>("unlocks");
		buffs = node.GetChild<List<string>>("buffs");
		grade = node.GetChild<string>("grade");
		infoKey = node.GetChild<string>("infoKey");
		itemReq = node.GetChild<string>("itemReq");
		vehicleReq = node.GetChild<string>("vehicleReq");
		itemTier = node.GetChild<int>("itemTier");
		ac = node.GetChild<string>("ac");

		// Without a Resources child, resources stays null rather than becoming an empty list.
		DataNode res = node.GetChild("Resources", false);
		
		if (res != null)
		{
			resources = new List<CompoundRecord>();

			for (int i = 0; i < res.children.size; ++i)
			{
				DataNode trans = res.children[i];
				resources.Add(new CompoundRecord(trans.name, trans.Get<double>()));
			}
		}
		else resources = null;
	}

	/// <summary>
	/// Comparison operator treats "" and null as equal. Null-string comparisons are also computed based on the technology's name.
	/// </summary>

	public static bool operator == (Technology a, string b) { if (ReferenceEquals(a, null)) return string.IsNullOrEmpty(b); return a.name == b; }
	/// <summary>
	/// A null Technology equals both null and "" on the string side.
	/// </summary>
	public static bool operator != (Technology a, string b) { if (ReferenceEquals(a, null)) return !string.IsNullOrEmpty(b); return a.name != b; }
	/// <summary>
	/// A null Technology converts to an empty string, never to null.
	/// </summary>
	public static implicit operator string (Technology a) { if (ReferenceEquals(a, null)) return string.Empty; return a.name; }
	/// <summary>
	/// The hash depends on both tier and name, so changing the tier changes the hash.
	/// </summary>
	public override int GetHashCode () { return tier + name.GetHashCode(); }

	/// <summary>
	/// If the comparison is done to a string, the name is checked for equality instead of the reference.
	/// </summary>

	public override bool Equals (object obj)
	{
		// When compared with a string, only the name is checked. Other objects must be the same
		// reference.
		if (ReferenceEquals(obj, null)) return ReferenceEquals(this, null);
		if (obj is string) return name == (string)obj;
		return ReferenceEquals(this, obj);
	}
}

using System.IO;
using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// An item held in an inventory, equipped in an attachment point, dropped as loot or given as a reward:
/// a resource (its name is the compound's, its value the amount), an object made from the prefab of the
/// same name, a kit, or a miscellaneous item described by its data ("name", "info", "sprite", "price"...).
/// Its text form (ToASCII, read by FromASCII) is what item links in chat and conversations carry.
/// </summary>

[System.Serializable]
public class InventoryItem : IBinarySerializable
{
	/// <summary>
	/// Kinds of items.
	/// </summary>

	public enum Type
	{
		Currency,	// A resource: 'name' is the compound, 'value' the amount
		Object,		// An object created from the prefab of the same name
		Kit,
		Misc,		// An item described by its data
		Empty,
	}

	/// <summary>
	/// Quality grades, lowest first: the keys of their localized prefixes, and their colours.
	/// The last grade covers every higher quality.
	/// </summary>

	static string[] mQualityKeys = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Heroic" };
	static Color[] mQualityColors =
	{
		new Color(0.9f, 0.9f, 0.9f),
		new Color(0.35f, 1f, 0.35f),
		new Color(0.3f, 0.6f, 1f),
		new Color(0.75f, 0.4f, 1f),
		new Color(1f, 0.6f, 0.1f),
		new Color(1f, 0.25f, 0.25f),
	};

	/// <summary>
	/// Kind of item.
	/// </summary>

	public Type type = Type.Currency;

	/// <summary>
	/// Name of the compound or prefab.
	/// </summary>

	public string name;

	/// <summary>
	/// Amount of the resource.
	/// </summary>

	public double value = 0.0;

	/// <summary>
	/// Quality level: 0 is common, each level above is shown as "+level".
	/// </summary>

	public int quality = 0;

	/// <summary>
	/// Identifier, unique within the inventory holding the item.
	/// </summary>

	public ulong uid = 0;

	/// <summary>
	/// Faction the item belongs to, 0 if it belongs to no one.
	/// </summary>

	public uint faction = 0;

	/// <summary>
	/// Whether the item came with a starter vehicle.
	/// </summary>

	public bool starter = false;

	/// <summary>
	/// Loot the item is bound to: a bound item can only be equipped on an entity of the same loot.
	/// </summary>

	public ulong boundLootID = 0;

	/// <summary>
	/// Set while a quest uses the item.
	/// </summary>

	[System.NonSerialized] public bool questActive = false;

	/// <summary>
	/// Stat modifiers the item's quality levels brought (vehicle parts).
	/// </summary>

	public StatModifiers modifiers;

	DataNode mData;

	public InventoryItem () { }

	/// <summary>
	/// An object made from the named prefab.
	/// </summary>

	public InventoryItem (string name) { this.name = name; type = Type.Object; }

	/// <summary>
	/// An amount of the named resource.
	/// </summary>

	public InventoryItem (string name, double value) { this.name = name; this.value = value; }

	/// <summary>
	/// Whether the item is bound to a loot.
	/// </summary>

	public bool bound { get { return boundLootID != 0; } }

	/// <summary>
	/// Quest items can't be ejected, salvaged, transferred or equipped.
	/// </summary>

	public bool isQuestItem { get { return questActive; } }

	/// <summary>
	/// Items that came with a starter vehicle stay bound to that vehicle's loot.
	/// </summary>

	public bool shouldBeBound { get { return starter; } }

	/// <summary>
	/// Objects can be bound to a loot or to a faction.
	/// </summary>

	public bool isBindable { get { return type == Type.Object && !bound; } }

	/// <summary>
	/// Bind the item to the entity's loot, so that only entities of the same loot can equip it.
	/// </summary>

	public void BindTo (ControllableEntity ent) { boundLootID = ent.boundLootID; }

	/// <summary>
	/// Prefab of an object, null for other kinds of items.
	/// </summary>

	public PrefabManager.Prefab prefab { get { return (type == Type.Object) ? PrefabManager.Get(name) : null; } }

	/// <summary>
	/// Game object of the object's prefab.
	/// </summary>

	public GameObject prefabGO { get { PrefabManager.Prefab pf = prefab; return (pf != null) ? pf.prefab : null; } }

	/// <summary>
	/// Component of the object's prefab.
	/// </summary>

	public T GetComponent<T> () { GameObject go = prefabGO; return (go != null) ? go.GetComponent<T>() : default(T); }

	/// <summary>
	/// Compound of a resource, null for other kinds of items.
	/// </summary>

	public Compound compound { get { return (type == Type.Currency) ? Compound.Get(name) : null; } }

	/// <summary>
	/// Mass in kilograms: the "mass" data if set (such as a stored vehicle's), else the resource's or what the object is made of.
	/// </summary>

	public double mass
	{
		get
		{
			double m = Get<double>("mass");
			if (m != 0.0) return m;
			Compound c = compound;
			if (c != null) return c.GetMassFromMols(value);
			CraftingRequirement cr = GetComponent<CraftingRequirement>();
			return (cr != null) ? cr.totalMass : 0.0;
		}
		set { Set("mass", value); }
	}

	/// <summary>
	/// Price in credits: the "price" data if set, else the resource's price per kilogram times its mass, else the quality's base price.
	/// </summary>

	public double price
	{
		get
		{
			double p = Get<double>("price");
			if (p != 0.0) return p;
			Compound c = compound;
			return (c != null) ? c.price * mass : GetBasePrice(quality);
		}
	}

	/// <summary>
	/// Inventory volume the item takes, in cubic decimeters, at the given temperature (K) and pressure.
	/// </summary>

	public double GetOccupipedVolume (double temp, double pressure)
	{
		if (type == Type.Currency) { Compound c = compound; return (c != null) ? c.GetVolumeFromMols(value, temp, pressure) : 0.0; }
		if (type == Type.Kit) return 0.1;
		if (type == Type.Misc) return Get<float>("vol");
		IInventoryItem ii = GetComponent<IInventoryItem>();
		return (ii != null) ? ii.requiredCargoSpace : 0.0;
	}

	/// <summary>
	/// Technology the faction still needs before the object can be made or equipped, if any.
	/// </summary>

	public Technology GetRequiredTech (GameFaction fac)
	{
		PrefabManager.Prefab pf = prefab;
		return (pf != null) ? Technology.Get(pf.GetMissingTech(fac)) : null;
	}

	/// <summary>
	/// Level check: whether the item's modifiers are stronger than its quality allows, as an edited item's are.
	/// If asked to report, this is reported as cheating; otherwise the modifiers are dropped.
	/// </summary>

	public bool CL (bool report)
	{
		if (modifiers.CalculateLevel() <= quality) return false;
		if (report) return Game.MAC(TNManager.playerName + " has an item whose modifiers exceed its quality");
		modifiers = new StatModifiers();
		return true;
	}

	/// <summary>
	/// Raise the item's quality by the given levels, and by one more for as long as a roll stays under the chance,
	/// each level adding the random modifiers of that quality to a vehicle part.
	/// </summary>

	public void AddRandomModifiers (int levels, float chance, uint seed = 0u)
	{
		RandomGenerator rnd = (seed == 0u) ? new RandomGenerator() : new RandomGenerator(seed);
		while (rnd.value < chance) ++levels;
		VehiclePart part = GetComponent<VehiclePart>();

		for (int i = 0; i < levels; ++i)
		{
			modifiers = StatModifiers.GetImprovedQuality(this, part, (seed == 0u) ? 0u : rnd.GenerateUint());
			++quality;
		}
	}

	/// <summary>
	/// New random part for the tier: a part type from the "Loot" configuration, the part chosen for the tier from the "Parts"
	/// configuration, the tier's quality with a one in four chance of each level above it, and its modifiers.
	/// The same seed gives the same item; 0 gives a new one each time.
	/// </summary>

	static public InventoryItem Generate (int tier, uint seed = 0u)
	{
		RandomGenerator rnd = (seed == 0u) ? new RandomGenerator() : new RandomGenerator(seed);
		List<DataNode> types = Game.GetConfig("Loot", true).children;
		if (types.size == 0) return null;
		string partName = PrefabManager.ChoosePrefab(types.buffer[rnd.Range(types.size)].name, tier, rnd.value);
		if (string.IsNullOrEmpty(partName)) return null;
		InventoryItem item = new InventoryItem(partName);
		item.AddRandomModifiers(Mathf.Max(0, tier), 0.25f, (seed == 0u) ? 0u : rnd.GenerateUint());
		return item;
	}

	/// <summary>
	/// The item dissolves in the world at the position: a stored vehicle comes out there, as it does when ejected.
	/// </summary>

	public void Dissolve (Vector3D pos)
	{
		GameObject go = prefabGO;
		if (go == null || go.GetComponent<ControllableEntity>() == null) return;
		byte[] export = Get<byte[]>("export");
		if (export != null) GameTools.ImportGroup(DataNode.Read(export), pos, Quaternion.identity, faction,
			(WorldGenerator.instanceID != 0) ? WorldGenerator.instanceID : ProceduralTerrain.GetTileID(pos));
		else ControllableEntity.Create(name, pos, Quaternion.identity);
	}

	/// <summary>
	/// Tooltip text: a resource's amount, mass and volume at the temperature and pressure; an object's stats with the item's
	/// modifiers; a miscellaneous item's localized "info".
	/// </summary>

	public void FillTooltipText (StringBuilder sb, double temp, double pressure)
	{
		Compound c = compound;

		if (c != null)
		{
			sb.Append(Compound.GetResourceText(name, value, false, temp));
			sb.Append("\n");
			sb.Append(GameTools.HighlightText("(M) " + Compound.MassToString(mass, c.GetState(temp))));
			sb.Append(", ");
			sb.Append(GameTools.HighlightText(Compound.VolumeToString(GetOccupipedVolume(temp, pressure))));
		}
		else if (type == Type.Object)
		{
			VehiclePart vp = GetComponent<VehiclePart>();
			FactionObject fo = GetComponent<FactionObject>();
			if (vp != null) vp.FillTooltipText(sb, modifiers);
			else if (fo != null) fo.FillTooltipText(sb);
		}
		else
		{
			string info = Get<string>("info");
			if (!string.IsNullOrEmpty(info)) sb.Append(Localization.Get(info));
		}
	}

	/// <summary>
	/// Show or hide the item's tooltip, as loot shows it.
	/// </summary>

	public void OnTooltip (bool show) { LootItem.ShowTooltip(this, show, 293.15f, 1f); }

	/// <summary>
	/// Value of the item's named data, or the type's default if it has none.
	/// </summary>

	public T Get<T> (string key) { return (mData != null) ? mData.GetChild<T>(key) : default(T); }

	/// <summary>
	/// Set the item's named data.
	/// </summary>

	public void Set (string key, object val)
	{
		if (mData == null) mData = new DataNode("data");
		mData.SetChild(key, val);
	}

	/// <summary>
	/// Name shown to the player: the "name" data (localized if "loc" is set), else the localized name.
	/// </summary>

	public string localizedName
	{
		get
		{
			string s = Get<string>("name");
			if (string.IsNullOrEmpty(s)) return Localization.Get(name, false);
			return Get<bool>("loc") ? Localization.Get(s, false) : s;
		}
	}

	/// <summary>
	/// Name shown to the player; setting it names the item (such as a stored vehicle's own name).
	/// </summary>

	public string visibleName { get { return localizedName; } set { Set("name", value); } }

	/// <summary>
	/// Colour of the item's quality.
	/// </summary>

	public Color color { get { return GetQualityColor(quality); } }

	/// <summary>
	/// Title of the item's tooltip: its name and quality level.
	/// </summary>

	public string tooltipTitle { get { return (quality > 0) ? localizedName + " +" + quality : localizedName; } }

	/// <summary>
	/// Name in the quality's colour, with the quality level and the amount of a resource.
	/// </summary>

	public string GetColoredName (bool showQuality = true, bool showAmount = true)
	{
		string s = showQuality ? tooltipTitle : localizedName;
		if (showAmount && type == Type.Currency) s = value.ToString("N0") + " " + s;
		return NGUIText.EncodeColor(s, color);
	}

	/// <summary>
	/// Coloured name linked to the item's text form, for chat lines and conversations ("[url=i:...]").
	/// </summary>

	public string GetClickableName () { return "[url=i:" + ToASCII() + "]" + GetColoredName() + "[/url]"; }

	/// <summary>
	/// Copy of this item. Without keepID the copy gets a new identifier when an inventory takes it.
	/// </summary>

	public InventoryItem Clone (bool keepID)
	{
		InventoryItem item = (InventoryItem)Serialization.FromBytes(typeof(InventoryItem), Serialization.ToBytes(this));
		if (!keepID) item.uid = 0;
		return item;
	}

	/// <summary>
	/// Hash of everything the item holds: any change to the item changes it.
	/// </summary>

	public int CalculateHash ()
	{
		byte[] bytes = Serialization.ToBytes(this);
		int hash = 17;
		for (int i = 0; i < bytes.Length; ++i) hash = hash * 31 + bytes[i];
		return hash;
	}

	/// <summary>
	/// Items are equal when they hold the same identifier, kind, name, amount, quality and data.
	/// </summary>

	public override bool Equals (object obj)
	{
		InventoryItem other = obj as InventoryItem;
		if (ReferenceEquals(other, null)) return false;
		if (ReferenceEquals(other, this)) return true;

		byte[] a = Serialization.ToBytes(this);
		byte[] b = Serialization.ToBytes(other);
		if (a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; ++i) if (a[i] != b[i]) return false;
		return true;
	}

	public override int GetHashCode () { return CalculateHash(); }

	static public bool operator == (InventoryItem a, InventoryItem b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
	static public bool operator != (InventoryItem a, InventoryItem b) { return !(a == b); }

	/// <summary>
	/// Text form of the item, as FromASCII reads it.
	/// </summary>

	public string ToASCII () { return System.Convert.ToBase64String(Serialization.ToBytes(this)); }

	/// <summary>
	/// Item read from its text form, or null if the text is not one.
	/// </summary>

	static public InventoryItem FromASCII (string text)
	{
		try
		{
			return (InventoryItem)Serialization.FromBytes(typeof(InventoryItem), System.Convert.FromBase64String(text));
		}
		catch (System.Exception) { return null; }
	}

	/// <summary>
	/// Write the item.
	/// </summary>

	public void Serialize (BinaryWriter writer)
	{
		writer.Write((byte)type);
		writer.Write(name ?? string.Empty);
		writer.Write(value);
		writer.Write(quality);
		writer.Write(uid);
		writer.Write(faction);
		writer.Write(starter);
		writer.Write(boundLootID);
		modifiers.Serialize(writer);
		writer.WriteObject(mData);
	}

	/// <summary>
	/// Read the item, as Serialize wrote it.
	/// </summary>

	public void Deserialize (BinaryReader reader)
	{
		type = (Type)reader.ReadByte();
		name = reader.ReadString();
		value = reader.ReadDouble();
		quality = reader.ReadInt32();
		uid = reader.ReadUInt64();
		faction = reader.ReadUInt32();
		starter = reader.ReadBoolean();
		boundLootID = reader.ReadUInt64();
		modifiers.Deserialize(reader);
		mData = reader.ReadObject() as DataNode;
	}

	static int GetGrade (int quality) { return Mathf.Clamp(quality, 0, mQualityKeys.Length - 1); }

	/// <summary>
	/// Localized name of the quality's grade, such as "Rare".
	/// </summary>

	static public string GetQualityPrefix (int quality) { return Localization.Get(mQualityKeys[GetGrade(quality)], false); }

	/// <summary>
	/// Colour of the quality's grade.
	/// </summary>

	static public Color GetQualityColor (int quality) { return mQualityColors[GetGrade(quality)]; }

	/// <summary>
	/// Quality (rounded) as the player reads it, such as "Rare +2", optionally in its colour.
	/// </summary>

	static public string GetQualityString (float quality, bool colored = false)
	{
		int q = Mathf.RoundToInt(quality);
		string s = (q > 0) ? GetQualityPrefix(q) + " +" + q : GetQualityPrefix(q);
		return colored ? NGUIText.EncodeColor(s, GetQualityColor(q)) : s;
	}

	/// <summary>
	/// Price of an item of the given quality: 25 credits at quality 0, doubling with each level.
	/// Rounded, it keeps two significant digits.
	/// </summary>

	static public double GetBasePrice (int quality, bool rounded = false)
	{
		double price = 25.0 * System.Math.Pow(2.0, quality);
		if (!rounded || price < 100.0) return price;
		double step = System.Math.Pow(10.0, System.Math.Floor(System.Math.Log10(price)) - 1.0);
		return System.Math.Round(price / step) * step;
	}
}

using System.IO;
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

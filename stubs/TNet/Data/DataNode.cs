// Stand-in for the networking library's DataNode: a named tree of typed values, read from and written to text or binary files.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace TNet
{
/// <summary>
/// A named tree of values. Each node has a name, an optional value of any type Serialization can
/// write, and a list of child nodes.
/// Text form: one line per node, "name = value" (just "name" when the value is null), children
/// indented by one tab more than their parent; the first line is the root. Values: ints and bools
/// as is, strings quoted with \\ \" \n \r \t escapes, other numbers and enums as type(value),
/// vectors, quaternions and colours as type(x, y, z...), byte[] as byte[](base64), objects that
/// only write themselves in binary as type(base64). DataNode values, IDataNodeSerializable objects,
/// arrays and lists are written as their bare type name with their content on the indented lines
/// below (the DataNode itself; the object's serialized children; one " = element" line per element),
/// so a node holding such a value keeps no children of its own.
/// Binary form: a 4-byte header, then each node as its name, its value (Serialization.WriteObject)
/// and its child count followed by the children.
/// </summary>

public class DataNode
{
	/// <summary>
	/// Forms a node can be written in.
	/// </summary>

	public enum SaveType
	{
		Text,
		Binary,
	}

	static byte[] mHeader = { 0, (byte)'D', (byte)'N', 1 };
	static CultureInfo mInv = CultureInfo.InvariantCulture;

	/// <summary>Name of this node.</summary>
	public string name;

	/// <summary>Value held by this node.</summary>
	public object value;

	/// <summary>Child nodes, in order.</summary>
	public List<DataNode> children = new List<DataNode>();

	public DataNode () { }
	public DataNode (string name) { this.name = name; }
	public DataNode (string name, object value) { this.name = name; this.value = value; }

	/// <summary>
	/// Value converted to T (see Serialization.ConvertValue); a null value, or one that can't become a T (an
	/// object of another class, text that is not a number of T's kind), gives T's default, except that an IDataNodeSerializable type is read from the
	/// node's own children when it has some.
	/// </summary>

	public T Get<T> () { return Get<T>(default(T)); }

	/// <summary>
	/// Value converted to T, or the given default when the value is null or can't become a T (see Get<T>()).
	/// </summary>

	public T Get<T> (T defaultValue)
	{
		if (value != null)
		{
			try { return Serialization.Convert<T>(value); }
			catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException) { return defaultValue; }
		}
		if (children.size == 0 || !typeof(IDataNodeSerializable).IsAssignableFrom(typeof(T))) return defaultValue;
		object obj = typeof(T).Create();
		((IDataNodeSerializable)obj).Deserialize(this);
		return (T)obj;
	}

	/// <summary>
	/// Add a new child node.
	/// </summary>

	public DataNode AddChild (string name = null, object value = null)
	{
		DataNode node = new DataNode(name, value);
		children.Add(node);
		return node;
	}

	/// <summary>
	/// Set the value of the first child with this name, adding the child if there is none.
	/// </summary>

	public DataNode SetChild (string name, object value)
	{
		DataNode node = GetChild(name, true);
		node.value = value;
		return node;
	}

	/// <summary>
	/// First child with this name, or null.
	/// </summary>

	public DataNode GetChild (string name) { return GetChild(name, false); }

	/// <summary>
	/// First child with this name; when there is none it is added if createIfMissing is set, null otherwise.
	/// </summary>

	public DataNode GetChild (string name, bool createIfMissing)
	{
		for (int i = 0; i < children.size; ++i)
			if (children.buffer[i].name == name) return children.buffer[i];
		return createIfMissing ? AddChild(name) : null;
	}

	/// <summary>
	/// Value of the named child converted to T, or T's default when the child or its value is missing.
	/// </summary>

	public T GetChild<T> (string name) { return GetChild<T>(name, default(T)); }

	/// <summary>
	/// Value of the named child converted to T, or the given default when the child or its value is missing.
	/// </summary>

	public T GetChild<T> (string name, T defaultValue)
	{
		DataNode node = GetChild(name, false);
		return (node != null) ? node.Get<T>(defaultValue) : defaultValue;
	}

	/// <summary>
	/// Remove the first child with this name. Returns whether there was one.
	/// </summary>

	public bool RemoveChild (string name)
	{
		for (int i = 0; i < children.size; ++i)
		{
			if (children.buffer[i].name == name)
			{
				children.RemoveAt(i);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Node at a slash-separated path of child names ("Args/data"), or null if any part is missing.
	/// </summary>

	public DataNode GetHierarchy (string path)
	{
		DataNode node = this;
		string[] names = path.Split('/');
		for (int i = 0; i < names.Length && node != null; ++i) node = node.GetChild(names[i], false);
		return node;
	}

	/// <summary>
	/// Value at a slash-separated path converted to T, or T's default if the path is missing.
	/// </summary>

	public T GetHierarchy<T> (string path) { return GetHierarchy<T>(path, default(T)); }

	/// <summary>
	/// Value at a slash-separated path converted to T, or the given default if the path or its value is missing.
	/// </summary>

	public T GetHierarchy<T> (string path, T defaultValue)
	{
		DataNode node = GetHierarchy(path);
		return (node != null) ? node.Get<T>(defaultValue) : defaultValue;
	}

	/// <summary>
	/// Set the value at a slash-separated path, creating the nodes along it that are missing; null removes the node.
	/// </summary>

	public DataNode SetHierarchy (string path, object obj)
	{
		DataNode node = this, parent = null;
		string[] names = path.Split('/');
		for (int i = 0; i < names.Length && node != null; ++i) { parent = node; node = node.GetChild(names[i], obj != null); }
		if (obj == null) { if (node != null) parent.RemoveChild(node.name); return null; }
		node.value = obj;
		return node;
	}

	/// <summary>
	/// Remove the value and all children.
	/// </summary>

	public void Clear ()
	{
		value = null;
		children.Clear();
	}

	/// <summary>
	/// Deep copy: child nodes are copied, and so are values of reference types (through their
	/// binary form), so changing the copy leaves this node as it was.
	/// </summary>

	public DataNode Clone ()
	{
		DataNode copy = new DataNode(name, value);

		if (value is DataNode) copy.value = ((DataNode)value).Clone();
		else if (value != null && !(value is string) && !value.GetType().IsValueType)
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				new BinaryWriter(ms).WriteObject(value);
				ms.Position = 0;
				copy.value = new BinaryReader(ms).ReadObject();
			}
			catch (NotSupportedException) { }
		}

		for (int i = 0; i < children.size; ++i) copy.children.Add(children.buffer[i].Clone());
		return copy;
	}

	/// <summary>
	/// Merge another node into this one: its value replaces this one's (only when this one has none,
	/// unless replaceExisting is set), its children are merged into the same-named children here and
	/// copies of the rest are added. Returns whether anything here changed.
	/// </summary>

	public bool Merge (DataNode other, bool replaceExisting = true)
	{
		bool changed = false;

		if (other.value != null && (replaceExisting || value == null) && !other.value.Equals(value))
		{
			value = other.value;
			changed = true;
		}

		for (int i = 0; i < other.children.size; ++i)
		{
			DataNode oc = other.children.buffer[i];
			DataNode mine = GetChild(oc.name, false);

			if (mine == null)
			{
				children.Add(oc.Clone());
				changed = true;
			}
			else if (mine.Merge(oc, replaceExisting)) changed = true;
		}
		return changed;
	}

	/// <summary>
	/// This tree in the given form.
	/// </summary>

	public byte[] ToArray (SaveType type = SaveType.Binary)
	{
		if (type == SaveType.Text) return Encoding.UTF8.GetBytes(ToString());
		MemoryStream ms = new MemoryStream();
		BinaryWriter bw = new BinaryWriter(ms);
		bw.Write(mHeader);
		Write(bw);
		return ms.ToArray();
	}

	/// <summary>
	/// Write this tree to a file in the given form (see Tools.WriteFile for the path and flags).
	/// </summary>

	public bool Write (string path, SaveType type = SaveType.Text, bool inMyDocuments = false, bool allowConfigAccess = false)
	{
		return Tools.WriteFile(path, ToArray(type), inMyDocuments, allowConfigAccess);
	}

	/// <summary>
	/// Read a tree from a file written in either form; null if the file can't be read.
	/// </summary>

	static public DataNode Read (string path, bool allowConfigAccess = false)
	{
		return Read(Tools.ReadFile(path, allowConfigAccess));
	}

	/// <summary>
	/// Read a tree from bytes in either form (the binary header tells them apart); null for no data.
	/// </summary>

	static public DataNode Read (byte[] data)
	{
		if (data == null || data.Length == 0) return null;

		if (data.Length >= mHeader.Length && data[0] == mHeader[0] && data[1] == mHeader[1] && data[2] == mHeader[2] && data[3] == mHeader[3])
			return new BinaryReader(new MemoryStream(data, mHeader.Length, data.Length - mHeader.Length)).ReadDataNode();

		string[] lines = Encoding.UTF8.GetString(data).TrimStart('\uFEFF').Split('\n');
		var depths = new System.Collections.Generic.List<int>();
		var texts = new System.Collections.Generic.List<string>();

		for (int i = 0; i < lines.Length; ++i)
		{
			string line = lines[i].TrimEnd('\r');
			if (i != 0 && line.Length == 0) continue;
			int depth = 0;
			while (depth < line.Length && line[depth] == '\t') ++depth;
			// The root (first line) takes every line after it
			depths.Add(i == 0 ? -1 : depth);
			texts.Add(line.Substring(depth));
		}

		DataNode root = new DataNode();
		ParseText(depths, texts, 0, root);
		return root;
	}

	/// <summary>
	/// Binary form of this tree, without the header.
	/// </summary>

	internal void Write (BinaryWriter bw)
	{
		bw.Write(name ?? "");
		bw.WriteObject(value);
		bw.Write(children.size);
		for (int i = 0; i < children.size; ++i) children.buffer[i].Write(bw);
	}

	/// <summary>
	/// Text form of this tree.
	/// </summary>

	public override string ToString ()
	{
		StringBuilder sb = new StringBuilder();
		WriteText(sb, 0);
		return sb.ToString();
	}

	void WriteText (StringBuilder sb, int depth)
	{
		WriteLine(sb, depth, name, value);
		for (int i = 0; i < children.size; ++i) children.buffer[i].WriteText(sb, depth + 1);
	}

	static void WriteLine (StringBuilder sb, int depth, string name, object value)
	{
		sb.Append('\t', depth).Append(name);

		if (value != null)
		{
			sb.Append(" = ");
			Type t = value.GetType();
			double[] comps = Serialization.GetComponents(value);
			IList items = Serialization.GetElements(value);

			if (value is string)
			{
				sb.Append('"');

				foreach (char c in (string)value)
				{
					if (c == '\\' || c == '"') sb.Append('\\').Append(c);
					else if (c == '\n') sb.Append("\\n");
					else if (c == '\r') sb.Append("\\r");
					else if (c == '\t') sb.Append("\\t");
					else sb.Append(c);
				}
				sb.Append('"');
			}
			else if (value is bool) sb.Append((bool)value ? "true" : "false");
			else if (value is int) sb.Append(((int)value).ToString(mInv));
			else if (t.IsPrimitive || t.IsEnum) sb.Append(Serialization.TypeToName(t)).Append('(').Append(Format(value)).Append(')');
			else if (value is byte[]) sb.Append("byte[](").Append(Convert.ToBase64String((byte[])value)).Append(')');
			else if (comps != null)
			{
				bool dbl = (t == typeof(Vector2D) || t == typeof(Vector3D));
				sb.Append(Serialization.TypeToName(t)).Append('(');
				for (int i = 0; i < comps.Length; ++i)
					sb.Append(i == 0 ? "" : ", ").Append(dbl ? Format(comps[i]) : Format((float)comps[i]));
				sb.Append(')');
			}
			else if (value is IBinarySerializable && !(value is IDataNodeSerializable))
			{
				sb.Append(Serialization.TypeToName(t)).Append('(').Append(Convert.ToBase64String(Serialization.ToBytes((IBinarySerializable)value))).Append(')');
			}
			else
			{
				// Values whose content goes on the lines below
				sb.Append(Serialization.TypeToName(t)).Append('\n');

				if (value is DataNode) ((DataNode)value).WriteText(sb, depth + 1);
				else if (items != null) for (int i = 0; i < items.Count; ++i) WriteLine(sb, depth + 1, "", items[i]);
				else if (value is IDataNodeSerializable)
				{
					DataNode node = new DataNode();
					((IDataNodeSerializable)value).Serialize(node);
					for (int i = 0; i < node.children.size; ++i) node.children.buffer[i].WriteText(sb, depth + 1);
				}
				else throw new NotSupportedException("Unable to write " + t + " as text");
				return;
			}
		}
		sb.Append('\n');
	}

	static string Format (object v)
	{
		if (v is float) return ((float)v).ToString("R", mInv);
		if (v is double) return ((double)v).ToString("R", mInv);
		return (v is IFormattable) ? ((IFormattable)v).ToString(null, mInv) : v.ToString();
	}

	/// <summary>
	/// Fill the node from the text line at this index and the more indented lines after it.
	/// Returns the index of the first line that is not part of it.
	/// </summary>

	static int ParseText (System.Collections.Generic.List<int> depths, System.Collections.Generic.List<string> texts, int index, DataNode node)
	{
		string line = texts[index];
		int depth = depths[index];
		int eq = line.IndexOf(" = ");
		node.name = (eq < 0) ? line : line.Substring(0, eq);
		if (node.name.Length == 0) node.name = null;

		DataNode content = new DataNode();
		for (++index; index < depths.Count && depths[index] > depth; )
			index = ParseText(depths, texts, index, content.AddChild());

		if (eq < 0) node.children = content.children;
		else node.value = ParseValue(line.Substring(eq + 3), content, node);
		return index;
	}

	/// <summary>
	/// Value written as this text. The indented lines below it (content) become the value when its
	/// type takes them, and the node's children otherwise.
	/// </summary>

	static object ParseValue (string s, DataNode content, DataNode node)
	{
		int n;
		float f;
		node.children = content.children;
		if (s == "true") return true;
		if (s == "false") return false;

		if (s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"')
		{
			StringBuilder sb = new StringBuilder();

			for (int i = 1; i < s.Length - 1; ++i)
			{
				char c = s[i];

				if (c == '\\' && i + 1 < s.Length - 1)
				{
					c = s[++i];
					if (c == 'n') c = '\n';
					else if (c == 'r') c = '\r';
					else if (c == 't') c = '\t';
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		if (int.TryParse(s, NumberStyles.Integer, mInv, out n)) return n;
		if (float.TryParse(s, NumberStyles.Float, mInv, out f)) return f;

		int open = s.IndexOf('(');
		bool args = (open > 0 && s[s.Length - 1] == ')');
		Type t = Serialization.NameToType(args ? s.Substring(0, open) : s);
		if (t == null) return s;

		if (args)
		{
			string arg = s.Substring(open + 1, s.Length - open - 2);
			if (t == typeof(byte[])) return Convert.FromBase64String(arg);
			if (t.IsEnum) return Enum.Parse(t, arg);
			if (t.IsPrimitive) return Convert.ChangeType(arg, t, mInv);

			if (Serialization.GetDimensions(t) != 0)
			{
				string[] parts = arg.Split(',');
				double[] comps = new double[parts.Length];
				for (int i = 0; i < parts.Length; ++i) comps[i] = double.Parse(parts[i], NumberStyles.Float, mInv);
				return Serialization.FromComponents(t, comps);
			}

			return Serialization.FromBytes(t, Convert.FromBase64String(arg));
		}

		// Types whose content is on the lines below
		node.children = new List<DataNode>();

		if (t == typeof(DataNode)) return (content.children.size != 0) ? content.children.buffer[0] : new DataNode();

		if (typeof(IDataNodeSerializable).IsAssignableFrom(t))
		{
			object obj = t.Create();
			((IDataNodeSerializable)obj).Deserialize(content);
			return obj;
		}

		if (Serialization.GetElementType(t) != null)
		{
			object[] items = new object[content.children.size];
			for (int i = 0; i < items.Length; ++i) items[i] = content.children.buffer[i].value;
			return Serialization.MakeList(t, items);
		}

		node.children = content.children;
		return s;
	}
}
}

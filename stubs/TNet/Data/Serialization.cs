// Stand-in for the networking library's Serialization helpers: type names, value conversion and typed binary reading and writing.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TNet
{
/// <summary>
/// Type names for the DataNode text and binary forms, conversion of stored values to the type a
/// caller asks for, and BinaryReader/BinaryWriter extensions that read and write any value DataNode
/// can hold (a type byte, the type name for the rest, then the data).
/// </summary>

static public class Serialization
{
	static CultureInfo mInv = CultureInfo.InvariantCulture;

	// Types with a short name and a one-byte code (index + 1) in the binary form.
	static Type[] mTypes = { typeof(bool), typeof(byte), typeof(sbyte), typeof(char), typeof(short), typeof(ushort),
		typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(byte[]),
		typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion), typeof(Color), typeof(Color32),
		typeof(Vector2D), typeof(Vector3D), typeof(DataNode) };

	static string[] mNames = { "bool", "byte", "sbyte", "char", "short", "ushort", "int", "uint", "long", "ulong", "float",
		"double", "string", "byte[]", "Vector2", "Vector3", "Vector4", "Quaternion", "Color", "Color32", "Vector2D", "Vector3D",
		"DataNode" };

	/// <summary>
	/// Name a type is written with: a short name for the common types, T[] for arrays,
	/// Name&lt;T&gt; for generics, the full name (nested types joined with '+') otherwise.
	/// </summary>

	static public string TypeToName (Type t)
	{
		int index = Array.IndexOf(mTypes, t);
		if (index != -1) return mNames[index];
		if (t.IsArray) return TypeToName(t.GetElementType()) + "[]";

		if (t.IsGenericType)
		{
			string s = t.GetGenericTypeDefinition().FullName;
			s = s.Substring(0, s.IndexOf('`')) + "<";
			Type[] args = t.GetGenericArguments();
			for (int i = 0; i < args.Length; ++i) s += (i == 0 ? "" : ",") + TypeToName(args[i]);
			return s + ">";
		}
		return t.FullName;
	}

	/// <summary>
	/// Type of a name written by TypeToName, or null if it is not known.
	/// </summary>

	static public Type NameToType (string name)
	{
		int index = Array.IndexOf(mNames, name);
		if (index != -1) return mTypes[index];

		if (name.EndsWith("[]"))
		{
			Type elem = NameToType(name.Substring(0, name.Length - 2));
			return (elem != null) ? elem.MakeArrayType() : null;
		}

		int lt = name.IndexOf('<');

		if (lt > 0 && name.EndsWith(">"))
		{
			// Split the arguments at the top-level commas
			var args = new System.Collections.Generic.List<Type>();

			for (int i = lt + 1, start = i, depth = 0; i < name.Length; ++i)
			{
				char c = name[i];
				if (c == '<') ++depth;
				else if (c == '>' && depth > 0) --depth;
				else if ((c == ',' && depth == 0) || i == name.Length - 1)
				{
					Type arg = NameToType(name.Substring(start, i - start).Trim());
					if (arg == null) return null;
					args.Add(arg);
					start = i + 1;
				}
			}
			Type def = UnityTools.GetType(name.Substring(0, lt) + "`" + args.Count);
			return (def != null) ? def.MakeGenericType(args.ToArray()) : null;
		}
		return UnityTools.GetType(name);
	}

	/// <summary>
	/// Number of components of the vector-like types (vectors, quaternion, colours), 0 for others.
	/// </summary>

	static public int GetDimensions (Type t)
	{
		if (t == typeof(Vector2) || t == typeof(Vector2D)) return 2;
		if (t == typeof(Vector3) || t == typeof(Vector3D)) return 3;
		if (t == typeof(Vector4) || t == typeof(Quaternion) || t == typeof(Color) || t == typeof(Color32)) return 4;
		return 0;
	}

	/// <summary>
	/// Components of a vector-like value (x, y, z, w or r, g, b, a), or null for other values.
	/// </summary>

	static public double[] GetComponents (object v)
	{
		if (v is Vector2) { var a = (Vector2)v; return new double[] { a.x, a.y }; }
		if (v is Vector3) { var a = (Vector3)v; return new double[] { a.x, a.y, a.z }; }
		if (v is Vector4) { var a = (Vector4)v; return new double[] { a.x, a.y, a.z, a.w }; }
		if (v is Quaternion) { var a = (Quaternion)v; return new double[] { a.x, a.y, a.z, a.w }; }
		if (v is Color) { var a = (Color)v; return new double[] { a.r, a.g, a.b, a.a }; }
		if (v is Color32) { var a = (Color32)v; return new double[] { a.r, a.g, a.b, a.a }; }
		if (v is Vector2D) { var a = (Vector2D)v; return new double[] { a.x, a.y }; }
		if (v is Vector3D) { var a = (Vector3D)v; return new double[] { a.x, a.y, a.z }; }
		return null;
	}

	/// <summary>
	/// Vector-like value of the given type made of the given components (missing ones are 0),
	/// or null if the type is not vector-like.
	/// </summary>

	static public object FromComponents (Type t, double[] c)
	{
		double[] v = new double[4];
		for (int i = 0; i < c.Length && i < 4; ++i) v[i] = c[i];
		float x = (float)v[0], y = (float)v[1], z = (float)v[2], w = (float)v[3];
		if (t == typeof(Vector2)) return new Vector2(x, y);
		if (t == typeof(Vector3)) return new Vector3(x, y, z);
		if (t == typeof(Vector4)) return new Vector4(x, y, z, w);
		if (t == typeof(Quaternion)) return new Quaternion(x, y, z, w);
		if (t == typeof(Color)) return new Color(x, y, z, w);
		if (t == typeof(Color32)) return new Color32((byte)v[0], (byte)v[1], (byte)v[2], (byte)v[3]);
		if (t == typeof(Vector2D)) return new Vector2D(v[0], v[1]);
		if (t == typeof(Vector3D)) return new Vector3D(v[0], v[1], v[2]);
		return null;
	}

	/// <summary>
	/// Element type of an array, the library's List or a generic List; null for other types.
	/// </summary>

	static public Type GetElementType (Type t)
	{
		if (t.IsArray) return t.GetElementType();
		if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) ||
			t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))) return t.GetGenericArguments()[0];
		return null;
	}

	/// <summary>
	/// The elements of an array or list value, or null if the value is not one.
	/// </summary>

	static public IList GetElements (object v)
	{
		if (v == null || GetElementType(v.GetType()) == null) return null;
		if (v is IList) return (IList)v;
		return (IList)v.GetType().GetMethod("ToArray", Type.EmptyTypes).Invoke(v, null);
	}

	/// <summary>
	/// Array or list of the given type holding the given elements (converted to its element type).
	/// </summary>

	static public object MakeList (Type t, IList items)
	{
		Type elem = GetElementType(t);
		Array a = Array.CreateInstance(elem, items.Count);
		for (int i = 0; i < items.Count; ++i) a.SetValue(ConvertValue(items[i], elem), i);
		if (t.IsArray) return a;

		object list = Activator.CreateInstance(t);
		MethodInfo add = t.GetMethod("Add", new Type[] { elem });
		for (int i = 0; i < a.Length; ++i) add.Invoke(list, new object[] { a.GetValue(i) });
		return list;
	}

	/// <summary>
	/// Binary form of an object that writes itself.
	/// </summary>

	static public byte[] ToBytes (IBinarySerializable obj)
	{
		MemoryStream ms = new MemoryStream();
		obj.Serialize(new BinaryWriter(ms));
		return ms.ToArray();
	}

	/// <summary>
	/// Object of the given type read from its binary form.
	/// </summary>

	static public object FromBytes (Type type, byte[] data)
	{
		object obj = type.Create();
		((IBinarySerializable)obj).Deserialize(new BinaryReader(new MemoryStream(data)));
		return obj;
	}

	/// <summary>
	/// Convert a stored value to the requested type: numbers, strings and enums into each other,
	/// the engine's and the library's conversion operators, vector-like types into each other by
	/// their components, and arrays and lists element by element. Null gives the type's default.
	/// </summary>

	static public object ConvertValue (object value, Type type)
	{
		if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
		Type vt = value.GetType();
		if (type.IsAssignableFrom(vt)) return value;

		if (type.IsEnum)
		{
			if (value is string) return Enum.Parse(type, (string)value, true);
			return Enum.ToObject(type, System.Convert.ToInt64(value, mInv));
		}

		if (type == typeof(string)) return (value is IFormattable) ? ((IFormattable)value).ToString(null, mInv) : value.ToString();
		if (type.IsPrimitive && value is IConvertible) return System.Convert.ChangeType(value, type, mInv);

		// Conversion operators declared on either type
		MethodInfo op = FindOperator(type, vt, type) ?? FindOperator(vt, vt, type);
		if (op != null) return op.Invoke(null, new object[] { value });

		double[] comps = GetComponents(value);
		object v = (comps != null) ? FromComponents(type, comps) : null;
		if (v != null) return v;

		IList items = GetElements(value);
		if (items != null && GetElementType(type) != null) return MakeList(type, items);
		throw new InvalidCastException("Unable to convert " + vt + " to " + type);
	}

	static MethodInfo FindOperator (Type owner, Type from, Type to)
	{
		foreach (MethodInfo mi in owner.GetMethods(BindingFlags.Public | BindingFlags.Static))
		{
			if ((mi.Name == "op_Implicit" || mi.Name == "op_Explicit") && mi.ReturnType == to &&
				mi.GetParameters()[0].ParameterType == from) return mi;
		}
		return null;
	}

	/// <summary>
	/// Convert a stored value to T (see ConvertValue).
	/// </summary>

	static public T Convert<T> (object value) { return (T)ConvertValue(value, typeof(T)); }

	/// <summary>
	/// Write a value of any type DataNode can hold: a type byte (0 for null), the type's name for
	/// types without a byte of their own, then the value.
	/// </summary>

	static public void WriteObject (this BinaryWriter bw, object obj)
	{
		if (obj == null) { bw.Write((byte)0); return; }
		Type t = obj.GetType();
		int code = Array.IndexOf(mTypes, t) + 1;

		if (code == 0)
		{
			bw.Write((byte)255);
			bw.Write(TypeToName(t));
		}
		else bw.Write((byte)code);

		int dims = GetDimensions(t);
		IList items;

		if (obj is string) bw.Write((string)obj);
		else if (obj is byte[]) { bw.Write(((byte[])obj).Length); bw.Write((byte[])obj); }
		else if (obj is DataNode) ((DataNode)obj).Write(bw);
		else if (t.IsEnum) bw.Write(System.Convert.ToInt64(obj, mInv));
		else if (t.IsPrimitive) WritePrimitive(bw, obj);
		else if (dims != 0)
		{
			double[] c = GetComponents(obj);

			for (int i = 0; i < dims; ++i)
			{
				if (t == typeof(Color32)) bw.Write((byte)c[i]);
				else if (t == typeof(Vector2D) || t == typeof(Vector3D)) bw.Write(c[i]);
				else bw.Write((float)c[i]);
			}
		}
		else if (obj is IBinarySerializable) ((IBinarySerializable)obj).Serialize(bw);
		else if (obj is IDataNodeSerializable)
		{
			DataNode node = new DataNode();
			((IDataNodeSerializable)obj).Serialize(node);
			node.Write(bw);
		}
		else if ((items = GetElements(obj)) != null)
		{
			bw.Write(items.Count);
			for (int i = 0; i < items.Count; ++i) bw.WriteObject(items[i]);
		}
		else throw new NotSupportedException("Unable to serialize " + t);
	}

	static void WritePrimitive (BinaryWriter bw, object obj)
	{
		switch (Type.GetTypeCode(obj.GetType()))
		{
			case TypeCode.Boolean: bw.Write((bool)obj); break;
			case TypeCode.Byte: bw.Write((byte)obj); break;
			case TypeCode.SByte: bw.Write((sbyte)obj); break;
			case TypeCode.Char: bw.Write((char)obj); break;
			case TypeCode.Int16: bw.Write((short)obj); break;
			case TypeCode.UInt16: bw.Write((ushort)obj); break;
			case TypeCode.Int32: bw.Write((int)obj); break;
			case TypeCode.UInt32: bw.Write((uint)obj); break;
			case TypeCode.Int64: bw.Write((long)obj); break;
			case TypeCode.UInt64: bw.Write((ulong)obj); break;
			case TypeCode.Single: bw.Write((float)obj); break;
			default: bw.Write((double)obj); break;
		}
	}

	/// <summary>
	/// Read a value written by WriteObject.
	/// </summary>

	static public object ReadObject (this BinaryReader br)
	{
		int code = br.ReadByte();
		if (code == 0) return null;
		Type t = (code == 255) ? NameToType(br.ReadString()) : mTypes[code - 1];
		if (t == null) throw new TypeLoadException("Unknown type in the data");

		int dims = GetDimensions(t);

		if (t == typeof(string)) return br.ReadString();
		if (t == typeof(byte[])) return br.ReadBytes(br.ReadInt32());
		if (t == typeof(DataNode)) return br.ReadDataNode();
		if (t.IsEnum) return Enum.ToObject(t, br.ReadInt64());

		if (t.IsPrimitive)
		{
			switch (Type.GetTypeCode(t))
			{
				case TypeCode.Boolean: return br.ReadBoolean();
				case TypeCode.Byte: return br.ReadByte();
				case TypeCode.SByte: return br.ReadSByte();
				case TypeCode.Char: return br.ReadChar();
				case TypeCode.Int16: return br.ReadInt16();
				case TypeCode.UInt16: return br.ReadUInt16();
				case TypeCode.Int32: return br.ReadInt32();
				case TypeCode.UInt32: return br.ReadUInt32();
				case TypeCode.Int64: return br.ReadInt64();
				case TypeCode.UInt64: return br.ReadUInt64();
				case TypeCode.Single: return br.ReadSingle();
				default: return br.ReadDouble();
			}
		}

		if (dims != 0)
		{
			double[] c = new double[dims];

			for (int i = 0; i < dims; ++i)
			{
				if (t == typeof(Color32)) c[i] = br.ReadByte();
				else if (t == typeof(Vector2D) || t == typeof(Vector3D)) c[i] = br.ReadDouble();
				else c[i] = br.ReadSingle();
			}
			return FromComponents(t, c);
		}

		if (typeof(IBinarySerializable).IsAssignableFrom(t))
		{
			object obj = t.Create();
			((IBinarySerializable)obj).Deserialize(br);
			return obj;
		}

		if (typeof(IDataNodeSerializable).IsAssignableFrom(t))
		{
			object obj = t.Create();
			((IDataNodeSerializable)obj).Deserialize(br.ReadDataNode());
			return obj;
		}

		object[] items = new object[br.ReadInt32()];
		for (int i = 0; i < items.Length; ++i) items[i] = br.ReadObject();
		return MakeList(t, items);
	}

	/// <summary>
	/// Write a DataNode tree (binary form, without the file header).
	/// </summary>

	static public void Write (this BinaryWriter bw, DataNode node) { node.Write(bw); }

	/// <summary>
	/// Read a DataNode tree written by Write(DataNode).
	/// </summary>

	static public DataNode ReadDataNode (this BinaryReader br)
	{
		DataNode node = new DataNode(br.ReadString());
		if (node.name.Length == 0) node.name = null;
		node.value = br.ReadObject();
		int count = br.ReadInt32();
		for (int i = 0; i < count; ++i) node.children.Add(br.ReadDataNode());
		return node;
	}

	/// <summary>Write a 2D vector as two floats.</summary>
	static public void Write (this BinaryWriter bw, Vector2 v) { bw.Write(v.x); bw.Write(v.y); }

	/// <summary>Write a double-precision 2D vector as two doubles.</summary>
	static public void Write (this BinaryWriter bw, Vector2D v) { bw.Write(v.x); bw.Write(v.y); }

	/// <summary>Write a colour as four bytes (r, g, b, a).</summary>
	static public void Write (this BinaryWriter bw, Color32 c) { bw.Write(c.r); bw.Write(c.g); bw.Write(c.b); bw.Write(c.a); }

	/// <summary>Read a 2D vector written by Write(Vector2).</summary>
	static public Vector2 ReadVector2 (this BinaryReader br) { float x = br.ReadSingle(); return new Vector2(x, br.ReadSingle()); }

	/// <summary>Read a 2D vector written by Write(Vector2D).</summary>
	static public Vector2D ReadVector2D (this BinaryReader br) { double x = br.ReadDouble(); return new Vector2D(x, br.ReadDouble()); }

	/// <summary>Read a colour written by Write(Color32).</summary>
	static public Color32 ReadColor32 (this BinaryReader br) { return new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte()); }
}
}

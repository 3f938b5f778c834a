// Stand-in for the networking library's FieldOrProperty: one reflection wrapper over a field or a property.
using System;
using System.Reflection;

namespace TNet
{
/// <summary>
/// A field or a property of a type, read and written the same way.
/// </summary>

public class FieldOrProperty
{
	FieldInfo mField;
	PropertyInfo mProp;

	const BindingFlags mFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	/// <summary>Wrapper of the given field.</summary>
	static public FieldOrProperty Create (Type type, FieldInfo field) { return new FieldOrProperty { mField = field }; }

	/// <summary>Wrapper of the given property.</summary>
	static public FieldOrProperty Create (Type type, PropertyInfo prop) { return new FieldOrProperty { mProp = prop }; }

	/// <summary>
	/// Wrapper of the type's field or property with this name (public or not, inherited too), or null.
	/// </summary>

	static public FieldOrProperty Create (Type type, string name)
	{
		for (Type t = type; t != null; t = t.BaseType)
		{
			FieldInfo fi = t.GetField(name, mFlags);
			if (fi != null) return Create(type, fi);
			PropertyInfo pi = t.GetProperty(name, mFlags);
			if (pi != null) return Create(type, pi);
		}
		return null;
	}

	/// <summary>Member name.</summary>
	public string name { get { return (mField != null) ? mField.Name : mProp.Name; } }

	/// <summary>Type of the member's value.</summary>
	public Type type { get { return (mField != null) ? mField.FieldType : mProp.PropertyType; } }

	/// <summary>Whether the value can be set.</summary>
	public bool canWrite { get { return (mField != null) ? !mField.IsInitOnly && !mField.IsLiteral : mProp.CanWrite; } }

	MemberInfo member { get { return (mField != null) ? (MemberInfo)mField : mProp; } }

	/// <summary>The member's value on the target.</summary>
	public object GetValue (object target) { return (mField != null) ? mField.GetValue(target) : mProp.GetValue(target, null); }

	/// <summary>The member's value on the target converted to T.</summary>
	public T GetValue<T> (object target) { return Serialization.Convert<T>(GetValue(target)); }

	/// <summary>
	/// Set the member's value on the target, converted to the member's type.
	/// </summary>

	public void SetValue (object target, object value, object[] index = null)
	{
		value = Serialization.ConvertValue(value, type);
		if (mField != null) mField.SetValue(target, value);
		else mProp.SetValue(target, value, index);
	}

	/// <summary>First attribute of type T on the member, or null.</summary>
	public T GetAttribute<T> () where T : Attribute { T[] all = GetAttributes<T>(); return (all != null) ? all[0] : null; }

	/// <summary>All attributes of type T on the member, or null if there are none.</summary>

	public T[] GetAttributes<T> () where T : Attribute
	{
		object[] attrs = member.GetCustomAttributes(typeof(T), true);
		if (attrs.Length == 0) return null;
		T[] result = new T[attrs.Length];
		attrs.CopyTo(result, 0);
		return result;
	}

	/// <summary>Whether the member has an attribute of type T.</summary>
	public bool HasAttribute<T> () where T : Attribute { return member.IsDefined(typeof(T), true); }
}
}

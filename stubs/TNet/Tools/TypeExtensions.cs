// Stand-in for the networking library's reflection extensions: cached method lists, calls by name and field or property values by name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TNet
{
/// <summary>
/// A method found by reflection, with its parameters.
/// </summary>

public class CachedMethodInfo
{
	public MethodInfo method;
	public ParameterInfo[] parameters;
}

/// <summary>
/// Reflection data of a type, looked up once per set of binding flags.
/// </summary>

public class CachedType
{
	public Type type;
	Dictionary<BindingFlags, List<CachedMethodInfo>> mMethods = new Dictionary<BindingFlags, List<CachedMethodInfo>>();

	/// <summary>
	/// Methods of the type matching the flags.
	/// </summary>

	public List<CachedMethodInfo> GetMethods (BindingFlags flags)
	{
		List<CachedMethodInfo> list;

		if (!mMethods.TryGetValue(flags, out list))
		{
			list = new List<CachedMethodInfo>();
			foreach (MethodInfo mi in type.GetMethods(flags))
				list.Add(new CachedMethodInfo { method = mi, parameters = mi.GetParameters() });
			mMethods[flags] = list;
		}
		return list;
	}
}

/// <summary>
/// Reflection helpers used by the options and conversation code.
/// </summary>

static public class TypeExtensions
{
	static Dictionary<Type, CachedType> mCache = new Dictionary<Type, CachedType>();

	/// <summary>
	/// Cached reflection data of the type.
	/// </summary>

	static public CachedType GetCache (this Type type)
	{
		CachedType ct;
		lock (mCache) if (!mCache.TryGetValue(type, out ct)) mCache[type] = ct = new CachedType { type = type };
		return ct;
	}

	/// <summary>
	/// New instance of the type, using its parameterless constructor (even a non-public one).
	/// </summary>

	static public object Create (this Type type) { return Activator.CreateInstance(type, true); }

	/// <summary>
	/// Call the target's method (public or not, its own or inherited) with this name whose parameters
	/// take the given arguments. Returns whether there was one.
	/// </summary>

	static public bool Invoke (object target, string methodName, params object[] args)
	{
		CachedMethodInfo cm = FindMethod(target, methodName, args);
		if (cm != null) cm.method.Invoke(target, args);
		return cm != null;
	}

	/// <summary>
	/// Call the target's method with this name (as Invoke does) and return its result; null if there
	/// is no such method.
	/// </summary>

	static public object InvokeGetResult (this object target, string methodName, params object[] args)
	{
		CachedMethodInfo cm = FindMethod(target, methodName, args);
		return (cm != null) ? cm.method.Invoke(target, args) : null;
	}

	static CachedMethodInfo FindMethod (object target, string methodName, object[] args)
	{
		List<CachedMethodInfo> methods = target.GetType().GetCache().GetMethods(BindingFlags.Instance | BindingFlags.Static |
			BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

		for (int i = 0; i < methods.size; ++i)
		{
			CachedMethodInfo cm = methods.buffer[i];
			if (cm.method.Name != methodName || cm.parameters.Length != args.Length) continue;
			bool match = true;

			for (int b = 0; b < args.Length && match; ++b)
				match = (args[b] == null) ? !cm.parameters[b].ParameterType.IsValueType : cm.parameters[b].ParameterType.IsInstanceOfType(args[b]);

			if (match) return cm;
		}
		return null;
	}

	/// <summary>
	/// Value of the target's field or property with this name converted to T, or the default when
	/// there is no such member.
	/// </summary>

	static public T GetFieldOrPropertyValue<T> (this object target, string name, T defaultValue = default(T))
	{
		FieldOrProperty fp = FieldOrProperty.Create(target.GetType(), name);
		return (fp != null) ? fp.GetValue<T>(target) : defaultValue;
	}
}
}

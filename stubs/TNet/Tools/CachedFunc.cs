// Stand-in for the networking library's CachedFunc: a method found on an object, ready to be called with arguments.
using System.Reflection;

namespace TNet
{
/// <summary>
/// A method of an object (a remote call's target), kept with its parameters.
/// </summary>

public class CachedFunc
{
	/// <summary>Object the method is called on (null for static methods).</summary>
	public object obj;

	/// <summary>The method.</summary>
	public MethodInfo mi;

	ParameterInfo[] mParams;

	/// <summary>Parameters of the method.</summary>
	public ParameterInfo[] parameters { get { if (mParams == null) mParams = mi.GetParameters(); return mParams; } }

	/// <summary>
	/// Call the method, converting each argument to its parameter's type. Returns the method's result.
	/// </summary>

	public object Execute (params object[] args)
	{
		ParameterInfo[] pis = parameters;
		object[] list = new object[pis.Length];
		for (int i = 0; i < pis.Length; ++i) list[i] = Serialization.ConvertValue(i < args.Length ? args[i] : null, pis[i].ParameterType);
		return mi.Invoke(obj, list);
	}
}
}

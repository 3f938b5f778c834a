using UnityEngine;
using System;
using TNet;

/// <summary>
/// The attribute can be thought of as a type of string enumeration, where the 'enum' values are the names of the conversions.
/// </summary>

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public sealed class ConversionListAttribute : StringEnumAttribute
{
	string mValidator;
	string[] mValues;

	public ConversionListAttribute (string validator = null)
	{
		mValidator = validator;
	}

	public override string[] GetValues (object target)
	{
		// The list is rebuilt on every call when a validator is set; otherwise it is built once.
		if (mValues == null || !string.IsNullOrEmpty(mValidator))
		{
			var dn = Compound.conversion;
			var count = dn.children.size;
			var list = new TNet.List<string>();

			for (int i = 0; i < count; ++i)
			{
				var node = dn.children.buffer[i];

				if (!string.IsNullOrEmpty(mValidator))
				{
					// Unlike the compound list, the validator receives the whole node, not just
					// its name.
					object val = target.InvokeGetResult(mValidator, node);

					// If returned true, validator is essentially saying "include me in the list"
					if (val == null || val.GetType() != typeof(bool) || !(bool)val) continue;
				}
				// Kept in data tree order, with no sorting.
				list.Add(node.name);
			}

			mValues = list.ToArray();
		}
		return mValues;
	}
}

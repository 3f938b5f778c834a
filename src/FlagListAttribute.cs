/*
 * Supplies auto-complete entries for a string field from the FlagList text resource, one non-empty
 * line per entry, with a final "..." entry appended.
 */
using UnityEngine;
using TNet;

/// <summary>
/// String auto-complete attribute.
/// </summary>

[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
public sealed class FlagListAttribute : StringEnumAttribute
{
	string mValidator;
	public FlagListAttribute (string validator = null) { mValidator = validator; }
	string[] mValues;

	public override string[] GetValues (object target)
	{
		// The list is cached after the first successful load, except when a validator was given,
		// which reloads the resource on every call; a missing resource returns the previous list,
		// or null.
		if (mValues == null || !string.IsNullOrEmpty(mValidator))
		{
			var text = Resources.Load<TextAsset>("FlagList");

			if (text != null)
			{
				var file = text.ToString();
				// FlagObject's texture setter treats "..." as a request to type a custom name.
				file += "\n...";
				mValues = file.Split(new char[] { '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
			}
		}
		return mValues;
	}
}

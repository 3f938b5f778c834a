// Stand-in for the UI library's bitmap fonts (UIFont, BMFont, BMGlyph): a font's glyph table, answering which characters it has.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One character of a bitmap font.
/// </summary>

[System.Serializable]
public class BMGlyph
{
	/// <summary>
	/// The character's code.
	/// </summary>

	public int index;
}

/// <summary>
/// A bitmap font's glyph table.
/// </summary>

[System.Serializable]
public class BMFont
{
	/// <summary>
	/// The font's glyphs.
	/// </summary>

	public List<BMGlyph> glyphs = new List<BMGlyph>();

	[System.NonSerialized] Dictionary<int, BMGlyph> mDict;

	/// <summary>
	/// The glyph of the character, or null if the font does not have it.
	/// </summary>

	public BMGlyph GetGlyph (int index)
	{
		if (mDict == null || mDict.Count != glyphs.Count)
		{
			mDict = new Dictionary<int, BMGlyph>();
			for (int i = 0; i < glyphs.Count; ++i) mDict[glyphs[i].index] = glyphs[i];
		}
		BMGlyph g;
		return mDict.TryGetValue(index, out g) ? g : null;
	}
}

/// <summary>
/// A font asset of the UI library.
/// </summary>

public class UIFont : MonoBehaviour
{
	/// <summary>
	/// The font's glyph table.
	/// </summary>

	public BMFont bmFont = new BMFont();
}

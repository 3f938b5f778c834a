// Stand-in for the UI library's NGUIText: the text markup helpers ([RRGGBB] colours, [-], [b]..., [url=...] links).
using System.Text;
using UnityEngine;

/// <summary>
/// Helpers for the library's inline text markup.
/// </summary>

static public class NGUIText
{
	static readonly string[] mTags = { "[-]", "[b]", "[i]", "[u]", "[s]", "[c]", "[t]", "[/b]", "[/i]", "[/u]", "[/s]", "[/c]", "[/t]", "[sub]", "[sup]", "[/sub]", "[/sup]", "[/url]" };

	/// <summary>
	/// Length of the markup symbol starting at the index, or 0 if there is none there.
	/// </summary>

	static public int ParseSymbol (string text, int index)
	{
		if (index >= text.Length || text[index] != '[') return 0;

		for (int i = 0; i < mTags.Length; ++i)
			if (string.CompareOrdinal(text, index, mTags[i], 0, mTags[i].Length) == 0) return mTags[i].Length;

		if (string.CompareOrdinal(text, index, "[url=", 0, 5) == 0)
		{
			int end = text.IndexOf(']', index);
			return (end == -1) ? 0 : end - index + 1;
		}

		// Colour [RRGGBB], [RRGGBBAA] and alpha [AA]
		int close = text.IndexOf(']', index);
		int len = close - index - 1;
		if (len != 2 && len != 6 && len != 8) return 0;
		for (int i = index + 1; i < close; ++i) if (!System.Uri.IsHexDigit(text[i])) return 0;
		return len + 2;
	}

	/// <summary>
	/// The text without any markup symbols.
	/// </summary>

	static public string StripSymbols (string text)
	{
		if (text == null) return null;
		StringBuilder sb = new StringBuilder(text.Length);

		for (int i = 0; i < text.Length; )
		{
			int len = ParseSymbol(text, i);
			if (len > 0) { i += len; continue; }
			sb.Append(text[i++]);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Six hex digits (RRGGBB) of the colour.
	/// </summary>

	static public string EncodeColor (Color c) { return ColorUtility.ToHtmlStringRGBA(c).Substring(0, 6); }

	/// <summary>
	/// The text wrapped in the colour's markup: [RRGGBB]text[-].
	/// </summary>

	static public string EncodeColor (string text, Color c) { return "[" + EncodeColor(c) + "]" + text + "[-]"; }

	/// <summary>
	/// Whether the character is white space (a word ends there).
	/// </summary>

	static public bool IsSpace (int ch) { return ch == ' ' || ch == '\t' || ch == '\n' || ch == '\r' || ch == 0x200B || ch == 0x200A || ch == 0x2009; }

	/// <summary>
	/// Whether the position lies inside an existing [url=...]...[/url] span.
	/// </summary>

	static bool IsInsideLink (string text, int pos)
	{
		int open = (pos > 0) ? text.LastIndexOf("[url=", pos - 1, System.StringComparison.Ordinal) : -1;
		if (open == -1) return false;
		int close = text.IndexOf("[/url]", open, System.StringComparison.Ordinal);
		return close == -1 || close >= pos;
	}

	/// <summary>
	/// Turn every plain http:// or https:// address into a link: [url=address]prefix+address+suffix[/url].
	/// Addresses already inside a link are left alone.
	/// </summary>

	static public void ReplaceLinks (ref string text, string prefix = null, string suffix = null)
	{
		for (int index = 0; index < text.Length; )
		{
			int start = text.IndexOf("http://", index, System.StringComparison.Ordinal);
			int secure = text.IndexOf("https://", index, System.StringComparison.Ordinal);
			if (start == -1 || (secure != -1 && secure < start)) start = secure;
			if (start == -1) break;

			if (IsInsideLink(text, start)) { index = start + 7; continue; }

			int end = start;
			while (end < text.Length && !IsSpace(text[end]) && text[end] != '[') ++end;
			string link = text.Substring(start, end - start);
			string rep = "[url=" + link + "]" + prefix + link + suffix + "[/url]";
			text = text.Substring(0, start) + rep + text.Substring(end);
			index = start + rep.Length;
		}
	}

	/// <summary>
	/// Find the keyword (ignoring case) at or after the index and make it a link to the address.
	/// Returns false when the keyword is not found; the index moves past what was handled.
	/// </summary>

	static public bool InsertHyperlink (ref string text, ref int index, string keyword, string link, string prefix = null, string suffix = null)
	{
		int start = text.IndexOf(keyword, index, System.StringComparison.OrdinalIgnoreCase);
		if (start == -1) return false;

		if (IsInsideLink(text, start))
		{
			index = start + keyword.Length;
			return true;
		}

		string rep = "[url=" + link + "]" + prefix + text.Substring(start, keyword.Length) + suffix + "[/url]";
		text = text.Substring(0, start) + rep + text.Substring(start + keyword.Length);
		index = start + rep.Length;
		return true;
	}
}

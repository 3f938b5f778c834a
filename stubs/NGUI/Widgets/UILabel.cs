// Stand-in for the UI library's UILabel: a widget holding text, font size and effect colour; links are found by laying the text out on a grid of half-font-size wide characters.
using UnityEngine;

/// <summary>
/// A text widget.
/// </summary>

public class UILabel : UIWidget
{
	[SerializeField] string mText = "";
	[SerializeField] int mFontSize = 16;
	[SerializeField] Color mEffectColor = Color.black;

	/// <summary>
	/// Text shown, with the library's markup.
	/// </summary>

	public string text { get { return mText; } set { mText = value ?? ""; } }

	/// <summary>
	/// Font size in pixels (also the line height).
	/// </summary>

	public int fontSize { get { return mFontSize; } set { mFontSize = value; } }

	/// <summary>
	/// Colour of the shadow or outline effect.
	/// </summary>

	public Color effectColor { get { return mEffectColor; } set { mEffectColor = value; } }

	/// <summary>
	/// Show the value of the progress bar or slider that is raising its event, as a percentage.
	/// </summary>

	public void SetCurrentPercent ()
	{
		if (UIProgressBar.current != null) text = Mathf.RoundToInt(UIProgressBar.current.value * 100f) + "%";
	}

	/// <summary>
	/// Index into the text of the character at the world position, or -1. Lines start at the top-left
	/// corner, each fontSize pixels high; each character is half as wide.
	/// </summary>

	int GetCharacterIndexAtPosition (Vector3 worldPos)
	{
		Vector3 local = cachedTransform.InverseTransformPoint(worldPos);
		Vector3 tl = localCorners[1];
		int line = Mathf.FloorToInt((tl.y - local.y) / mFontSize);
		if (line < 0 || local.x < tl.x) return -1;
		float x = tl.x;

		for (int i = 0, ln = 0; i < mText.Length; )
		{
			int sym = NGUIText.ParseSymbol(mText, i);
			if (sym > 0) { i += sym; continue; }
			char ch = mText[i];
			if (ch == '\n') { ++ln; x = tl.x; ++i; continue; }

			if (ln == line)
			{
				x += mFontSize * 0.5f;
				if (local.x < x) return i;
			}
			++i;
		}
		return -1;
	}

	/// <summary>
	/// Address of the [url=...] link under the world position, or null.
	/// </summary>

	public string GetUrlAtPosition (Vector3 worldPos)
	{
		int index = GetCharacterIndexAtPosition(worldPos);
		if (index == -1) return null;
		int open = mText.LastIndexOf("[url=", index, System.StringComparison.Ordinal);
		if (open == -1) return null;
		int close = mText.IndexOf("[/url]", open, System.StringComparison.Ordinal);
		if (close != -1 && close < index) return null;
		int end = mText.IndexOf(']', open);
		return mText.Substring(open + 5, end - open - 5);
	}
}

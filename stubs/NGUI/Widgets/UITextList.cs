// Stand-in for the UI library's UITextList: a label that keeps the last 100 paragraphs added to it, one per line.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// A scrolling text list (chat windows and logs).
/// </summary>

public class UITextList : MonoBehaviour
{
	/// <summary>
	/// Label the paragraphs are shown on (the one on this object when not set).
	/// </summary>

	public UILabel textLabel;

	[System.NonSerialized] List<string> mParagraphs = new List<string>();

	/// <summary>
	/// Number of paragraphs held.
	/// </summary>

	public int paragraphCount { get { return mParagraphs.Count; } }

	/// <summary>
	/// Add a paragraph, dropping the oldest past 100.
	/// </summary>

	public void Add (string text)
	{
		mParagraphs.Add(text);
		while (mParagraphs.Count > 100) mParagraphs.RemoveAt(0);
		Rebuild();
	}

	/// <summary>
	/// Remove every paragraph.
	/// </summary>

	public void Clear () { mParagraphs.Clear(); Rebuild(); }

	void Rebuild ()
	{
		if (textLabel == null) textLabel = GetComponent<UILabel>();
		if (textLabel == null) return;
		StringBuilder sb = new StringBuilder();

		for (int i = 0; i < mParagraphs.Count; ++i)
		{
			if (i > 0) sb.Append('\n');
			sb.Append(mParagraphs[i]);
		}
		textLabel.text = sb.ToString();
	}
}

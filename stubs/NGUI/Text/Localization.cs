// Stand-in for the UI library's Localization: key/value text per language read from CSV data; an unknown key returns the key.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Localized strings: a table of keys with one column per language.
/// </summary>

static public class Localization
{
	/// <summary>
	/// Loads a named data file (used for "Localization" when nothing has been loaded yet).
	/// </summary>

	public delegate byte[] LoadFunction (string path);

	/// <summary>
	/// Custom loader the game sets; the library asks it for data it has not been given.
	/// </summary>

	static public LoadFunction loadFunction;

	static List<string> mLanguages = new List<string>();
	static Dictionary<string, string[]> mDictionary = new Dictionary<string, string[]>();
	static string mLanguage;
	static int mColumn = 0;

	/// <summary>
	/// Currently selected language. Defaults to the saved choice, else the first column of the data.
	/// </summary>

	static public string language
	{
		get
		{
			if (mLanguage == null)
			{
				EnsureLoaded();
				string lang = PlayerPrefs.GetString("Language", mLanguages.Count > 0 ? mLanguages[0] : "English");
				Select(lang);
			}
			return mLanguage;
		}
		set
		{
			EnsureLoaded();
			Select(value);
			PlayerPrefs.SetString("Language", value);
		}
	}

	static void Select (string lang)
	{
		mLanguage = lang;
		mColumn = mLanguages.IndexOf(lang);
		if (mColumn < 0) mColumn = 0;
	}

	static void EnsureLoaded ()
	{
		if (mDictionary.Count == 0 && loadFunction != null)
		{
			byte[] bytes = loadFunction("Localization");
			if (bytes != null) LoadCSV(bytes, false);
		}
	}

	/// <summary>
	/// Read CSV data: the first row is "KEY,Language1,Language2...", every other row a key and its texts.
	/// Quoted fields may hold commas, doubled quotes and line breaks. Without merge, the old data is replaced.
	/// </summary>

	static public bool LoadCSV (byte[] bytes, bool merge = false)
	{
		if (bytes == null) return false;
		List<List<string>> rows = ParseCSV(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
		if (rows.Count == 0 || rows[0].Count < 2) return false;

		if (!merge)
		{
			mLanguages.Clear();
			mDictionary.Clear();
		}

		List<string> header = rows[0];
		int[] columns = new int[header.Count];

		for (int i = 1; i < header.Count; ++i)
		{
			int col = mLanguages.IndexOf(header[i]);
			if (col < 0) { col = mLanguages.Count; mLanguages.Add(header[i]); }
			columns[i] = col;
		}

		for (int r = 1; r < rows.Count; ++r)
		{
			List<string> row = rows[r];
			if (row.Count < 2 || string.IsNullOrEmpty(row[0])) continue;
			string[] vals = GetRow(row[0]);
			for (int i = 1; i < row.Count && i < header.Count; ++i) vals[columns[i]] = row[i];
		}
		if (mLanguage != null) Select(mLanguage);
		return true;
	}

	static string[] GetRow (string key)
	{
		string[] vals;

		if (!mDictionary.TryGetValue(key, out vals) || vals.Length < mLanguages.Count)
		{
			string[] old = vals;
			vals = new string[mLanguages.Count];
			if (old != null) old.CopyTo(vals, 0);
			mDictionary[key] = vals;
		}
		return vals;
	}

	static List<List<string>> ParseCSV (string text)
	{
		List<List<string>> rows = new List<List<string>>();
		List<string> row = new List<string>();
		StringBuilder sb = new StringBuilder();
		bool quoted = false;

		for (int i = 0; i <= text.Length; ++i)
		{
			char c = (i < text.Length) ? text[i] : '\n';

			if (quoted)
			{
				if (c != '"') sb.Append(c);
				else if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); ++i; }
				else quoted = false;
			}
			else if (c == '"') quoted = true;
			else if (c == ',') { row.Add(sb.ToString()); sb.Length = 0; }
			else if (c == '\r') continue;
			else if (c == '\n')
			{
				row.Add(sb.ToString());
				sb.Length = 0;
				if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
				row = new List<string>();
			}
			else sb.Append(c);
		}
		return rows;
	}

	/// <summary>
	/// Set one key's text for a language, adding the language and the key as needed.
	/// </summary>

	static public void Set (string language, string key, string value)
	{
		int col = mLanguages.IndexOf(language);
		if (col < 0) { col = mLanguages.Count; mLanguages.Add(language); }
		GetRow(key)[col] = value;
		if (mLanguage != null) Select(mLanguage);
	}

	/// <summary>
	/// Localized text of the key in the current language; the key itself when there is none.
	/// </summary>

	static public string Get (string key, bool warnIfMissing = true)
	{
		if (string.IsNullOrEmpty(key)) return key;
		string lang = language;
		string[] vals;

		if (mDictionary.TryGetValue(key, out vals))
		{
			if (mColumn < vals.Length && !string.IsNullOrEmpty(vals[mColumn])) return vals[mColumn];
			if (vals.Length > 0 && !string.IsNullOrEmpty(vals[0])) return vals[0];
		}
		if (warnIfMissing) Debug.LogWarning("Localization key not found: '" + key + "' for language " + lang);
		return key;
	}

	/// <summary>
	/// Localized text of the key used as a format string for the parameters.
	/// </summary>

	static public string Format (string key, params object[] parameters) { return string.Format(Get(key), parameters); }

	/// <summary>
	/// Whether the key is in the data, in any language.
	/// </summary>

	static public bool Exists (string key) { EnsureLoaded(); return key != null && mDictionary.ContainsKey(key); }

	/// <summary>
	/// Whether the key has a text in the current language.
	/// </summary>

	static public bool Has (string key)
	{
		string lang = language;
		string[] vals;
		return key != null && mDictionary.TryGetValue(key, out vals) && mColumn < vals.Length && !string.IsNullOrEmpty(vals[mColumn]);
	}
}

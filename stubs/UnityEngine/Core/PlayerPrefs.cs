// Stand-in for the engine's PlayerPrefs: int, float and string settings kept in a file, so a value set in one run is read in the next.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
/// <summary>
/// Settings by key, kept in 'prefs.txt' under Application.persistentDataPath and written on every change.
/// </summary>

static public class PlayerPrefs
{
	static Dictionary<string, object> mValues;

	static string path { get { return Path.Combine(Application.persistentDataPath, "prefs.txt"); } }

	static Dictionary<string, object> values
	{
		get
		{
			if (mValues != null) return mValues;
			mValues = new Dictionary<string, object>();
			if (!File.Exists(path)) return mValues;

			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				string[] p = line.Split('\t');
				if (p.Length != 3) continue;
				string key = Unescape(p[1]), val = Unescape(p[2]);
				if (p[0] == "i") mValues[key] = int.Parse(val, CultureInfo.InvariantCulture);
				else if (p[0] == "f") mValues[key] = float.Parse(val, CultureInfo.InvariantCulture);
				else mValues[key] = val;
			}
			return mValues;
		}
	}

	static string Escape (string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

	static string Unescape (string s)
	{
		StringBuilder sb = new StringBuilder();

		for (int i = 0; i < s.Length; ++i)
		{
			char c = s[i];
			if (c == '\\' && i + 1 < s.Length)
			{
				c = s[++i];
				c = (c == 't') ? '\t' : (c == 'n') ? '\n' : (c == 'r') ? '\r' : c;
			}
			sb.Append(c);
		}
		return sb.ToString();
	}

	static void Set (string key, object value)
	{
		values[key] = value;
		StringBuilder sb = new StringBuilder();

		foreach (KeyValuePair<string, object> kv in mValues)
		{
			string type = (kv.Value is int) ? "i" : (kv.Value is float) ? "f" : "s";
			string val = (kv.Value is float) ? ((float)kv.Value).ToString("R", CultureInfo.InvariantCulture) : System.Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
			sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(val)).Append('\n');
		}

		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, sb.ToString());
	}

	static T Get<T> (string key, T defaultValue)
	{
		object val;
		return (values.TryGetValue(key, out val) && val is T) ? (T)val : defaultValue;
	}

	/// <summary>
	/// Whether a value is stored under the key.
	/// </summary>

	static public bool HasKey (string key) { return values.ContainsKey(key); }

	/// <summary>
	/// Integer stored under the key, or the default if none is.
	/// </summary>

	static public int GetInt (string key, int defaultValue = 0) { return Get(key, defaultValue); }

	/// <summary>
	/// Store an integer.
	/// </summary>

	static public void SetInt (string key, int value) { Set(key, value); }

	/// <summary>
	/// Float stored under the key, or the default if none is.
	/// </summary>

	static public float GetFloat (string key, float defaultValue = 0f) { return Get(key, defaultValue); }

	/// <summary>
	/// Store a float.
	/// </summary>

	static public void SetFloat (string key, float value) { Set(key, value); }

	/// <summary>
	/// String stored under the key, or the default if none is.
	/// </summary>

	static public string GetString (string key, string defaultValue = "") { return Get(key, defaultValue); }

	/// <summary>
	/// Store a string.
	/// </summary>

	static public void SetString (string key, string value) { Set(key, value); }
}
}

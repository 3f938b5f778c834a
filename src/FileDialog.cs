/// <summary>
/// Shows Windows Forms save and open dialogs limited to one file extension and remembers, per
/// extension, the last folder and base filename in PlayerPrefs. The short overloads read stored
/// values under keys made of the extension plus " path" or " filename", falling back to the
/// documents folder. They then call the dialog overloads and write back parts of any non-empty
/// result. A cancelled dialog returns null and leaves the stored values unchanged.
/// </summary>
static public class FileDialog
{
	/// <summary>
	/// Show the Save File dialog and return the selected filename.
	/// </summary>

	static public string ShowSave (string extension)
	{
		string extKey = extension + " filename";
		string filename = UnityEngine.PlayerPrefs.GetString(extKey);
		string result = ShowSave(filename, extension);
		// Only the name without extension is kept, so "C:\Docs\map.xml" stores "map" and the
		// dialog adds ".xml" back next time.
		if (!string.IsNullOrEmpty(result)) UnityEngine.PlayerPrefs.SetString(extKey, System.IO.Path.GetFileNameWithoutExtension(result));
		return result;
	}

	static public string ShowSave(string filename, string extension)
	{
		string path = extension + " path";
		string dir = UnityEngine.PlayerPrefs.GetString (path, TNet.Tools.GetDocumentsPath());
		string result = ShowSave(dir, filename, extension, null);
		// The chosen file's folder is stored so the next dialog for this extension opens there.
		if (!string.IsNullOrEmpty(result)) UnityEngine.PlayerPrefs.SetString(path, System.IO.Path.GetDirectoryName(result));
		return result;
	}

	static public string ShowOpen(string extension)
    {
        string path = extension + " path";
        string filenameKey = extension + " filename";
        string dir = UnityEngine.PlayerPrefs.GetString(path, TNet.Tools.GetDocumentsPath());
        string filename = UnityEngine.PlayerPrefs.GetString(filenameKey);
        string result = ShowOpen(dir, filename, extension);
        if (!string.IsNullOrEmpty(result))
        {
            UnityEngine.PlayerPrefs.SetString(path, System.IO.Path.GetDirectoryName(result));
            UnityEngine.PlayerPrefs.SetString(filenameKey, System.IO.Path.GetFileNameWithoutExtension(result));
        }
        return result;
    }

	static public string ShowSave(string path, string filename, string extension, string prefsName = null)
    {
		System.Windows.Forms.SaveFileDialog fb = new System.Windows.Forms.SaveFileDialog();
		fb.InitialDirectory = path;
		// For filename "map" and extension "xml" the dialog starts with "map.xml".
		fb.FileName = filename + '.' + extension;
		// A filter is "label|pattern". With only one pair, FilterIndex 1 (1-based) selects it.
		fb.Filter = "Files (*." + extension + ")|*." + extension;
		fb.FilterIndex = 1;

		// The path parameter is reused to hold the result: the chosen full path on OK, null
		// otherwise.
		path = fb.ShowDialog() == System.Windows.Forms.DialogResult.OK ? fb.FileName : null;
		fb.Dispose();
		return path;
	}

	static public string ShowOpen(string path, string filename, string extension)
	{
		System.Windows.Forms.OpenFileDialog fb = new System.Windows.Forms.OpenFileDialog();
		fb.InitialDirectory = path;
		fb.FileName = filename + '.' + extension;
		fb.Filter = "Files (*." + extension + ")|*." + extension;
		fb.FilterIndex = 1;

		path = fb.ShowDialog() == System.Windows.Forms.DialogResult.OK ? fb.FileName : null;
		fb.Dispose();
		return path;
	}
}

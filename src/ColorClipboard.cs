using UnityEngine;

/// <summary>
/// Attached to the clipboard that stores the color scheme for quick saving and loading.
/// </summary>

public class ColorClipboard : MonoBehaviour
{
	public ColorClipboardSwatch[] swatches;
	private TNet.List<ColorScheme> mSchemes = new TNet.List<ColorScheme>();
	const string mExtension = ".bytes";
    const string mPath = "Clipboard/";

	/// <summary>
	/// Remember what the desired color paletes are and go from there.
	/// </summary>

	void Start ()
	{
		for (int i = 0; i < swatches.Length; ++i)
		{
			// There is one scheme per swatch, and the list index matches the swatch index.
			mSchemes.Add(new ColorScheme(ColorScheme.Type.Vehicle));
			var swatch = swatches[i].GetComponent<ColorClipboardSwatch>();
			var cachedGO = swatch.gameObject;
			UIEventListener.Get(cachedGO).onClick = OnClickSwatch;
		}
	}

	/// <summary>
	/// Event onClick responder.
	/// </summary>

	void OnClickSwatch(GameObject go)
	{
		UIGenericPopupList instance = UIGenericPopupList.instance;
		if (instance == null)
		{
			Debug.LogWarning("Need a popup list to work with");
			return;
		}

		ColorClipboardSwatch swatch = go.GetComponent<ColorClipboardSwatch>();
		instance.Clear();
		instance.onChange.Clear();
		instance.isLocalized = true;
		instance.AddItem("ClipboardLoad", () => { ColorPicker.instance.LoadPalette(swatch.scheme); });
		instance.AddItem("ClipboardSave", () => { ColorPicker.instance.SavePalette(swatch.paletteIndex); });
		instance.Show();
	}

	/// <summary>
	/// Load all the color schemes from file.
	/// </summary>

	public void LoadSwatches()
	{
        string path = TNet.Tools.GetDocumentsPath(mPath + fileName + mExtension);
		TNet.DataNode dn = TNet.DataNode.Read(path);

		// With no file, the default schemes are shown.
		if (dn == null)
		{
			UpdateSwatches();
			return;
		}

		for (int i = 0; i < dn.children.Count; ++i)
		{
			// Extra entries in the file are ignored. If the file has fewer entries, the remaining
			// slots keep their defaults.
			if (i >= mSchemes.size) break;
			TNet.DataNode child = dn.children[i];

			// Children are matched by position, not by the number in their name.
			if (child.name.StartsWith("Scheme"))
			{
				ColorScheme scheme = child.Get<ColorScheme>();
				// Fallback for files written in the older layout.
				if (scheme == null) scheme = ColorScheme.OldStyleLoad(child, ColorScheme.Type.Vehicle);
				mSchemes[i] = scheme;
			}
		}
		UpdateSwatches();
	}

	/// <summary>
	/// Save all the color schemes to file.
	/// </summary>

	void SaveSwatches ()
	{
		TNet.DataNode dn = new TNet.DataNode();

		for (int i = 0; i < mSchemes.size; ++i)
		{
			// Names match the "Scheme" prefix that LoadSwatches checks for.
			dn.AddChild("Scheme" + i, mSchemes[i]);
		}
        string path = TNet.Tools.GetDocumentsPath(mPath + fileName + mExtension);
		dn.Write(path, TNet.DataNode.SaveType.Text, true, false);
	}

	/// <summary>
	/// Save the current color scheme to the desired index.
	/// </summary>

	public void Save (int number, ColorScheme scheme)
	{
		// An out-of-range slot changes nothing, but the file is still rewritten.
		if (number < mSchemes.size) mSchemes[number].CopyFrom(scheme);
		SaveSwatches();
	}

	/// <summary>
	/// Retrieve the object saved at the specified position.
	/// </summary>

	public ColorScheme Load (int number)
	{
		if (number < mSchemes.size) return mSchemes[number];
		return null;
	}

	/// <summary>
	/// Update all swatches with their appropriate color.
	/// </summary>

	public void UpdateSwatches()
	{
		int max = Mathf.Min(mSchemes.size, swatches.Length);

		for (int i = 0; i < max; ++i)
		{
			swatches[i].SetColors(mSchemes[i]);
		}
	}

	public string fileName = "ColorClipboard";
}

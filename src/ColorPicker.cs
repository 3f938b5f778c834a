using UnityEngine;
using TNet;

/// <summary>
/// Logic that drives the Color Picker window.
/// </summary>

public class ColorPicker : MonoBehaviour
{
	public class ColorInfo
	{
		public Vector4 HSB;
		public Vector4 specularHSB;
		public float metallic;
		public float smoothness;

		/// <summary>
		/// HSB.w holds the albedo alpha. The specular-alpha slider edits it, and Refresh uses it to
		/// blend the specular swatch.
		/// </summary>
		public Color rgba { get { return ColorConverter.HSBtoRGB(HSB); } set { HSB = ColorConverter.RGBtoHSB(value); } }
		public Color rgbNoAlpha { get { Color ret = ColorConverter.HSBtoRGB(HSB); ret.a = 1f; return ret; } }

		public Color specularRGB { set { specularHSB = ColorConverter.RGBtoHSB(value); } }
		public Color specularRGBA { get { return ColorConverter.HSBtoRGB(specularHSB); } set { specularHSB = ColorConverter.RGBtoHSB(value); } }
		public Color specularNoAlpha { get { Color ret = ColorConverter.HSBtoRGB(specularHSB); ret.a = 1f; return ret; } }

		public Vector4 fullHue { get { return ColorConverter.HSBtoRGB(new Vector4(HSB.x, 1f, 1f, 1f)); } }
		public Vector4 fullSpecularHue { get { return ColorConverter.HSBtoRGB(new Vector4(specularHSB.x, 1f, 1f, 1f)); } }
	}

	public UIPanel rootPanel;
	public UISprite[] colors;
	public UISprite[] specularSwatch;
	public UIHuePicker hue;
	public UITexture saturationBrightness;
	public UIInput hexColor;
	public UISlider metallic;
	public UISlider smoothness;
	public UISlider specularAlpha;
	public UIToggle saveFaction;
	public UISprite[] propertyColors;
	public UIWidget colorSwatchHolder;
	public bool showSpecular = true;

	bool mRefresh;
	bool mStart;
	TNet.List<ColorInfo> mColors = new TNet.List<ColorInfo>();
	UISaturationBrightnessPicker mSaturationBrightnessPicker;
	EnableDisableListener mListener;

	int mMaterial;
	int mProperty;
	ColorPickerData mSource;
	ColorClipboard mClipboard;

	/// <summary>
	/// UIToggle group ids. Tab object names are parsed as indices by GetTabIndex.
	/// </summary>
	const int materialGroup = 2;
	const int propertyGroup = 3;

	// Material components
	const int albedo = 0;
	const int specular = 1;

	static ColorPicker mInstance;

	/// <summary>
	/// Global access point, if it exists.
	/// </summary>

	static public ColorPicker instance { get { return mInstance; } }

	static public bool isOpen
	{
		get
		{
			if (mInstance == null) return false;
			return (UIWindow.current == mInstance.rootPanel);
		}
	}

	void Start ()
	{
		mInstance = this;
		// The window starts hidden. It is opened through UIWindow.Show.
		rootPanel.gameObject.SetActive(false);
		mSaturationBrightnessPicker = saturationBrightness.GetComponent<UISaturationBrightnessPicker>();
		mClipboard = GetComponent<ColorClipboard>();
	}

	void OnEnable ()
	{
		mListener = rootPanel.GetComponent<EnableDisableListener>();
		mListener.onEnable += WindowOnEnable;
		mListener.onDisable += WindowOnDisable;
	}

	void OnDisable ()
	{
		if (mListener != null)
		{
			mListener.onEnable -= WindowOnEnable;
			mListener.onDisable -= WindowOnDisable;
		}
	}

	/// <summary>
	/// Convenience function -- open up the window.
	/// </summary>

	public void Show (Vehicle entity)
	{
		mSource = new ColorPickerData(entity);
		mSource.onEntityNull = OnEntityNull;
		UIWindow.Show(rootPanel, false);
		mRefresh = true;
	}

	/// <summary>
	/// Convenience function -- open up the window.
	/// </summary>

	public void Show (FactionEntity entity, ColorScheme.Type type)
	{
		mSource = new ColorPickerData(entity, type);
		mSource.onEntityNull = OnEntityNull;
		UIWindow.Show(rootPanel, false);
		mRefresh = true;
	}

	/// <summary>
	/// It is expected that the vehicle is not null at this point.
	/// Update function, as called by the UIWindow that references this interface.
	/// </summary>

	System.Collections.IEnumerator WindowUpdate ()
	{
		// The loop ends once another window becomes current.
		while (UIWindow.current == rootPanel)
		{
			// For some reason it won't start automatically
			if (!mStart) OnMaterialTabPressed();

			if (mRefresh)
			{
				// For some reason the popup window allows the mouse to go through it causing the roll-off color to appear
				if (UIPopupList.isOpen) UIPopupList.Close();
				Refresh();
			}
			yield return new WaitForEndOfFrame();
		}
	}

	/// <summary>
	/// Start updating color pallete.
	/// </summary>

	public void WindowOnEnable ()
	{
		// Returns false when the entity is gone. By then the window has been asked to close.
		bool enable = mSource.WindowOnEnable(mColors);
		if (!enable) return;

		AdjustDialog();
		// Stops any earlier update loop so only one runs at a time.
		StopAllCoroutines();
		StartCoroutine("WindowUpdate");
		mRefresh = true;
	}

	/// <summary>
	/// Stop updating the appearance.
	/// </summary>

	public void WindowOnDisable ()
	{
		if (mSource != null) mSource.LocalColorReset();
	}

	/// <summary>
	/// Final save.
	/// </summary>

	public void Save ()
	{
		mSource.SetColors(mColors, saveFaction.value);
		UIWindow.Close(rootPanel);
	}

	/// <summary>
	/// Refresh the UI.
	/// </summary>

	public void Refresh ()
	{
		// mMaterial is -1 when no material tab is active.
		if (mMaterial < 0) return;
		mRefresh = false;

		ColorInfo ci = mColors[mMaterial];

		// Expects colors and specularSwatch to hold at least mColors.size entries, which is four
		// after loading.
		for (int i = 0; i < mColors.size; ++i)
		{
			specularSwatch[i].gameObject.SetActive(showSpecular);

			if (showSpecular)
			{
				Color clr = mColors[i].rgbNoAlpha;
				// With alpha 1 the swatch shows pure specular. With alpha 0 it shows the albedo
				// color.
				Color spe = Color.Lerp(mColors[i].specularNoAlpha, clr, 1f - mColors[i].rgba.a);
				colors[i].color = clr;
				specularSwatch[i].color = spe;
			}
			else
			{
				colors[i].color = mColors[i].rgbNoAlpha;
			}
		}

		// Update the material colors
		if (mMaterial >= 0)
		{
			propertyColors[albedo].color = ci.rgbNoAlpha;
			propertyColors[specular].color = ci.specularNoAlpha;
		}

		if (mProperty < 0) mProperty = albedo;

		if (mProperty == albedo)
		{
			saturationBrightness.color = ci.fullHue;
			mSaturationBrightnessPicker.Select(ci.HSB.y, ci.HSB.z, false);
			hue.Select(ci.HSB.x, false);
			hexColor.value = ColorUtility.ToHtmlStringRGBA(ci.rgba);
		}
		else if (mProperty == specular)
		{
			saturationBrightness.color = ci.fullSpecularHue;
			mSaturationBrightnessPicker.Select(ci.specularHSB.y, ci.specularHSB.z, false);
			hue.Select(ci.specularHSB.x, false);
			// Specular is always shown as opaque, which matches OnHexSubmitted forcing its alpha
			// to 1.
			hexColor.value = ColorUtility.ToHtmlStringRGBA(ci.specularNoAlpha);
		}

		metallic.value = ci.metallic;
		smoothness.value = ci.smoothness;
		specularAlpha.value = ci.HSB.w;

		// Pushes the edit to the entity as a preview. Nothing is stored until Save.
		mSource.LocalColorUpdate(mColors);
	}

	/// <summary>
	/// Material tab has changed.
	/// </summary>

	public void OnMaterialTabPressed ()
	{
		mMaterial = GetTabIndex(materialGroup);

		if (!mStart)
		{
			mStart = true;
		}
		mRefresh = true;

		if (showSpecular)
		{
			// Switching material resets the property tab to albedo.
			UIToggle toggle = propertyColors[0].GetComponentInParent<UIToggle>();
			toggle.value = true;
		}
		OnPropertyTabPressed();
	}

	/// <summary>
	/// Property tab has changed.
	/// </summary>

	public void OnPropertyTabPressed ()
	{
		mProperty = GetTabIndex(propertyGroup);
		mRefresh = true;
	}

	/// <summary>
	/// Adjust the size of the window.
	/// </summary>

	void AdjustDialog ()
	{
		specularAlpha.transform.parent.gameObject.SetActive(showSpecular);
		colorSwatchHolder.gameObject.SetActive(showSpecular);
		// Faction saving is off each time the window opens. It is shown only to faction owners.
		saveFaction.value = false;
		saveFaction.gameObject.SetActive(mSource.canSaveFaction);
		mClipboard.LoadSwatches();
	}

	/// <summary>
	/// Hue has changed.
	/// </summary>

	public void OnHueChanged ()
	{
		if (mMaterial < 0 || mProperty < 0) return;
		ColorInfo ci = mColors[mMaterial];

		if (mProperty == albedo)
		{
			ci.HSB.x = UIHuePicker.current.value;
		}
		else if (mProperty == specular)
		{
			ci.specularHSB.x = UIHuePicker.current.value;
		}
		mRefresh = true;
	}

	/// <summary>
	/// Saturation-Brightness value has changed.
	/// </summary>

	public void OnSaturationBrightnessChanged ()
	{
		if (mMaterial < 0 || mProperty < 0) return;
		ColorInfo ci = mColors[mMaterial];

		if (mProperty == albedo)
		{
			ci.HSB.y = UISaturationBrightnessPicker.current.saturation;
			ci.HSB.z = UISaturationBrightnessPicker.current.brightness;
		}
		else if (mProperty == specular)
		{
			ci.specularHSB.y = UISaturationBrightnessPicker.current.saturation;
			ci.specularHSB.z = UISaturationBrightnessPicker.current.brightness;
		}
		mRefresh = true;
	}

	/// <summary>
	/// The text has changed.
	/// </summary>

	public void OnHexSubmitted ()
	{
		if (mMaterial < 0 || mProperty < 0) return;
		int tab = GetTabIndex(materialGroup);
		if (tab < 0) return;

		Color c = Color.white;
		// The input field holds the hex digits without the leading '#'.
		if (!ColorUtility.TryParseHtmlString("#" + hexColor.value, out c)) { mRefresh = true; return; }

		ColorInfo ci = mColors[mMaterial];

		if (mProperty == albedo)
		{
			ci.rgba = c;
		}
		else if (mProperty == specular)
		{
			c.a = 1f;
			ci.specularRGBA = c;
		}
		mRefresh = true;
	}

	/// <summary>
	/// Update the appropriate faction color.
	/// But don't save it just yet -- that is done in a separate step.
	/// </summary>

	public void OnMetalChanged()
	{
		if (mMaterial < 0) return;
		ColorInfo ci = mColors[mMaterial];
		ci.metallic = UIProgressBar.current.value;
		mRefresh = true;
	}

	/// <summary>
	/// Update the appropriate faction color.
	/// But don't save it just yet -- that is done in a separate step.
	/// </summary>

	public void OnSmoothnessChanged()
	{
		if (mMaterial < 0) return;
		ColorInfo ci = mColors[mMaterial];
		ci.smoothness = UIProgressBar.current.value;
		mRefresh = true;
	}

	/// <summary>
	/// Update the appropriate faction color.
	/// But don't save it just yet -- that is done in a separate step.
	/// </summary>

	public void OnSpecularAlphaChanged ()
	{
		if (mMaterial < 0) return;
		ColorInfo ci = mColors[mMaterial];
		// This slider edits the albedo alpha, not the specular color.
		ci.HSB.w = UIProgressBar.current.value;
		mRefresh = true;
	}

	/// <summary>
	/// Load the saved color scheme.
	/// </summary>

	public void LoadPalette (ColorScheme scheme)
	{
		mSource.SetScheme(scheme, mColors);
		mRefresh = true;
		mClipboard.UpdateSwatches();
	}

	/// <summary>
	/// Save the current palette.
	/// </summary>

	public void SavePalette (int slot)
	{
		mClipboard.Save(slot, mSource.GetScheme());
		mClipboard.UpdateSwatches();
	}

	/// <summary>
	/// Convenience function that returns the index of the enabled tab.
	/// </summary>

	int GetTabIndex (int groupId)
	{
		UIToggle activeTab = UIToggle.GetActiveToggle(groupId);
		if (activeTab == null || !activeTab.value) return -1;
		int num = 0;
		// A tab whose name is not a number is treated as index 0.
		int.TryParse(activeTab.name, out num);
		return num;
	}

	void OnEntityNull () { UIWindow.Close(rootPanel); }
}

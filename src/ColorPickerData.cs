using System;
using UnityEngine;
using TNet;

/// <summary>
/// Class containing methods specific to how colors in the color picker are handled.
/// </summary>

public class ColorPickerData
{
	[System.NonSerialized] public static bool isOpen = false;

	public Action onEntityNull;

	ColorScheme mColorScheme;
	ColorScheme.Type mType;

	Vehicle mVehicle;
	FactionOutpost mOutpost;
	FactionEntity mEntity;

	/// <summary>
	/// Additional setup steps.
	/// </summary>

	public ColorPickerData (FactionEntity entity, ColorScheme.Type type = ColorScheme.Type.Vehicle)
	{
		mEntity = entity;
		mVehicle = entity as Vehicle;
		mOutpost = entity as FactionOutpost;
		mType = type;
	}

	void OnEnable () { isOpen = true; }
	void OnDisable () { isOpen = false; }

	public bool canSaveFaction { get { return mEntity.faction != null && mEntity.faction.isOwner; } }

	/// <summary>
	/// Start updating color pallete.
	/// </summary>

	public bool WindowOnEnable (List<ColorPicker.ColorInfo> colors)
	{
		// A missing entity triggers onEntityNull, which closes the window.
		if (NullEntity()) return false;

		// Get the vehicle's color scheme
		ColorScheme cs = mEntity.GetColorScheme(mType);

		// Clone the color scheme
		if (cs != null)
		{
			// Edits go to a copy, so the entity's stored scheme only changes in SetColors.
			mColorScheme = new ColorScheme();
			mColorScheme.CopyFrom(cs);
		}
		else mColorScheme = new ColorScheme(mType);

		ConvertRGBtoHSB(colors);
		return true;
	}

	/// <summary>
	/// Final save.
	/// </summary>

	public void SetColors (List<ColorPicker.ColorInfo> colors, bool faction)
	{
		if (NullEntity() || colors == null) return;
		LocalColorUpdate(colors);

		// "VC" stores a vehicle scheme. Every other type is stored under "SC".
		string key = (mType == ColorScheme.Type.Vehicle) ? "VC" : "SC";
		mEntity.Set(key, mColorScheme);
		Game.UnlockAchievement(mEntity is FactionOutpost ? "ac6" : "ac5");

		// The scheme is written to the faction only when the player owns it.
		if (faction && canSaveFaction) mEntity.faction.Set(key, mColorScheme);
		// The stored scheme now holds the edits, so the preview override is dropped.
		if (mVehicle != null) mVehicle.overrideColorScheme = null;
		if (mOutpost != null) mOutpost.overrideColorScheme = null;
	}

	/// <summary>
	/// Update the local vehicle colors.
	/// </summary>

	public void LocalColorUpdate (List<ColorPicker.ColorInfo> colors)
	{
		if (NullEntity() || colors == null) return;

		if (mColorScheme == null) mColorScheme = new ColorScheme();

		// colors must hold at least four entries.
		for (int i = 0; i < 4; ++i)
		{
			ColorPicker.ColorInfo ci = colors[i];
			mColorScheme.SetColor(i, ci.rgba);
			mColorScheme.SetSpecular(i, ci.specularRGBA);
			mColorScheme.SetMetallic(i, ci.metallic);
			mColorScheme.SetSmoothness(i, ci.smoothness);
		}

		mColorScheme.ValidateColors();

		// Outposts also record which scheme type the preview override applies to.
		if (mOutpost != null)
		{
			mOutpost.overrideColorScheme = mColorScheme;
			mOutpost.overrideColorType = mType;
		}
		else if (mVehicle != null)
		{
			mVehicle.overrideColorScheme = mColorScheme;
		}
	}

	/// <summary>
	/// Update the local vehicle colors.
	/// </summary>

	public void LocalColorReset ()
	{
		if (NullEntity()) return;

		if (mVehicle != null) mVehicle.overrideColorScheme = null;
		if (mOutpost != null) mOutpost.overrideColorScheme = null;
	}

	/// <summary>
	/// Load the save color scheme.
	/// </summary>

	public void SetScheme (ColorScheme scheme, List<ColorPicker.ColorInfo> colors)
	{
		// Relies on WindowOnEnable having already created mColorScheme.
		mColorScheme.CopyFrom(scheme);
		ConvertRGBtoHSB(colors);
	}

	/// <summary>
	/// Convenience method that returns the current color scheme.
	/// </summary>

	public ColorScheme GetScheme ()
	{
		return mColorScheme;
	}

	/// <summary>
	/// Convert the color we have to HSB.
	/// </summary>

	void ConvertRGBtoHSB (List<ColorPicker.ColorInfo> colors)
	{
		// The list is rebuilt with new ColorInfo objects, so references held from before go stale.
		colors.Clear();

		for (int i = 0; i < 4; ++i)
		{
			ColorPicker.ColorInfo ci = new ColorPicker.ColorInfo();
			ci.HSB = ColorConverter.RGBtoHSB(mColorScheme.GetColor(i));
			ci.specularHSB = ColorConverter.RGBtoHSB(mColorScheme.GetSpecular(i));
			ci.metallic = mColorScheme.GetMetallic(i);
			ci.smoothness = mColorScheme.GetSmoothness(i);
			colors.Add(ci);
		}
	}

	bool NullEntity ()
	{
		if (mEntity == null)
		{
			if (onEntityNull != null) onEntityNull();
			return true;
		}
		return false;
	}
}

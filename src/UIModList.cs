using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mod listing window.
/// </summary>

public class UIModList : MonoBehaviour
{
	public GameObject prefab;
	public UIGrid grid;
	public UIScrollView scrollView;
	public UIButton loadButton;
	public UILabel buttonLabel;
	public UIButton reloadButton;

	[System.NonSerialized] public Action onFinished;

	TNet.List<UIModListLine> mLines = new TNet.List<UIModListLine>();
	int mSize = 0;

	/// <summary>
	/// Subscribed only while enabled so a hidden list does not rescan mods on subscription changes.
	/// </summary>
	void OnEnable () { Steam.onSubscriptionChange += FullRefresh; }
	void OnDisable () { Steam.onSubscriptionChange -= FullRefresh; }

	void Start ()
	{
		EventDelegate.Set(loadButton.onClick, OnClickLoad);
		EventDelegate.Set(reloadButton.onClick, FullRefresh);
		Refresh();
	}

	/// <summary>
	/// Find mods and refresh the list.
	/// </summary>

	void FullRefresh ()
	{
		ModManager.FindMods();
		Refresh();
	}

	/// <summary>
	/// Refresh the list of mods.
	/// </summary>

	void Refresh ()
	{
		scrollView.ResetPosition();
		mSize = 0;

		// Sorted by priority then name, so line order and alternating divider shades stay stable
		// between refreshes.
		ModManager.availableMods.Sort(new TNet.List<ModManager.Mod>.CompareFunc(CompareMods));

		// Existing line objects are reused in order; only the surplus beyond the current mod count
		// is destroyed.
		for (int i = 0; i < ModManager.availableMods.size; ++i) AddLine(i, ModManager.availableMods.buffer[i]);
		for (int i = mSize; i < mLines.size; ++i)
		{
			var ent = mLines[i];
			NGUITools.Destroy(ent.gameObject);
			mLines[i] = null;
		}
		mLines.size = mSize;
		// Sorting is off because the lines are already in mod order; the grid must keep it.
		grid.sorting = UIGrid.Sorting.None;
		grid.Reposition();
		scrollView.ResetPosition();
		UpdateButtonText();
	}

	/// <summary>
	/// Whether there are any enabled mods in the list.
	/// </summary>

	bool hasEnabledMods
	{
		get
		{
			for (int i = 0, imax = ModManager.availableMods.size; i < imax; ++i)
			{
				ModManager.Mod mod = ModManager.availableMods[i];
				if (mod.isEnabled) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Update the button text to match the situation.
	/// </summary>

	public void UpdateButtonText ()
	{
		if (!ModManager.isLocked && hasEnabledMods)
		{
			buttonLabel.text = Localization.Get("Load");
		}
		else
		{
			buttonLabel.text = Localization.Get("Close");
		}
	}

	/// <summary>
	/// Compare two mods.
	/// </summary>

	static int CompareMods (ModManager.Mod left, ModManager.Mod right)
	{
		if (left.priority != right.priority) return left.priority.CompareTo(right.priority);
		return left.name.CompareTo(right.name);
	}

	/// <summary>
	/// Add a new single mod line to the list.
	/// </summary>

	void AddLine (int index, ModManager.Mod mod)
	{
		UIModListLine line;

		if (mSize >= mLines.size)
		{
			GameObject go = NGUITools.AddChild(grid.gameObject, prefab);
			line = go.GetComponent<UIModListLine>();
			line.Refresh(mod, index);
			// onClick is also assigned after the branch, so this assignment is repeated for new
			// lines.
			line.onClick = UpdateButtonText;
			mLines.Add(line);
		}
		else
		{
			line = mLines[mSize];
			line.Refresh(mod, index);
		}

		line.onClick = UpdateButtonText;
		++mSize;
	}

	/// <summary>
	/// Start the loading process.
	/// </summary>

	void OnClickLoad ()
	{
		// Loading is refused while workshop downloads are still running.
		if (Steam.currentDownloads != 0)
		{
			GameAudio.PlayError();
		}
		else if (!ModManager.isLocked)
		{
			loadButton.isEnabled = false;

			// After the first branch the button either loads mods or, once loading is done, closes
			// the window.
			if (!ModManager.isLocked)
			{
				StartCoroutine("LoadEnabled");
			}
		}
		else if (ModManager.isDoneLoading)
		{
			if (!Steam.isUploadInProgress)
			{
				UIWindow.GoBack();
				if (onFinished != null) onFinished();
			}
			else GameAudio.PlayError();
		}
	}

	/// <summary>
	/// Start the mod loading process.
	/// </summary>

	IEnumerator LoadEnabled()
	{
		// The enumerator returned by ModManager is run as this coroutine; the name is used by
		// StartCoroutine.
		return ModManager.StartLoading(UpdateLine, LoadFinished);
	}

	/// <summary>
	/// Update the status of the line containing the specified mod.
	/// </summary>

	void UpdateLine(ModManager.Mod mod)
	{
		for (int i = 0; i < mLines.size; ++i)
		{
			var ml = mLines[i];
			// The mod being loaded shows a loading status; every other line is refreshed to pick
			// up finished results.
			if (ml.mod == mod) ml.label1.text = Localization.Get("Loading");
			else ml.Refresh();
		}
	}

	/// <summary>
	/// Called when the mod loading routine has finished.
	/// </summary>

	void LoadFinished()
	{
		for (int i = 0; i < mLines.size; ++i)
		{
			var ml = mLines[i];
			ml.Refresh();
		}

		// With nothing enabled there is nothing more to load, so the window closes straight away.
		if (hasEnabledMods)
		{
			loadButton.isEnabled = true;
			UpdateButtonText();
		}
		else
		{
			UIWindow.GoBack();
			if (onFinished != null) onFinished();
		}
	}
}

/*
 * Draws one entry of the mod list from a ModManager.Mod and lets the user act on it. The owning
 * list calls Refresh(mod, index) to bind a mod. That in turn calls the parameterless Refresh,
 * which the list also calls alone to redraw the toggle and the four marks. Update keeps the status
 * label current each frame. A left click toggles the mod unless mods are locked, and a right click
 * opens a popup of Steam actions. The two upload actions share one polling loop that writes
 * progress into label1 until their callback stops it.
 */
using UnityEngine;
using TNet;
using System;

/// <summary>
/// Simple line containing a reference to a mod.
/// </summary>

public class UIModListLine : MonoBehaviour
{
	public UIToggle toggle;
	public UILabel label0;
	public UILabel label1;
	public UILabel label2;
	public UISprite mark0;	// Code
	public UISprite mark1;	// Config
	public UISprite mark2;	// Localization
	public UISprite mark3;	// Assets
	public UISprite divider;

	/// <summary>
	/// Bound by Refresh(mod, index); every other member reads it without a null check except
	/// Update.
	/// </summary>
	[NonSerialized] internal ModManager.Mod mod;

	const string markYes = "Checkmark";
	const string markNo = "X Mark";

	public Action onClick;

	internal void Refresh (ModManager.Mod mod, int index)
	{
		this.mod = mod;
		// Alternates the divider by index parity: index 3 gives alpha 1, index 4 gives 0.75.
		divider.alpha = ((index & 1) == 1) ? 1f : 0.75f;
		label0.text = mod.name;

		// Mods whose path contains "steamapps" get the "(STM) " prefix before the version.
		if (mod.path.Contains("steamapps"))
		{
			label2.text = "(STM) " + mod.version;
		}
		else
		{
			label2.text = mod.version.ToString();
		}

		Refresh();
	}

	internal void Refresh ()
	{
		// The toggle shows on only for an enabled mod without an error.
		toggle.value = (mod.isEnabled && !mod.hasError);
		mark0.spriteName = mod.hasCode ? markYes : markNo;
		mark1.spriteName = mod.hasConfiguration ? markYes : markNo;
		mark2.spriteName = mod.hasLocalization ? markYes : markNo;
		mark3.spriteName = mod.hasAssets ? markYes : markNo;
		// While ModManager is locked the toggle stops reacting, and OnClick also rejects changes.
		toggle.enabled = !ModManager.isLocked;
	}

	/// <summary>
	/// While the mod is enabled, label1 is rewritten every frame.
	/// </summary>
	void Update ()
	{
		// When enabled, show the mod's error or its status
		if (mod != null && mod.isEnabled)
		{
			if (!string.IsNullOrEmpty(mod.error))
				label1.text = "[c][ff9900](!)[-][/c] " + Localization.Get("Error");
			else if (ModManager.isDoneLoading)
				label1.text = "[c](Y)[/c] " + mod.status;
			else label1.text = mod.status;
		}
	}

	void OnClick ()
	{
		// Right-click: list of actions you can perform on this mod
		if (UICamera.currentTouchID == -2)
		{
			if (!mod.hasError && !Steam.isUploadInProgress && Steam.currentDownloads == 0)
			{
				UIGenericPopupList pl = UIGenericPopupList.instance;
				if (pl == null) return;
				pl.Clear();
				pl.isLocalized = false;

				if (mod.isWorkshopMod)
				{
					pl.AddItem(Localization.Get("Show Files"), ShowFiles);

					if (!string.IsNullOrEmpty(mod.url))
					{
						pl.AddItem(Localization.Get("View in Web Browser"), ViewInWebBrowser);
						pl.AddItem(Localization.Get("Copy URL"), CopyURL);
					}

					pl.AddItem(Localization.Get("Upload Preview"), UploadPreview);
					pl.AddItem(Localization.Get("Unsubscribe"), Unsubscribe);
				}
				else
				{
					pl.AddItem(Localization.Get("Show Files"), ShowFiles);
					pl.AddItem(Localization.Get("Upload2W"), UploadToWorkshop);
				}
				pl.Show();
			}
			else GameAudio.PlayError();
			return;
		}

		if (ModManager.isLocked)
		{
			// The click may already have flipped the toggle, so it is reset to the mod's real
			// state before the error sound.
			toggle.value = (mod.isEnabled && string.IsNullOrEmpty(mod.error));
			GameAudio.PlayError();
		}
		else
		{
			// The owning list sets onClick to its UpdateButtonText, so the load button label
			// follows the new enabled state.
			mod.isEnabled = !mod.isEnabled;
			if (onClick != null) onClick();
		}
	}

	/// <summary>
	/// Go to the mod's Steam Workshop page.
	/// </summary>

	void ViewInWebBrowser()
	{
		Steam.OpenURL(mod.url);
	}

	/// <summary>
	/// Copy the mod's Workshop URL.
	/// </summary>

	void CopyURL()
	{
		NGUITools.clipboard = mod.url;
	}

	/// <summary>
	/// Show the mod's files.
	/// </summary>

	void ShowFiles()
	{
		string path = mod.path;
		if (!string.IsNullOrEmpty(path))
		{
			// Forward slashes become backslashes and trailing backslashes are trimmed before the
			// path goes to Process.Start.
			path = path.Replace('/', '\\');
			System.Diagnostics.Process.Start(path.TrimEnd(new char[] { '\\' }));
		}
	}

	/// <summary>
	/// Unsubscribe from the selected mod.
	/// </summary>

	void Unsubscribe()
	{
		if (ModManager.isLocked)
		{
			label1.text = Localization.Get("Mods locked");
		}
		else Steam.UnsubscribeItem(mod.path);
	}

	/// <summary>
	/// Upload changes to the workshop.
	/// </summary>

	void UploadToWorkshop()
	{
		// Polls progress every 0.1 seconds; only the upload callback cancels this.
		InvokeRepeating("UploadProgress", 0.1f, 0.1f);
		label1.text = Localization.Format("UploadingX", "0%");
		Steam.UploadToWorkshop(mod.name, delegate (bool success, string errMsg)
		{
			// The callback may arrive after this line was destroyed; Unity's object check skips
			// the label update then.
			if (this)
			{
				if (success) label1.text = Localization.Get("Done!");
				else label1.text = Localization.Get("Error") + ": " + errMsg;
				CancelInvoke("UploadProgress");
			}
		});
	}

	/// <summary>
	/// Upload a preview for the mod.
	/// </summary>

	void UploadPreview()
	{
		// The last chosen preview path is remembered in PlayerPrefs, defaulting to the documents
		// folder.
		string path = PlayerPrefs.GetString("previewPath", Tools.GetDocumentsPath());
		path = FileDialog.ShowOpen(path, "preview", "jpg");
		// An empty result from the dialog means nothing was picked, so no upload or polling
		// starts.
		if (string.IsNullOrEmpty(path)) return;
		PlayerPrefs.SetString("previewPath", path);

		InvokeRepeating("UploadProgress", 0.1f, 0.1f);
		label1.text = Localization.Format("UploadingX", "0%");
		Steam.UpdatePreview(mod.fileID, path, delegate(bool success, string errMsg)
		{
			if (this)
			{
				if (success) label1.text = Localization.Get("Done!");
				else label1.text = Localization.Get("Error") + ": " + errMsg;
				CancelInvoke("UploadProgress");
			}
		});
	}

	/// <summary>
	/// Ongoing progress update -- looped.
	/// </summary>

	void UploadProgress()
	{
		// The percent is scaled by 100 and rounded: 0.437 shows as "44%".
		label1.text = Localization.Format("UploadingX", (Steam.workshopUploadPercent * 100f).ToString("N0") + "%");
	}

	void OnTooltip (bool show)
	{
		if (show)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			GameTools.AppendLocalized(sb, "Version");
			sb.Append(": ");
			if (mod.path.Contains("steamapps")) sb.Append("(STM) ");
			sb.Append(mod.version);
			sb.Append("\n");

			GameTools.AppendLocalized(sb, "Priority");
			sb.Append(": ");
			sb.Append(mod.priority);
			sb.Append("\n\n");

			sb.Append(mod.hasCode			? "[c](Y)[/c] " : "[c](N)[/c] ");
			GameTools.AppendLocalized(sb, "Code");
			sb.Append("\n");

			sb.Append(mod.hasConfiguration	? "[c](Y)[/c] " : "[c](N)[/c] ");
			GameTools.AppendLocalized(sb, "Config");
			sb.Append("\n");

			sb.Append(mod.hasLocalization	? "[c](Y)[/c] " : "[c](N)[/c] ");
			GameTools.AppendLocalized(sb, "Localization");
			sb.Append("\n");

			sb.Append(mod.hasAssets ? "[c](Y)[/c] " : "[c](N)[/c] ");
			GameTools.AppendLocalized(sb, "Assets");
			
			// The hash and error sections are appended only when non-empty, and the stack trace
			// stays inside the error's colour block.
			if (!string.IsNullOrEmpty(mod.hash))
			{
				sb.Append("\n\n");
				GameTools.AppendLocalized(sb, "Hash");
				sb.Append(": ");
				sb.Append(mod.hash);
			}

			if (!string.IsNullOrEmpty(mod.error))
			{
				sb.Append("\n\n[c][ff9900]");
				GameTools.AppendLocalized(sb, "Error");
				sb.Append(": ");
				sb.Append(mod.error);

				if (mod.stackTrace != null)
				{
					sb.Append("\n");
					sb.Append(mod.stackTrace);
				}
				sb.Append("[-][/c]");
			}

			UIGameTooltip.Show(mod.name, sb.ToString());
		}
		else UIGameTooltip.Hide();
	}
}

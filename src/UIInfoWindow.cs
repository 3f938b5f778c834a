/*
 * Shows one info dialog for a terrain biome. An enabled instance registers itself as the shared
 * instance, and the static Show forwards to it, doing nothing when none is enabled. ShowInternal
 * stores the two callbacks, fills the labels, preview and difficulty badge, wires the buttons and
 * fades the panel in. Accept and Decline start a fade-out and call their callback, and Deactivate
 * then hides the panel once it has reached zero alpha.
 */
using TNet;
using UnityEngine;

/// <summary>
/// Prompt dialog.
/// </summary>

public class UIInfoWindow : MonoBehaviour
{
	static UIInfoWindow mInst;

	public UIPanel panel;
	public UILabel titleLabel;
	public UILabel textLabel;
	public UITexture preview;
	public UILabel previewLabel;
	public UISprite difficulty;
	public GameObject acceptButton;
	public GameObject cancelButton;

	System.Action mAccept;
	System.Action mDecline;

	void OnEnable () { mInst = this; }
	/// <summary>
	/// Clears the shared instance only if it is still this one, so disabling an older copy does not
	/// unregister a newer one.
	/// </summary>
	void OnDisable () { if (mInst == this) mInst = null; }

	/// <summary>
	/// Present a Yes/No prompt.
	/// </summary>

	static public void Show (string title, string content, TerrainBiome biome, System.Action accept, System.Action decline = null)
	{
		if (mInst != null)
		{
			mInst.ShowInternal(title, content, biome, accept, decline);
		}
	}

	void ShowInternal (string title, string content, TerrainBiome biome, System.Action accept, System.Action decline)
	{
		mAccept = accept;
		mDecline = decline;

		title = title.ToUpper();
		titleLabel.text = title;
		textLabel.text = Cleanup(content);
		preview.mainTexture = GetTexture(biome.name);
		previewLabel.text = biome.localizedName;
		var diff = biome.difficulty;

		UIHoverTooltip tt = difficulty.GetComponent<UIHoverTooltip>();
		 
		// Any difficulty other than Easy or Medium falls through to the Hard badge.
		if (diff == TerrainBiome.Difficulty.Easy)
		{
			difficulty.spriteName = "Easy";
			difficulty.color = new Color32(103, 223, 34, 255);
			if(tt != null)
				tt.text = Localization.Get("EasyDifficulty");
		}
		else if (diff == TerrainBiome.Difficulty.Medium)
		{
			difficulty.spriteName = "Medium";
			difficulty.color = new Color32(240, 183, 34, 255);
			if (tt != null)
				tt.text = Localization.Get("MediumDifficulty");
		}
		else
		{ 
			difficulty.spriteName = "Hard";
			difficulty.color = new Color32(240, 34, 34, 255);
			if (tt != null)
				tt.text = Localization.Get("HardDifficulty");
		}

		EventDelegate.Set(acceptButton.GetComponent<UIButton>().onClick, Accept);
		EventDelegate.Set(cancelButton.GetComponent<UIButton>().onClick, Decline);

		if (!panel.gameObject.activeInHierarchy)
		{
			panel.alpha = 0f;
			panel.gameObject.SetActive(true);
		}
		// Clearing onFinished drops a Deactivate left by an earlier fade-out, so reopening during
		// a close does not hide the panel.
		TweenAlpha.Begin(panel.gameObject, 0.15f, 1f, 0f).onFinished.Clear();
	}

	static public string Cleanup(string s)
	{
		s = s.Replace("[b]", "[c][dadada]");
		s = s.Replace("[/b]", "[-][/c]");
		s = s.Replace("[B]", "[c][dadada]");
		s = s.Replace("[/B]", "[-][/c]");
		// Turns a literal backslash-n pair into a real line break, so "a\nb" typed as text shows
		// on two lines.
		s = s.Replace("\\n", "\n");
		return s;
	}

	static Texture2D GetTexture(string name)
	{
		return ResourceLoader.LoadTexture("Biomes/" + name, false, TextureWrapMode.Clamp);
	}

	public void Accept ()
	{
		TweenAlpha.Begin(panel.gameObject, 0.15f, 0f, 0f).SetOnFinished(Deactivate);
		if (mAccept != null) mAccept();
	}

	public void Decline ()
	{
		TweenAlpha.Begin(panel.gameObject, 0.15f, 0f, 0f).SetOnFinished(Deactivate);
		if (mDecline != null) mDecline();
	}

	public void Deactivate ()
	{
		// The alpha check skips hiding if the panel was shown again before the fade-out ended.
		if (panel.alpha == 0f)
		{
			panel.gameObject.SetActive(false);
		}
	}
}

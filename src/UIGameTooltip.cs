using UnityEngine;

/// <summary>
/// The game's tooltip window: an optional icon, a title, a subtitle, the text and a footer, shown at the
/// pointer. Parts left empty are hidden.
/// </summary>

public class UIGameTooltip : UITooltip
{
	static UIGameTooltip mInst;

	/// <summary>
	/// Panel of the whole tooltip (faded in and out).
	/// </summary>

	public UIPanel panel;
	public UITexture icon;
	public UILabel title;
	public UILabel subtitle;
	public UILabel footer;

	protected override void Awake ()
	{
		base.Awake();
		mInst = this;
		panel.alpha = 0f;
	}

	protected override void OnDestroy () { base.OnDestroy(); if (mInst == this) mInst = null; }

	/// <summary>
	/// Show a tooltip with a title and text.
	/// </summary>

	static public void Show (string title, string text) { Show(null, Color.white, title, null, text, null, false); }

	/// <summary>
	/// Show a tooltip. With 'localize' the title, subtitle, text and footer are localization keys.
	/// </summary>

	static public void Show (Texture icon, Color iconColor, string title, string subtitle, string text, string footer = null, bool localize = false)
	{
		if (mInst == null) return;

		if (mInst.icon != null)
		{
			mInst.icon.mainTexture = icon;
			mInst.icon.color = iconColor;
			mInst.icon.gameObject.SetActive(icon != null);
		}

		Set(mInst.title, title, localize);
		Set(mInst.subtitle, subtitle, localize);
		Set(mInst.text, text, localize);
		Set(mInst.footer, footer, localize);
		mInst.panel.alpha = 1f;
		Reposition();
	}

	static void Set (UILabel lbl, string s, bool localize)
	{
		if (lbl == null) return;
		bool show = !string.IsNullOrEmpty(s);
		lbl.text = show ? (localize ? Localization.Get(s) : s) : "";
		lbl.gameObject.SetActive(show);
	}

	/// <summary>
	/// Hidden by UITooltip.Hide, as every tooltip window is.
	/// </summary>

	protected override void OnHide () { panel.alpha = 0f; }

	/// <summary>
	/// Move the tooltip to the pointer's last position.
	/// </summary>

	static public void Reposition ()
	{
		if (mInst != null) mInst.transform.position = UICamera.lastWorldPosition;
	}
}

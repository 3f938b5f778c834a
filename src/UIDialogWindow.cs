/*
 * Shows a single modal message box through static calls, which do nothing while no instance is
 * enabled. ShowInternal fills the labels, picks one-button or two-button mode, and fades the panel
 * in over 0.15 seconds. Accept and Decline fade it out, run the stored callback, and hand off to
 * Deactivate when the fade ends.
 */
using System;
using UnityEngine;

/// <summary>
/// Confirmation window.
/// </summary>

public class UIDialogWindow : MonoBehaviour
{
	static UIDialogWindow mInst;

	public UIPanel panel;
	public UILabel titleLabel;
	public UILabel textLabel;
	public GameObject acceptButton;
	public GameObject cancelButton;
	public GameObject okButton;

	Action mAccept;
	Action mDecline;

	public static bool isVisible { get { return mInst != null && mInst.panel.gameObject.activeInHierarchy && mInst.panel.alpha != 0f; } }

	void OnEnable () { mInst = this; }
	void OnDisable () { if (mInst == this) mInst = null; }

	/// <summary>
	/// User has accepted the message.
	/// </summary>

	public void Accept ()
	{
		TweenAlpha.Begin(panel.gameObject, 0.15f, 0f, 0f).SetOnFinished(Deactivate);
		if (mAccept != null) mAccept();
		CancelInvoke("CloseWhenUndocking");
	}

	/// <summary>
	/// User has declined the message.
	/// </summary>

	public void Decline ()
	{
		TweenAlpha.Begin(panel.gameObject, 0.15f, 0f, 0f).SetOnFinished(Deactivate);
		if (mDecline != null) mDecline();
		CancelInvoke("CloseWhenUndocking");
	}

	/// <summary>
	/// Deactivate the object after it's faded out.
	/// </summary>

	void Deactivate ()
	{
		// The alpha check keeps a dialog reopened during the fade-out from being switched off.
		if (panel.alpha == 0f) panel.gameObject.SetActive(false);
	}

	/// <summary>
	/// Replace bold tags with colored text and unescape new lines.
	/// </summary>

	static public string Cleanup (string s)
	{
		s = s.Replace("[b]", "[c][dadada]");
		s = s.Replace("[/b]", "[-][/c]");
		s = s.Replace("[B]", "[c][dadada]");
		s = s.Replace("[/B]", "[-][/c]");
		// This turns the two-character text backslash-n into a real newline.
		s = s.Replace("\\n", "\n");
		return s;
	}

	/// <summary>
	/// Show the specified message box.
	/// </summary>

	void ShowInternal (string title, string content, Action accept, Action decline)
	{
		title = title.ToUpper();
		mAccept = accept;
		mDecline = decline;
		titleLabel.text = title;

		var col = textLabel.GetComponent<BoxCollider>();
		// Links are rewritten only when the label has a BoxCollider.
		if (col != null) NGUIText.ReplaceLinks(ref content, "(URL) ");

		textLabel.text = Cleanup(content);
		textLabel.gameObject.SetActive(true);

		// In one-button mode the OK button calls Decline, so the callback given to the
		// three-argument Show runs as mDecline.
		if (accept == null)
		{
			acceptButton.SetActive(false);
			cancelButton.SetActive(false);
			okButton.SetActive(true);
			EventDelegate.Set(okButton.GetComponent<UIButton>().onClick, Decline);
		}
		else
		{
			acceptButton.SetActive(true);
			cancelButton.SetActive(true);
			okButton.SetActive(false);
			EventDelegate.Set(acceptButton.GetComponent<UIButton>().onClick, Accept);
			EventDelegate.Set(cancelButton.GetComponent<UIButton>().onClick, Decline);
		}

		if (!panel.gameObject.activeInHierarchy)
		{
			panel.alpha = 0f;
			panel.gameObject.SetActive(true);
		}
		// Clearing onFinished drops a pending Deactivate from an earlier fade-out that would
		// otherwise hide the reopened dialog.
		TweenAlpha.Begin(panel.gameObject, 0.15f, 1f, 0f).onFinished.Clear();
	}

	/// <summary>
	/// Show the confirmation window.
	/// </summary>

	static public void Show (string title, string content, Action ok = null)
	{
		if (mInst != null) mInst.ShowInternal(title, content, null, ok);
	}

	/// <summary>
	/// Show the confirmation window.
	/// </summary>

	static public void Show (string title, string content, Action accept, Action decline)
	{
		if (mInst != null) mInst.ShowInternal(title, content, accept, decline);
	}

	/// <summary>
	/// Show the specified tutorial.
	/// </summary>

	static public void ShowTutorial (string key, params object[] parameters)
	{
		// The flag is stored before showing, so each key appears only once. An empty params call
		// passes an empty array rather than null, so Format is still used.
		if (PlayerPrefs.GetInt(key, 0) == 0)
		{
			PlayerPrefs.SetInt(key, 1);

			string title = Localization.Get("Tutorial");
			string text = (parameters == null) ? Localization.Get(key) : Localization.Format(key, parameters);

			UIGameChat.AddCurrent(title + ": " + text, Color.yellow);
			Show(title, text);
		}
	}
}

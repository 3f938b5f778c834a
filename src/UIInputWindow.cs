/*
 * Shows a text-input dialog through one shared instance that registers itself while enabled; the
 * static Show overloads forward to it and do nothing when none is enabled. ShowInternal stores the
 * callbacks and an opaque parameter, fills the labels and the field, and shows either one OK
 * button or an accept and cancel pair before opening the panel through UIWindow. Accept and
 * Decline go back from the window, then pass the field's text and the stored parameter to their
 * callback.
 */
using UnityEngine;

/// <summary>
/// Input dialog.
/// </summary>

public class UIInputWindow : MonoBehaviour
{
	static UIInputWindow mInst;

	/// <summary>
	/// True only while this dialog's panel is the current UIWindow.
	/// </summary>
	public static bool isVisible { get { return (mInst != null && UIWindow.current == mInst.panel); } }

	public UIPanel panel;
	public UILabel titleLabel;
	public UILabel textLabel;
	public UIInput inputField;
	public GameObject acceptButton;
	public GameObject cancelButton;
	public GameObject okButton;

	System.Action<string,object> mAccept;
	System.Action<string,object> mDecline;
	object mParam;

	void OnEnable () { mInst = this; }
	void OnDisable () { if (mInst == this) mInst = null; }

	/// <summary>
	/// Accept the entered value and close the window.
	/// </summary>

	public void Accept ()
	{
		UIWindow.GoBack(true);
		if (mAccept != null) mAccept(inputField.value, mParam);
		// Also cancels any pending invoke named CloseWhenUndocking on this object, which Decline
		// leaves in place.
		CancelInvoke("CloseWhenUndocking");
	}

	/// <summary>
	/// Decline the entered value and close the window.
	/// </summary>

	public void Decline ()
	{
		UIWindow.GoBack(true);
		if (mDecline != null) mDecline(inputField.value, mParam);
	}

	/// <summary>
	/// Present an input prompt.
	/// </summary>

	void ShowInternal (string title, string content, string value,
		System.Action<string,object> accept, System.Action<string,object> decline, object param, bool isPassword)
	{
		title = title.ToUpper();
		content = content.Replace("[b]", "[c][ffffff]");
		content = content.Replace("[/b]", "[-][/c]");
		content = content.Replace("[B]", "[c][ffffff]");
		content = content.Replace("[/B]", "[-][/c]");

		mAccept = accept;
		mDecline = decline;
		mParam = param;

		titleLabel.text = title;
		textLabel.text = content;
		textLabel.gameObject.SetActive(true);
		inputField.inputType = isPassword ? UIInput.InputType.Password : UIInput.InputType.Standard;
		inputField.value = value;
		inputField.selectAllTextOnFocus = true;

		// With no accept callback only the OK button is shown and it routes to Decline, so the
		// first Show overload's ok callback runs as the decline callback.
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

		UIWindow.Show(panel, false);
	}

	static public void Show (string title, string content, string inputField, System.Action<string, object> ok = null)
	{
		if (mInst != null)
		{
			mInst.ShowInternal(title, content, inputField, null, ok, null, false);
		}
	}

	static public void Show (string title, string content, string inputField,
		System.Action<string,object> accept, System.Action<string,object> decline, object param = null, bool isPassword = false)
	{
		if (mInst != null) mInst.ShowInternal(title, content, inputField, accept, decline, param, isPassword);
	}
}

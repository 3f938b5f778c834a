// Stand-in for the UI library's UIInput: a text field's value (number validation, kept in PlayerPrefs under savedAs), focus, onChange/onSubmit
// (Enter, Return or the keypad's, submits the field that has the focus).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// An editable text field.
/// </summary>

public class UIInput : MonoBehaviour
{
	public enum InputType { Standard, Password }
	public enum Validation { None, Integer, Float }

	/// <summary>
	/// The input whose event list is running.
	/// </summary>

	static public UIInput current;

	/// <summary>
	/// The input that has the focus, or null.
	/// </summary>

	static public UIInput selection;

	/// <summary>
	/// Kind of text field (how it is shown; the value is the same).
	/// </summary>

	public InputType inputType = InputType.Standard;

	/// <summary>
	/// Characters the value may hold.
	/// </summary>

	public Validation validation = Validation.None;

	/// <summary>
	/// PlayerPrefs key the value is kept under (none when empty).
	/// </summary>

	public string savedAs;

	/// <summary>
	/// Whether losing the focus submits.
	/// </summary>

	public bool submitOnUnselect = false;

	/// <summary>
	/// Whether the whole text is selected when the field gets the focus.
	/// </summary>

	public bool selectAllTextOnFocus = true;

	/// <summary>
	/// Run when the value changes.
	/// </summary>

	public List<EventDelegate> onChange = new List<EventDelegate>();

	/// <summary>
	/// Run on submit.
	/// </summary>

	public List<EventDelegate> onSubmit = new List<EventDelegate>();

	[System.NonSerialized] string mValue = "";
	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// The text. Setting it validates it, saves it under savedAs and notifies onChange when it changes.
	/// </summary>

	public string value { get { return mValue; } set { Set(value); } }

	/// <summary>
	/// Whether the field has the focus; setting it moves the focus here or away.
	/// </summary>

	public bool isSelected
	{
		get { return selection == this; }
		set { if (value) UICamera.selectedObject = gameObject; else if (isSelected) UICamera.selectedObject = null; }
	}

	/// <summary>
	/// Load the saved value (once; callers may run it early).
	/// </summary>

	public void Start ()
	{
		if (mStarted) return;
		mStarted = true;
		if (!string.IsNullOrEmpty(savedAs) && PlayerPrefs.HasKey(savedAs)) Set(PlayerPrefs.GetString(savedAs), false);
	}

	/// <summary>
	/// Change the text; listeners are told only if notify is set and the text changed.
	/// </summary>

	public void Set (string text, bool notify = true)
	{
		text = Validate(text ?? "");
		if (text == mValue) return;
		mValue = text;
		if (!string.IsNullOrEmpty(savedAs)) PlayerPrefs.SetString(savedAs, text);

		if (notify)
		{
			UIInput prev = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = prev;
		}
	}

	/// <summary>
	/// Run the onSubmit list.
	/// </summary>

	public void Submit ()
	{
		UIInput prev = current;
		current = this;
		EventDelegate.Execute(onSubmit);
		current = prev;
	}

	/// <summary>
	/// Only what a number may hold: digits, a leading minus and, for Float, one decimal point.
	/// </summary>

	string Validate (string text)
	{
		if (validation == Validation.None) return text;
		StringBuilder sb = new StringBuilder(text.Length);

		for (int i = 0; i < text.Length; ++i)
		{
			char c = text[i];
			if (char.IsDigit(c) || (c == '-' && sb.Length == 0) || (c == '.' && validation == Validation.Float && sb.ToString().IndexOf('.') == -1))
				sb.Append(c);
		}
		return sb.ToString();
	}

	void Update ()
	{
		if (isSelected && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) Submit();
	}

	void OnSelect (bool isSelected)
	{
		if (isSelected) selection = this;
		else if (selection == this)
		{
			selection = null;
			if (submitOnUnselect) Submit();
		}
	}
}

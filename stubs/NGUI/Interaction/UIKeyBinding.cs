// Stand-in for the UI library's UIKeyBinding: a key (with modifier) that clicks its object, and the key/modifier text helpers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pressing the key with the modifier held clicks the object this is on.
/// </summary>

public class UIKeyBinding : MonoBehaviour
{
	/// <summary>
	/// Modifier key that must be held: Any accepts any state, None requires none held.
	/// </summary>

	public enum Modifier { Any, Shift, Control, Alt, None }

	static List<UIKeyBinding> mList = new List<UIKeyBinding>();

	/// <summary>
	/// The key.
	/// </summary>

	public KeyCode keyCode = KeyCode.None;

	/// <summary>
	/// The modifier.
	/// </summary>

	public Modifier modifier = Modifier.Any;

	protected virtual void OnEnable () { mList.Add(this); }
	protected virtual void OnDisable () { mList.Remove(this); }

	/// <summary>
	/// The enabled binding on an object of that name, or null.
	/// </summary>

	static public UIKeyBinding Find (string name)
	{
		for (int i = 0; i < mList.Count; ++i) if (mList[i].name == name) return mList[i];
		return null;
	}

	/// <summary>
	/// The modifier key held now (None when none is).
	/// </summary>

	static public Modifier GetActiveModifier ()
	{
		if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return Modifier.Alt;
		if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return Modifier.Shift;
		if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return Modifier.Control;
		return Modifier.None;
	}

	/// <summary>
	/// Text of the binding: "Key", or "Modifier+Key" for Shift, Control and Alt.
	/// </summary>

	static public string GetString (KeyCode keyCode, Modifier modifier)
	{
		return (modifier == Modifier.Any || modifier == Modifier.None) ? keyCode.ToString() : modifier + "+" + keyCode;
	}

	/// <summary>
	/// Read a binding's text ("Key" or "Modifier+Key"); false if the key is not known.
	/// </summary>

	static public bool GetKeyCode (string text, out KeyCode key, out Modifier modifier)
	{
		key = KeyCode.None;
		modifier = Modifier.None;
		if (string.IsNullOrEmpty(text)) return false;
		int plus = text.LastIndexOf('+');

		if (plus > 0)
		{
			try { modifier = (Modifier)System.Enum.Parse(typeof(Modifier), text.Substring(0, plus)); }
			catch (System.ArgumentException) { return false; }
			text = text.Substring(plus + 1);
		}

		try { key = (KeyCode)System.Enum.Parse(typeof(KeyCode), text); }
		catch (System.ArgumentException) { return false; }
		return true;
	}

	/// <summary>
	/// The key going down with the modifier held (and no text input focused) clicks the object.
	/// </summary>

	protected virtual void Update ()
	{
		if (keyCode == KeyCode.None || UICamera.inputHasFocus || !UICamera.GetKeyDown(keyCode)) return;
		if (modifier != Modifier.Any && GetActiveModifier() != modifier) return;
		UICamera.Notify(gameObject, "OnClick", null);
	}
}

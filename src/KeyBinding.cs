using UnityEngine;

/// <summary>
/// A key and the modifier held with it, as kept by UIGameKeyBinding and set in the options window.
/// </summary>

public class KeyBinding
{
	/// <summary>
	/// The key; None leaves the action unbound.
	/// </summary>

	public KeyCode key = KeyCode.None;

	/// <summary>
	/// Modifier that must be held with the key (Any: whatever is held).
	/// </summary>

	public UIKeyBinding.Modifier mod = UIKeyBinding.Modifier.Any;

	public KeyBinding () { }
	public KeyBinding (KeyCode key, UIKeyBinding.Modifier mod) { this.key = key; this.mod = mod; }

	/// <summary>
	/// Whether the key went down this frame with its modifier held. Keys typed into a text field don't count.
	/// </summary>

	public bool isPressed { get { return key != KeyCode.None && Input.GetKeyDown(key) && isModifierHeld; } }

	/// <summary>
	/// Whether the key is held with its modifier. Keys typed into a text field don't count.
	/// </summary>

	public bool isHeld { get { return key != KeyCode.None && Input.GetKey(key) && isModifierHeld; } }

	bool isModifierHeld
	{
		get
		{
			if (UICamera.inputHasFocus) return false;
			return mod == UIKeyBinding.Modifier.Any || UIKeyBinding.GetActiveModifier() == mod;
		}
	}
}

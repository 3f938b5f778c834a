using UnityEngine;

/// <summary>
/// Key binding on a button (such as a skill bar icon): pressing the key clicks the button. The binding is
/// kept in PlayerPrefs under its binding name, and the player can rebind it.
/// </summary>

public class UIGameKeyBinding : UIKeyBinding
{
	static UIGameKeyBinding mRebinding;

	/// <summary>
	/// Name the binding is saved under.
	/// </summary>

	public string bindingName;

	/// <summary>
	/// Name of the bound action as the player sees it.
	/// </summary>

	public string visibleName;

	/// <summary>
	/// Whether a right click on the button starts rebinding.
	/// </summary>

	public bool rightClickRebind = true;

	[System.NonSerialized] int mRebindFrame = 0;

	/// <summary>
	/// The binding saved under the name, or the given default if none was saved.
	/// </summary>

	static public KeyBinding Get (string name, KeyCode key, Modifier mod = Modifier.Any)
	{
		KeyCode k;
		Modifier m;
		if (GetKeyCode(PlayerPrefs.GetString("Key " + name), out k, out m)) return new KeyBinding(k, m);
		return new KeyBinding(key, mod);
	}

	/// <summary>
	/// Save the binding under the name.
	/// </summary>

	static public void Set (string name, KeyBinding kb) { PlayerPrefs.SetString("Key " + name, GetString(kb.key, kb.mod)); }

	/// <summary>
	/// Replace the key and modifier with the ones saved under the binding name, if any. The current
	/// values are the defaults.
	/// </summary>

	public void UpdateKeyBindings ()
	{
		KeyBinding kb = Get(bindingName, keyCode, modifier);
		keyCode = kb.key;
		modifier = kb.mod;
	}

	/// <summary>
	/// Wait for the player to press the new key: the next key pressed (with the modifier held) becomes the
	/// binding, while Escape or the right mouse button leaves the action unbound.
	/// </summary>

	public void Rebind ()
	{
		mRebinding = this;
		mRebindFrame = Time.frameCount;
	}

	void Start () { if (!string.IsNullOrEmpty(bindingName)) UpdateKeyBindings(); }

	protected override void OnDisable ()
	{
		if (mRebinding == this) mRebinding = null;
		base.OnDisable();
	}

	void OnClick () { if (rightClickRebind && UICamera.currentTouchID == -2) Rebind(); }

	protected override void Update ()
	{
		if (mRebinding != this)
		{
			base.Update();
			return;
		}

		// The press that started rebinding and left clicks don't count
		if (!Input.anyKeyDown || Time.frameCount == mRebindFrame || Input.GetKeyDown(KeyCode.Mouse0)) return;

		if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Mouse1))
		{
			keyCode = KeyCode.None;
			modifier = Modifier.Any;
		}
		else
		{
			KeyCode[] keys = NGUITools.keys;
			int i = 0;

			// Modifier keys alone are never bound: they are read along with the real key
			for (; i < keys.Length; ++i)
				if (Input.GetKeyDown(keys[i]) && (keys[i] < KeyCode.RightShift || keys[i] > KeyCode.LeftApple)) break;

			if (i == keys.Length) return;
			keyCode = keys[i];
			modifier = GetActiveModifier();
		}

		mRebinding = null;
		Set(bindingName, new KeyBinding(keyCode, modifier));
	}
}

// Stand-in for the UI library's UIEventListener: turns the UI event messages an object receives into delegate calls.
using UnityEngine;

/// <summary>
/// Attach with Get(go) and set the delegates; each receives the object the event went to.
/// </summary>

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate (GameObject go);
	public delegate void BoolDelegate (GameObject go, bool state);
	public delegate void FloatDelegate (GameObject go, float delta);
	public delegate void VectorDelegate (GameObject go, Vector2 delta);

	public VoidDelegate onClick;
	public BoolDelegate onHover;
	public BoolDelegate onPress;
	public BoolDelegate onSelect;
	public BoolDelegate onTooltip;
	public FloatDelegate onScroll;
	public VectorDelegate onDrag;

	/// <summary>
	/// Whether events need an active collider on the object (the host's clicks reach the object either way).
	/// </summary>

	public bool needsActiveCollider = true;

	void OnClick () { if (onClick != null) onClick(gameObject); }
	void OnHover (bool isOver) { if (onHover != null) onHover(gameObject, isOver); }
	void OnPress (bool isPressed) { if (onPress != null) onPress(gameObject, isPressed); }
	void OnSelect (bool selected) { if (onSelect != null) onSelect(gameObject, selected); }
	void OnTooltip (bool show) { if (onTooltip != null) onTooltip(gameObject, show); }
	void OnScroll (float delta) { if (onScroll != null) onScroll(gameObject, delta); }
	void OnDrag (Vector2 delta) { if (onDrag != null) onDrag(gameObject, delta); }

	/// <summary>
	/// Remove every delegate.
	/// </summary>

	public void Clear ()
	{
		onClick = null;
		onHover = null;
		onPress = null;
		onSelect = null;
		onTooltip = null;
		onScroll = null;
		onDrag = null;
	}

	/// <summary>
	/// The object's listener, added if missing.
	/// </summary>

	static public UIEventListener Get (GameObject go) { return NGUITools.AddMissingComponent<UIEventListener>(go); }
}

// Stand-in for an input device: the host's single entry for pressing keys and buttons, moving the mouse and scrolling.
namespace UnityEngine
{
/// <summary>
/// The input part of the host.
/// </summary>

static public partial class Host
{
	/// <summary>
	/// Press a key (held until released; "down" for the next frame).
	/// </summary>

	static public void PressKey (KeyCode key)
	{
		Input.Hook();
		if (Input.mHeld.Add(key)) Input.mDown.Add(key);
	}

	/// <summary>
	/// Release a key ("up" for the next frame).
	/// </summary>

	static public void ReleaseKey (KeyCode key)
	{
		Input.Hook();
		if (Input.mHeld.Remove(key)) Input.mUp.Add(key);
	}

	/// <summary>
	/// Press a mouse button (0 left, 1 right, 2 middle).
	/// </summary>

	static public void PressMouseButton (int button) { PressKey(KeyCode.Mouse0 + button); }

	/// <summary>
	/// Release a mouse button.
	/// </summary>

	static public void ReleaseMouseButton (int button) { ReleaseKey(KeyCode.Mouse0 + button); }

	/// <summary>
	/// Move the mouse to a pixel position.
	/// </summary>

	static public void SetMousePosition (Vector3 position) { Input.mousePosition = position; }

	/// <summary>
	/// Scroll by the given amount (for the next frame).
	/// </summary>

	static public void Scroll (Vector2 delta)
	{
		Input.Hook();
		Input.mScroll += delta;
	}
}
}

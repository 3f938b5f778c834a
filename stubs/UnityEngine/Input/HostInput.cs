// Stand-in for an input device: the host's single entry for pressing keys and mouse buttons (KeyCode.Mouse0...) and scrolling.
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
	/// Release a key.
	/// </summary>

	static public void ReleaseKey (KeyCode key) { Input.mHeld.Remove(key); }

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

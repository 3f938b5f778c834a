// Stand-in for the input-device library's device manager: no controller is attached, so the active device is a detached one.

namespace InControl
{
/// <summary>
/// A game controller. The only one here is the detached device, which has no motors to drive.
/// </summary>

public class InputDevice
{
	/// <summary>
	/// Sets the rumble strength (0-1). A detached device has no motor, so nothing happens.
	/// </summary>

	public void Vibrate (float intensity) { }
}

/// <summary>
/// Tracks the attached controllers and which one was used last.
/// </summary>

static public class InputManager
{
	static InputDevice mDetached = new InputDevice();

	/// <summary>
	/// Device used last; with no controller attached, the detached device.
	/// </summary>

	static public InputDevice ActiveDevice { get { return mDetached; } }
}
}

using UnityEngine;

/// <summary>
/// Platform selector.
/// </summary>

public class UIPlatformRestriction : MonoBehaviour
{
	public bool editor = true;
	public bool windows = true;
	public bool osx = true;
	public bool linux = true;
	public bool mobile = true;

	void Awake ()
	{
		RuntimePlatform rp = Application.platform;

		// Only the three desktop players are checked; the editor and mobile flags are never read,
		// so this script never hides the object there.
		if (rp == RuntimePlatform.WindowsPlayer) { if (!windows) gameObject.SetActive(false); }
		else if (rp == RuntimePlatform.OSXPlayer) { if (!osx) gameObject.SetActive(false); }
		else if (rp == RuntimePlatform.LinuxPlayer) { if (!linux) gameObject.SetActive(false); }
	}
}

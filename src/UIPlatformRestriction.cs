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

		// The editor, the three desktop players and mobile platforms are each checked against their flag.
		if (Application.isEditor) { if (!editor) gameObject.SetActive(false); }
		else if (rp == RuntimePlatform.WindowsPlayer) { if (!windows) gameObject.SetActive(false); }
		else if (rp == RuntimePlatform.OSXPlayer) { if (!osx) gameObject.SetActive(false); }
		else if (rp == RuntimePlatform.LinuxPlayer) { if (!linux) gameObject.SetActive(false); }
		else if (Application.isMobilePlatform) { if (!mobile) gameObject.SetActive(false); }
	}
}

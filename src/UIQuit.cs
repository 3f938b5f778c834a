using UnityEngine;
using TNet;

/// <summary>
/// Exit button, either quits the game or disconnects from the current server.
/// </summary>

public class UIQuit : MonoBehaviour
{
	void OnClick ()
	{
		if (TNManager.isConnected)
		{
			TNManager.Disconnect();
		}
		else
		{
			// A locally hosted server is stopped before the application quits. While connected,
			// the button only disconnects.
			if (TNServerInstance.isActive) TNServerInstance.Stop();
			Application.Quit();
		}
	}
}

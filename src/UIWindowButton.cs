using UnityEngine;

/// <summary>
/// Attaching this script to a game object with a collider will show or hide a window when it's clicked on.
/// </summary>

public class UIWindowButton : MonoBehaviour
{
	public enum Action
	{
		Show,
		Hide,
		GoBack,
		Toggle,
	}

	public UIPanel window;
	public bool eraseHistory = false;
	public Action action = Action.Hide;
	public bool reactToClick = true;

	/// <summary>
	/// Perform the chosen action on click, ignoring clicks from touch ID -2.
	/// </summary>

	void OnClick ()
	{
		// Touch ID -2 is ignored, so only other touch IDs trigger the action.
		if (UICamera.currentTouchID == -2) return;
		if (reactToClick) DoAction();
	}

	/// <summary>
	/// Show, hide, toggle the window or go back, depending on the chosen action.
	/// </summary>

	public void DoAction ()
	{
		// Clear the selection first so the clicked control does not keep focus once its window
		// changes.
		UICamera.selectedObject = null;

		switch (action)
		{
			case Action.Show:
			{
				if (window != null)
				{
					// With eraseHistory set, everything is closed before showing, so the new
					// window starts without history to go back to.
					if (eraseHistory) UIWindow.Close();
					UIWindow.Show(window, false);
				}
				break;
			}
			case Action.Hide:
			{
				UIWindow.Close(gameObject);
				break;
			}
			case Action.GoBack:
			{
				UIWindow.GoBack(true);
				break;
			}
			case Action.Toggle:
			{
				if (window != null)
				{
					// Toggle closes only when the target is the current window; otherwise it shows
					// it like Show.
					if (UIWindow.current == window)
					{
						UIWindow.Close();
					}
					else
					{
						if (eraseHistory) UIWindow.Close();
						UIWindow.Show(window, false);
					}
				}
				break;
			}
		}
	}
}

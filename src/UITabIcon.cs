/*
 * Sets one sprite name on both the active and inactive tab icons, falling back to invalidIcon when
 * the atlas lacks it.
 */
using UnityEngine;

public class UITabIcon : MonoBehaviour
{
	public UISprite activeIcon;
	public UISprite inactiveIcon;
	public string invalidIcon = "Engine Icon - Mini";

	public void SetIcon (string spriteName)
	{
		activeIcon.spriteName = spriteName;
		inactiveIcon.spriteName = spriteName;

		if (!activeIcon.isValid)
		{
			Debug.LogWarning("[" + spriteName + "] was not found in the texture atlas.");
			activeIcon.spriteName = invalidIcon;
			inactiveIcon.spriteName = invalidIcon;
		}
	}
}

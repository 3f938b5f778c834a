// Stand-in for the UI library's UIPlayTween: restarts the tweens on its object.
using UnityEngine;

/// <summary>
/// Plays the tweens on its object.
/// </summary>

public class UIPlayTween : MonoBehaviour
{
	/// <summary>
	/// Restart the tweens from the beginning, forward.
	/// </summary>

	public void Play ()
	{
		UITweener[] tws = GetComponents<UITweener>();

		for (int i = 0; i < tws.Length; ++i)
		{
			tws[i].Play(true);
			tws[i].ResetToBeginning();
		}
	}
}

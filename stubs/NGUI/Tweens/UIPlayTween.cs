// Stand-in for the UI library's UIPlayTween: restarts the tweens of one group on a target object.
using UnityEngine;

/// <summary>
/// Plays a target's tweens of one group.
/// </summary>

public class UIPlayTween : MonoBehaviour
{
	/// <summary>
	/// Object whose tweens are played (this object when not set).
	/// </summary>

	public GameObject tweenTarget;

	/// <summary>
	/// Group of the tweens to play.
	/// </summary>

	public int tweenGroup = 0;

	/// <summary>
	/// Whether the tweens of the target's children are played too.
	/// </summary>

	public bool includeChildren = false;

	/// <summary>
	/// Restart the group's tweens from the beginning, forward.
	/// </summary>

	public void Play ()
	{
		GameObject go = (tweenTarget != null) ? tweenTarget : gameObject;
		UITweener[] tws = includeChildren ? go.GetComponentsInChildren<UITweener>(true) : go.GetComponents<UITweener>();

		for (int i = 0; i < tws.Length; ++i)
		{
			if (tws[i].tweenGroup != tweenGroup) continue;
			tws[i].Play(true);
			tws[i].ResetToBeginning();
		}
	}
}

using UnityEngine;

/// <summary>
/// The tutorial's first UFO, spawned at the target area: the player is to defeat it in the stage that has them fight it
/// (24), so it is that stage's point, and its destruction advances the tutorial (QuestTutorial.OnKill).
/// </summary>

public class TutorialProtectorA1 : MonoBehaviour
{
	void Awake () { gameObject.AddComponent<TutorialPOI>().stage = 24; }
}

using UnityEngine;

/// <summary>
/// The tutorial's last UFO, spawned of no faction by the outpost: once the tutorial has shown its conversation and waits
/// for the player's end (stage 27), it joins the world's hostile faction and turns on the player's vehicle, whose
/// destruction ends the tutorial.
/// </summary>

[RequireComponent(typeof(ControllableEntity))]
public class TutorialProtectorC0 : MonoBehaviour
{
	void Start () { InvokeRepeating("PeriodicCheck", 1f, 1f); }

	void PeriodicCheck ()
	{
		ControllableEntity me = ControllableEntity.mine;
		if (QuestTutorial.stage != 27 || me == null) return;
		ControllableEntity self = GetComponent<ControllableEntity>();
		self.SetFaction(GameFaction.Find("Hostile"));
		self.Aggro(me);
	}
}

using System.Text;
using UnityEngine;

/// <summary>
/// Quest in which the player is challenged to reach an outpost and encounter another person.
/// The encounter is generated dynamically.
/// </summary>

[System.Serializable]
public class QuestEncounter : Quest
{
	/// <summary>
	/// Returns -1 when there is no source or no encounter component on it, otherwise whatever the
	/// encounter itself reports.
	/// </summary>
	public override int EvaluateCompletion (ControllableEntity v)
	{
		FactionObject src = GetSource();
		if (src == null) return -1;

		EncounterWithPlayer dyn = src.GetComponent<EncounterWithPlayer>();
		if (dyn == null) return -1;
		return dyn.EvaluateCompletion(v);
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		FactionObject src = GetSource();
		if (src == null) return;

		// Without an encounter component nothing is written, so the quest shows no objective
		// lines.
		EncounterWithPlayer dyn = src.GetComponent<EncounterWithPlayer>();
		if (dyn != null) dyn.AppendObjectives(sb, isTracker);
	}
}

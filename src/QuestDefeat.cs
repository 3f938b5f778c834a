/*
 * Completes when a kill reports an NPC-faction entity whose name equals target. The name is saved
 * under "target" and shown as the objective, highlighted when shown in the tracker.
 */
using System;
using System.Text;

/// <summary>
/// Quest in which the player must defeat a particular mob on the map.
/// </summary>

[System.Serializable]
public class QuestDefeat : Quest
{
	public string target;

	public override void Clear ()
	{
		base.Clear();
		target = null;
	}

	public override void Deserialize (TNet.DataNode node)
	{
		target = node.GetChild<string>("target");
		base.Deserialize(node);
	}

	public override void Serialize (TNet.DataNode node)
	{
		base.Serialize(node);
		node.AddChild("target", target);
	}

	public override void OnKill (ControllableEntity v)
	{
		// The names must match exactly, including case.
		if (target == v.name && v.isNPCFaction)
			Complete();
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		GameTools.EndLine(sb);
		GameTools.AppendLocalizedFormat(sb, "Q Defeat", isTracker ? GameTools.HighlightText(target) : target);
	}
}

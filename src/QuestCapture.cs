/*
 * Tracks a quest to capture one faction outpost, held only as a runtime reference and saved as its
 * uid under "oid" so that Deserialize can look it up again. Completion is read from the outpost's
 * current state each time it is evaluated, not stored as progress.
 */
using System;
using UnityEngine;

/// <summary>
/// Quest in which the player is tasked with capturing an outpost.
/// </summary>

public class QuestCapture : Quest
{
	[NonSerialized] public FactionOutpost outpost;

	public override void Clear ()
	{
		outpost = null;
		base.Clear();
	}

	public override void Serialize (TNet.DataNode node)
	{
		base.Serialize(node);
		if (outpost != null) node.AddChild("oid", outpost.uid);
	}

	public override void Deserialize (TNet.DataNode node)
	{
		base.Deserialize(node);
		outpost = FactionOutpost.Find(node.GetChild<ulong>("oid"));
	}

	public override int EvaluateCompletion (ControllableEntity v)
	{
		// Returns -1 when no outpost is set or it cannot be captured, 1 once its faction is
		// GameFaction.mine, and 0 while it is still pending.
		if (outpost == null) return -1;
		if (!outpost.canBeCaptured) return -1;
		if (outpost.faction == GameFaction.mine) return 1;
		return 0;
	}

	public override void AppendObjectives (System.Text.StringBuilder sb, bool isTracker)
	{
		if (outpost != null)
		{
			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalizedFormat(sb, "CaptureX", outpost.visibleName);
		}
	}
}

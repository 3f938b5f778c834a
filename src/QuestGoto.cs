/*
 * Sends the player to a saved world position. The destination and its display name are stored
 * under the "destination" and "place" children. Completion is a squared-distance check against the
 * given entity, and the objective line names the place.
 */
using UnityEngine;
using TNet;
using System.Text;
using System;

/// <summary>
/// Goto something quest.
/// </summary>

public class QuestGoto : Quest
{
	[NonSerialized] public Vector3D truePosition;
	[NonSerialized] public string locationName;
	const float mFoundRange = 8000f;

	public override void Clear ()
	{
		truePosition = Vector3D.zero;
		locationName = string.Empty;
		base.Clear();
	}

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		truePosition = node.GetChild<Vector3D>("destination");
		locationName = node.GetChild<string>("place");
	}

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		node.AddChild("destination", truePosition);
		node.AddChild("place", locationName);
	}

	/// <summary>
	/// Whether the destination has been reached.
	/// </summary>

	public override int EvaluateCompletion (ControllableEntity v)
	{
		double dist = Vector3D.SqrDistance(truePosition, v.truePosition);
		// Squared distances are compared, so no square root is needed. A limit of 50 * 50 = 2500
		// means the entity must be within 50 units: 30 units away gives 900, which completes the
		// quest, while 60 gives 3600 and returns 0.
		if (dist < 50.0 * 50.0) return 1;
		return 0;
	}

	/// <summary>
	/// Append objectives to the specified string.
	/// </summary>

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		GameTools.EndLine(sb);
		if (!isTracker) sb.Append("(*) ");
		// This line is written even when locationName is still empty after Clear.
		GameTools.AppendLocalizedFormat(sb, "findResourceQuest", locationName);
	}
}

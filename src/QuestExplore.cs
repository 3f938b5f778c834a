using System.Text;
using System;
using UnityEngine;
using TNet;

/// <summary>
/// Request for secret exploration.
/// </summary>

public class QuestExplore : Quest
{
	[NonSerialized] protected FactionOutpost mOutpost;

	public override void Clear () { mOutpost = null; base.Clear(); }

	/// <summary>
	/// Deserialize the local data.
	/// </summary>

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		// A missing "uid" child, written when no outpost was set, is looked up as the default
		// value.
		mOutpost = FactionOutpost.Find(node.GetChild<ulong>("uid"));
	}

	/// <summary>
	/// Serialize local data as a node.
	/// </summary>

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		// Nothing is written without an outpost, and the quest then reports -1 from
		// EvaluateCompletion.
		if (mOutpost != null) node.AddChild("uid", mOutpost.uid);
	}

	/// <summary>
	/// Update the values.
	/// </summary>

	public override int EvaluateCompletion (ControllableEntity v)
	{
		// With no outpost the quest can never complete, so it reports -1 rather than 0.
		if (mOutpost == null) return -1;
		if (mOutpost.isKnownToPlayer) return 1;
		return 0;
	}

	/// <summary>
	/// Objectives include a message naming the outpost to explore.
	/// </summary>

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		// Unlike the other quests, no base objectives are appended here.
		if (mOutpost != null)
		{
			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalizedFormat(sb, "Q Explore", mOutpost.visibleName);
		}
	}
}

using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Quest that prompts the player to follow a trade route to another outpost
/// </summary>

public class QuestTradeRoute : Quest
{
	// start and end outposts
	[System.NonSerialized] protected FactionOutpost mStart;
	[System.NonSerialized] protected FactionOutpost mEnd;

	public override void Clear ()
	{
		mStart = null;
		mEnd = null;
		base.Clear();
	}

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		mStart = FactionOutpost.Find(node.GetChild<ulong>("start"));
		mEnd = FactionOutpost.Find(node.GetChild<ulong>("end"));
	}

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);

		// A missing outpost is left out of the save, and Find later receives whatever GetChild
		// returns for the absent key.
		if (mStart != null)
		{
			node.AddChild("start", mStart.uid);
		}

		if (mEnd != null)
		{
			node.AddChild("end", mEnd.uid);
		}
	}

	/// <summary>
	/// Ensure that the conditions are met.
	/// </summary>

	public override int EvaluateCompletion (ControllableEntity v)
	{
		// Returns -1 when either outpost could not be resolved, such as after loading a save whose
		// outpost uid no longer exists.
		if (mStart == null || mEnd == null) return -1;
		return (TradeRoute.Get(mStart.uid, mEnd.uid) != null) ? 1 : 0;
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		if (mEnd == null) return;
		GameTools.EndLine(sb);
		if (!isTracker) sb.Append("(*) ");
		// mEnd is known to be set here, as the check above mirrors the null check that
		// EvaluateCompletion makes.
		GameTools.AppendLocalizedFormat(sb, "QTRS0", mEnd.visibleName);
	}
}

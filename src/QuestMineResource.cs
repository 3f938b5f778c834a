using System.Text;
using UnityEngine;

/// <summary>
/// A player must travel to a mine, auto-mine, then return to the mine to receive reward.
/// </summary>

public class QuestMineResource : QuestGather
{
	/// <summary>
	/// Outpost the player must be near to complete the objective
	/// </summary>
	[System.NonSerialized]
	protected FactionOutpost mOutpost;

	public QuestMineResource()
	{
		// Mined resources are kept by the player and not removed on completion.
		consume = false;
	}

	/// <summary>
	/// Clear the state as well as the requirements.
	/// </summary>

	public override void Clear ()
	{
		mOutpost = null;
		base.Clear();
	}

	public override void Deserialize (TNet.DataNode node)
	{
		base.Deserialize(node);
		// A missing or unknown "uid" leaves mOutpost unset, and the quest then never completes.
		mOutpost = FactionOutpost.Find( node.GetChild<ulong>("uid") );
	}

	public override void Serialize (TNet.DataNode node)
	{
		base.Serialize(node);
		// Without an outpost no "uid" is written, which matches the missing-key case in
		// Deserialize.
		if (mOutpost != null)
			node.AddChild("uid", mOutpost.uid);
	}

	public override int EvaluateCompletion (ControllableEntity v)
	{
		if (mOutpost != null)
		{
			var distSqr = mOutpost.GetSqrDistanceTo(v.truePosition);

			//If we are nearby the outpost
			if (distSqr < 100 * 100)
			{
				return base.EvaluateCompletion(v);
			}
		}
		return 0;
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		base.AppendObjectives(sb, isTracker);

		if (mOutpost != null)
		{
			var distSqr = mOutpost.GetSqrDistanceTo(FloatingOrigin.localPosition);
			// The return hint shows only while more than 100 units away, the same radius
			// EvaluateCompletion needs.
			if (distSqr > 100 * 100)
			{
				GameTools.EndLine(sb);
				GameTools.AppendLocalizedFormat(sb, "ReturnToX", mOutpost.visibleName);
			}
		}
	}
}

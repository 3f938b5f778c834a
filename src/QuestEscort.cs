/*
 * Tracks an escort quest in which the encounter's source object must be brought near a faction
 * outpost. The outpost is saved and restored by its uid, completion is checked by flat distance,
 * and the outpost's name appears in the objective text.
 */
using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Escort a faction to a special location.
/// </summary>

public class QuestEscort : QuestEncounter
{
	public FactionOutpost outpost;
	const double foundRange = 10000.0;

	public override void Clear () { outpost = null; base.Clear(); }

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		ulong uid = node.GetChild<ulong>("outpost");
		outpost = FactionOutpost.Find(uid);
	}

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		// A missing outpost is saved as uid 0, so the "outpost" child is always written.
		node.AddChild("outpost", (ulong)(outpost == null ? 0 : outpost.uid));
	}

	public override int EvaluateCompletion (ControllableEntity v)
	{
		// Failed once the escorted vehicle or the outpost is gone
		FactionObject target = GetSource();
		if (target == null || outpost == null) return -1;
		double dist = outpost.GetFlatSqrDistanceTo(target.truePosition);
		// Arriving at the outpost completes the quest before the base encounter's rules are
		// checked. Otherwise the base class decides the result.
		if (dist < foundRange) return 1;
		return base.EvaluateCompletion(v);
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		base.AppendObjectives(sb, isTracker);

		if (outpost != null)
		{
			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalizedFormat(sb, "escortTo", outpost.name);
		}
	}
}

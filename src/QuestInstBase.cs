using System.Text;
using TNet;

/// <summary>
/// Base class for instance quests that require some sort of the final action to be completed before returning to the overworld.
/// </summary>

public abstract class QuestInstBase : Quest
{
	protected bool mComplete;

	protected QuestInstBase () { }

	/// <summary>
	/// Quest has been initialized -- hook it up to the instance.
	/// </summary>

	protected override void OnInit ()
	{
		base.OnInit();
		// An instance ID of 0 means the open world, so only quests started inside an instance
		// register with it.
		if (WorldGenerator.instanceID != 0) WorldGenerator.instanceQuest = this;
	}

	/// <summary>
	/// Mark the mission as complete.
	/// </summary>

	protected void MarkAsComplete ()
	{
		// The guard keeps repeated calls from re-syncing and setting the flag again.
		if (!mComplete)
		{
			mComplete = true;
			WorldGenerator.instanceIsFinished = true;
			Sync();
		}
	}

	/// <summary>
	/// An instance needs to finish with a mission. So basically you can say that this action counts
	/// as an enemy killed, since missions can also just be "Kill X enemies and get out".
	/// </summary>

	public override int EvaluateCompletion (ControllableEntity v)
	{
		// The quest completes only once it is marked complete and the player is back in the open
		// world, where the instance link is dropped.
		if (mComplete && WorldGenerator.instanceID == 0)
		{
			WorldGenerator.instanceQuest = null;
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Let the user know to leave the instance.
	/// </summary>

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		if (mComplete)
		{
			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalized(sb, "Leave the instance");
		}
	}

	/// <summary>
	/// Serialize local data.
	/// </summary>

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		// Only true is stored, and a missing key reads back as false.
		if (mComplete) node.SetChild("complete", true);
	}

	/// <summary>
	/// Read local data.
	/// </summary>

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		mComplete = node.GetChild<bool>("complete");
	}
}

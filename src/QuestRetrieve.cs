using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Quest class representing basic collection tasks.
/// </summary>

public class QuestRetrieve : Quest
{
	/// <summary>
	/// Describes the direction to EventPosition
	/// </summary>
	private string direction = "North";

	/// <summary>
	/// True position of where the Event where the quest objective is
	/// </summary>
	public Vector3D eventPosition;

	/// <summary>
	/// If the player is about to collect a part without a box with it.
	/// </summary>
	public bool dupePlayer;

	/// <summary>
	/// If the quest can be completed while in combat with a faction object.
	/// </summary>
	public bool inCombat;

	/// <summary>
	/// When trying to find the item, the name of the remaining entity.
	/// </summary>
	public string targetName = "Unnamed";

	public QuestRetrieve() { }
	

	public override void Clear()
	{
		base.Clear();
		eventPosition = Vector3D.zero;
		targetName = "Unnamed";
		inCombat = false;
	}

	public override void Deserialize(TNet.DataNode node)
	{
		base.Deserialize(node);
		eventPosition = node.GetChild<Vector3D>("eventPosition");
		// Does not fall back to "Unnamed" like Clear; a missing key gives the DataNode default.
		targetName = node.GetChild<string>("targetName");
		inCombat = node.GetChild<bool>("inCombat");
	}

	public override void Serialize(TNet.DataNode node)
	{
		base.Serialize(node);
		node.AddChild("eventPosition", eventPosition);
		node.AddChild("targetName", targetName);
		node.AddChild("inCombat", inCombat);
	}

	protected override void OnInit()
	{
		base.OnInit();
	}

	public override void AppendObjectives(StringBuilder sb, bool isTracker)
	{
		ControllableEntity v = ControllableEntity.mine;
		ControllableEntity target = ControllableEntity.Find(targetName);
		// Stays at MaxValue only if both lookups fail, which shows the far-away hint.
		double distance = double.MaxValue;
		if (target != null)
		{
			distance = v.GetDistanceTo(target.truePosition);
		}
		else//as a backup, return the eventPosition distance, though if they are in combat, this might be considered cheating
		{
			distance = v.GetDistanceTo(eventPosition);
		}
		// Far from the target and not in combat, the hint gives name and compass direction;
		// direction comes from the last EvaluateCompletion.
		if(distance > 150f && !inCombat)
		{
			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalizedFormat(sb, "retrieveItemQ0", targetName, direction);
		}
		else if(!dupePlayer)
		{

			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalizedFormat(sb, "retrieveItemQ1", targetName);
		}
		else//we need to find who is attacking us
		{
			foreach(var cc in ControllableEntity.list)
			{
				// Each entity whose "assault" key holds this player's uid is listed, one line per
				// attacker.
				if(cc.isActive && cc.Get<ulong>("assault") == v.uid)
				{
					GameTools.EndLine(sb);
					if (!isTracker) sb.Append("(*) ");
					GameTools.AppendLocalizedFormat(sb, "retrieveItemQ1", cc.visibleName);
				}
			}
		}
	}

	/// <summary>
	/// Determine whether the quest has been completed.
	/// </summary>

	public override int EvaluateCompletion(ControllableEntity v)
	{

		// Refreshed on each evaluation so AppendObjectives shows the current heading to
		// eventPosition.
		direction = GetCardinalDirection(v.truePosition, eventPosition);

		FactionObject sourceObject = GetSource();

		if (!dupePlayer)
		{
			if (sourceObject == null) return -1;
			EncounterWithPlayer player = sourceObject.GetComponent<EncounterWithPlayer>();
			if (player == null) return -1;
		}
		else if (sourceObject == null) return -1;

		// Completes for combat quests, or otherwise once no active entity still targets the player.
		if (inCombat || CountAssailants(v) == 0) 
		{
			return 1;
		}
		else return 0;
	}

	/// <summary>
	/// Return the cardinal direction (ex: North, North East, ...) from src to dest in the XZ plane.
	/// </summary>
	public static string GetCardinalDirection(Vector3D src, Vector3D dest)
	{
		var src2 = new Vector2D(src.x, src.z);
		var dest2 = new Vector2D(dest.x, dest.z);
		return Localization.Get(mCompassDir[GetCardinalDirection(src2, dest2)]);
	}

	/// <summary>
	/// Return the cardinal direction (out of 16) as an index from src to dest in the XZ plane.
	/// </summary>
	public static int GetCardinalDirection(Vector2D src, Vector2D dest)
	{
		Vector2D dir1 = Vector2D.down;
		// Points from dest back to src; with the flip below, the angle runs 0 to 360 from
		// Vector2D.down.
		Vector2D dir2 = src - dest;

		double angle = Vector2D.Angle(dir1, dir2);
		angle = (dir2.x > dir1.x) ? 360f - angle : angle;

		// Adding half of a 22.5 degree sector centres each sector on its heading, e.g. 350 becomes
		// 1.25, index 0.
		angle = (angle + 11.25) % 360;

		// Result is 0 to 15, the range of mCompassDir.
		return (int) (angle / 22.5);
	}

	protected int CountAssailants(ControllableEntity v)
	{
		int assailants = 0;
		ulong myID = v.uid;
		foreach (var cc in ControllableEntity.list)
		{
			//only relevant, active faction objects have the "assault" key, and if they are attacking the player
			if (cc.isActive && cc.Get<ulong>("assault") == myID)
			{
				assailants++;
			}
		}
		return assailants;
	}

	/// <summary>
	/// Sixteen localization keys clockwise from north; order must match the index from
	/// GetCardinalDirection.
	/// </summary>
	static string[] mCompassDir = new string[] { "cN", "cNNE", "cNE", "cENE", "cE", "cESE", "cSE", "cSSE", "cS", "cSSW", "cSW", "cWSW", "cW", "cWNW", "cNW", "cNNW" };
}

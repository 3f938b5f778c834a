using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Quest that assaults the player with an unlimited amount of Protectors. The player's natural instinct will be to hide in the fortress to safety...
/// which the AI will attack in an effort to clear it out, draining the AI's resources.
/// </summary>

public class QuestInstProtectorSim : QuestInstBase
{
	private ControllableEntity mEntity;

	/// <summary>
	/// Seconds since the instance's "start" channel value; both sides are in seconds because
	/// InitInstance stores serverTime / 1000.
	/// </summary>
	long elapsedTime { get
		{
			long inst = TNet.TNManager.GetChannelData<long>(WorldGenerator.instanceID, "start");
			long now = TNet.TNManager.serverTime / 1000;
			return now - inst;
		}
	}

	protected override void OnInit()
	{
		base.OnInit();
		canAbandon = false;
		name = "ProtectorSim";
		text = "ProtectorSim Info";
		if (rewardsSuccess == null)
		{
			int rewardTier = WorldGenerator.instanceQuestLootTier - 1;
			AddSuccessReward( InventoryItem.Generate(rewardTier) );
		}
	}

	//Not explicitly needed, does this fail conditions
	public override int EvaluateCompletion(ControllableEntity v)
	{
		if (mComplete) return base.EvaluateCompletion(v);
		if (WorldGenerator.instanceFailed)
		{
			WorldGenerator.LeaveInstance();
			return 0;
		}
		// Returns -1 while there is no instance or the channel has not been joined yet, so channel
		// data is not read too early.
		if (WorldGenerator.instanceID == 0 || !TNet.TNManager.IsInChannel(WorldGenerator.instanceID)) return -1;
		// The first 30 seconds are skipped so protectors have time to be created before an empty
		// field counts as cleared.
		if (elapsedTime > 30)
		{
			//check to see if protectors are destroyed
			foreach (var cc in ControllableEntity.list)
			{
				// Any entity not of the player faction keeps the quest open, so completion needs
				// every non-player entity gone.
				if (!cc.isPlayerFaction) return 0;
			}
			MarkAsComplete();
		}
		return 0;
	}

	public override void AppendObjectives(StringBuilder sb, bool isTracker)
	{
		if (mComplete)
		{
			base.AppendObjectives(sb, isTracker);
		}
		else
		{
			GameTools.EndLine(sb);
			if (!isTracker) sb.Append("(*) ");
			GameTools.AppendLocalized(sb, "ProtectorSim Obj");
		}
	}

	static public void InitInstance(int channelID, int tier)
	{
		// Stored in seconds so elapsedTime can subtract it from serverTime / 1000 directly.
		TNet.TNManager.SetChannelData(channelID, "start", TNet.TNManager.serverTime / 1000);

		var trueP = FloatingOrigin.truePosition;
		// The arena centre is moved onto the sampled terrain height, kept between 1.5 and 10.
		trueP.y = Mathf.Clamp((float)ProceduralTerrain.SampleHeight(trueP.x, trueP.z), 1.5f, 10f);
		FloatingOrigin.truePosition = trueP;

		//For respawning
		RespawnPoint.Create(trueP, 0, false);
		FlattenTerrain.CreateTemporary(trueP, 30, 20, 30);

		// The spawnedCount == 0 test makes the loop spawn at least once, even when instanceTier is
		// zero or below.
		for (int spawned = 0, spawnedCount = 0; spawnedCount == 0 ||  spawned < WorldGenerator.instanceTier; spawnedCount++)
		{
			// Tier points are spent greedily, e.g. tier 15 gives one C0 (10), one B (4) and one A
			// (1).
			var needed = WorldGenerator.instanceTier - spawned;
			var pos = trueP + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward*50;
			pos.y = (float)ProceduralTerrain.SampleHeight(pos.x, pos.z) + 20;
			// Spawn the highest protector level that does not exceed the needed tier.
			var lookAt = pos;
			// The spawn height is cleared after being copied into lookAt, so facing comes from the
			// raised point.
			pos.y = 0;
			if (needed > 19)
			{
				ControllableEntity.Create("Protector X0", pos, Quaternion.LookRotation((Vector3)(-lookAt)), OnSetData);
				spawned += 20;
				// A 20-point X0 ends spawning at once, so tiers above 20 still get a single X0.
				break;
			}
			else if (needed > 9)
			{
				ControllableEntity.Create("Protector C0", pos, Quaternion.LookRotation((Vector3)(-lookAt)), OnSetData);
				spawned += 10;
			}
			else if (needed > 3)
			{
				ControllableEntity.Create(UnityEngine.Random.value < 0.5f ? "Protector B0" : "Protector B1",
					pos, Quaternion.LookRotation((Vector3)(-lookAt)), OnSetData);
				spawned += 4;
			}
			else
			{
				ControllableEntity.Create(UnityEngine.Random.value < 0.5f ? "Protector A0" : "Protector A1",
					pos, Quaternion.LookRotation((Vector3)(-lookAt)), OnSetData);
				spawned++;
			}
		}
	}

	static void OnSetData(TNet.DataNode data)
	{
		// Spawned protectors join the "Unknown" faction, so they fail isPlayerFaction and keep the
		// quest open.
		data.SetChild("faction", GameFaction.Find("Unknown").uid);
	}
}

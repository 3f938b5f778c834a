/*
 * Runs a multi-visit cult encounter whose progress lives in the player data value "cult": each
 * visit loads the conversation "Cult" plus that stage, and the Cult methods advance and save it.
 * Stage -1 hands everything to the inherited trade behaviour, and stage 4 also falls back to
 * trading unless the outpost saved as "cultOP" still exists and is polluted enough. While the
 * encounter's own "stage" is 1, OnUpdate waits for the closest outpost to be a known market of
 * another faction, then saves it as "cultOP" and advances the cult stage. CultEnd wrecks and
 * abandons that outpost and resets the cult to -1.
 */
using UnityEngine;
using System.Text;
using TNet;

/// <summary>
/// Anti-pollution cult encounter.
/// </summary>

public class EncounterCult : EncounterTrade
{
	int mCultStage;

	protected override void OnInit ()
	{
		if (player == null)
		{
			Leave();
			return;
		}

		mCultStage = player.Get<int>("cult");
		Set("icon", "Information Icon");

		// -1 means we attacked the player's outposts before, and they can't trust us.
		if (mCultStage == -1)
		{
			base.OnInit();
		}
		else if (mCultStage == 4)
		{
			// We are now at the player's outpost -- it's time to attack
			FactionOutpost op = FactionOutpost.Find(player.Get<ulong>("cultOP"));

			// Example: with dangerPollution at 250000 the threshold is 100000, so CO 60000 plus
			// CO2 30000 gives 90000, which falls short and the cult reverts to trading.
			if (op == null || (op.GetEnvironment("CO") + op.GetEnvironment("CO2")) < MathD.Min(100000d, Pollution.dangerPollution))
			{
				mCultStage = -1;
				base.OnInit();
			}
		}
		else
		{
			// Every stage other than -1 and 4 takes the cult name and faction here; a polluted
			// stage-4 outpost keeps the vehicle's own.
			mVehicle.Set("name", Localization.Format("cultMember4", Game.GenerateRandomName((uint)player.Get<ulong>("account"))));
			mVehicle.SetFaction(GameFaction.Find("Cult", false));
		}
	}

	protected override void OnReachedTarget ()
	{
		if (mCultStage != -1 && mTarget)
		{
			StartConversation();
		}
		else base.OnReachedTarget();
	}

	protected override void StartConversation ()
	{
		// The "talked" flag allows one conversation per encounter, even if OnReachedTarget runs
		// again.
		if (Get<bool>("talked")) return;
		Set("talked", true);

		if (mCultStage != -1)
		{
			DataNode node = DataNode.Read(ResourceLoader.LoadBytes("Conversations/Cult" + mCultStage, true, true, false));
			UIConversationWindow.Show(mVehicle, this, node, null, null, null, false, true);
		}
		else base.StartConversation();
	}

	protected void Cult0 ()
	{
		// Restarting from -1 jumps to stage 1, skipping the stage-0 conversation.
		if (mCultStage == -1) mCultStage = 1;
		else ++mCultStage;

		TNManager.SetPlayerData("cult", mCultStage);

		InventoryItem item = new InventoryItem("Pamphlet");
		item.type = InventoryItem.Type.Misc;
		item.Set("info", "PamphletInfo");
		item.Set("sprite", "Icon - Scroll");
		item.Set("loc", true);
		GiveReward(item);
		GiveReward(null);
		Leave();
	}

	protected void Cult1 ()
	{
		TNManager.SetPlayerData("cult", ++mCultStage);
		GiveReward(null);
		Leave();
	}

	protected void Cult2 ()
	{
		// This encounter-local "stage" is separate from the player's "cult" stage; 1 makes
		// OnUpdate start looking for an outpost.
		Set("stage", 1);

		QuestEncounter q = new QuestEncounter();
		q.text = Localization.Get("cult12").Replace("{NAME}", MyPlayer.name);
		q.name = mVehicle.visibleName;
		q.source = mVehicle;
		q.expiration = 1200L;
		q.timerAction = Quest.TimerExpireAction.Fail;
		q.localizable = false;
		q.AddSuccessReward(GenerateRandomItem(0));
		q.Sync();
	}

	protected void Cult2b ()
	{
		Leave();
	}

	protected void Cult3 ()
	{
		TNManager.SetPlayerData("cult", ++mCultStage);
		GiveReward(null);
		Leave();
	}
	
	protected void CultEnd ()
	{
		FactionOutpost fo = FactionOutpost.Find(player.Get<ulong>("cultOP"));
		
		if (fo != null)
		{
			fo.ApplyDamage(10000000000.0, DamageResistance.DamageType.Raw, null, false, false);
			fo.AdjustEnvironment("CO2", Random.Range(1000000f, 2000000f), true, null, true);
			fo.AdjustEnvironment("RW", Random.Range(500000f, 1000000f), true, null, true);
			fo.AbandonNow();
		}

		// Resetting to -1 makes later cult encounters behave as plain traders.
		TNManager.SetPlayerData("cult", -1);
		TNManager.SetPlayerData("cultOP", null);
		Leave();
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		GameTools.EndLine(sb);
		if (!isTracker) sb.Append("(*) ");
		GameTools.AppendLocalized(sb, "cultFO");
	}

	protected override void OnUpdate ()
	{
		base.OnUpdate();

		if (Get<int>("stage") == 1)
		{
			Quest q = GetQuest();

			// No quest means the timed quest made in Cult2 is gone, so the cult gives up.
			if (q == null)
			{
				if (mTarget != null && mTarget.isControlledByMe)
				{
					Say(Localization.Get("timedOut" + Random.Range(0, 4)), false, null);
				}

				Leave();
				return;
			}

			// The cult picks the closest known market outpost that doesn't belong to its own faction
			FactionOutpost fo = FactionOutpost.closestToPlayer;

			if (fo != null && fo.isMarket && fo.isKnownToPlayer && fo.faction != mVehicle.faction)
			{
				fo.Set("cult", TNManager.serverTime);
				TNManager.SetPlayerData("cult", ++mCultStage);
				TNManager.SetPlayerData("cultOP", fo.uid);
				// Moving to stage 2 keeps this search from running again on later updates.
				Set("stage", 2);
				q.Complete();

				DataNode node = new DataNode();
				node.AddChild("0", "cult13").AddChild("End", -1).AddChild("Cult2b()");

				UIConversationWindow.Show(mVehicle, this, node, null, null, null, false, true);
			}
		}
	}

}

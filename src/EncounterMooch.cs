/*
 * Drives a chain of meetings with one stranger, with progress kept in the player's "mooch" value.
 * At -1 it acts as the plain trade encounter; other values select the conversation file Mooch{n},
 * whose answers advance the value. At stage 1 a quest ends when the player reaches a suitable
 * outpost, which is turned neutral and grown with the "Mooch Base 0" buildings.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Multi-stage encounter: a stranger asks the player for help over several meetings.
/// </summary>

public class EncounterMooch : EncounterTrade
{
	int mMoochStage = 0;
	static bool firstTime = true;

	protected override void OnInit ()
	{
		if (player == null)
		{
			Leave();
			return;
		}
		
		mMoochStage = player.Get<int>("mooch");

		// The flag is static, so only the first encounter in each run of the program resets
		// progress to 0.
		if (firstTime)
		{
			mMoochStage = 0;
			player.Set("mooch", 0);
			firstTime = false;
		}

		if (mMoochStage == -1)
		{
			base.OnInit();
		}
		else if (mMoochStage == 3)
		{
			// A non-C5e vehicle at stage 3 saves progress as 4, spawns the Mooch encounter from
			// the "Encounter A4" template at its tier and destroys itself. A C5e vehicle at stage
			// 3 is left unchanged.
			if (mVehicle.prefab != "Vehicle C5e")
			{
				int tier = Mathf.RoundToInt(mVehicle.lootTier);
				var template = EncounterManager.GetRaiderTemplate("Encounter A4", tier);
				var data = Game.GetConfig("Encounters", false).GetChild("Mooch", false);

				mMoochStage++;
				TNManager.SetPlayerData("mooch", mMoochStage);

				EncounterManager.SpawnEncounter(template, data, tier, tier, 1f, 1f, ExportCallback);
				mVehicle.DestroySelf();
			}
		}
		else
		{
			// The stranger's name is generated from the player's account value offset by 42.
			mVehicle.Set("name", Game.GenerateRandomName((uint)player.Get<ulong>("account") + 42u));
			mVehicle.SetFaction(GameFaction.Find("Unaffiliated"));
		}
	}

	void ExportCallback (DataNode node) {}

	protected override void OnReachedTarget ()
	{
		if (mMoochStage != -1 && mTarget)
		{
			StartConversation();
		}
		else
		{
			base.OnReachedTarget();
		}
	}

	protected override void StartConversation ()
	{
		// The "talked" flag limits each encounter to a single conversation.
		if (Get<bool>("talked"))
			return;

		Set("talked", true);

		if (mMoochStage != -1)
		{
			var node = DataNode.Read(ResourceLoader.LoadBytes("Conversations/Mooch" + mMoochStage));
			UIConversationWindow.Show(mVehicle, this, node, null, OnShow);
		}
		else
		{
			base.StartConversation();
		}
	}

	protected void Mooch0 ()
	{
		// Coming from -1, the chain restarts at 1 instead of 0.
		if (mMoochStage == -1)
		{
			mMoochStage = 1;
		}
		else
		{
			mMoochStage++;
		}

		TNManager.SetPlayerData("mooch", mMoochStage);
		Set("stage", 1);

		// Participate in a mooch relay
		var quest = new QuestEncounter();
		quest.text = Localization.Get("mooch2");
		quest.name = mVehicle.visibleName;
		quest.source = mVehicle;
		quest.expiration = 20 * 60; // 20 minutes
		quest.timerAction = Quest.TimerExpireAction.Fail;
		quest.localizable = false;
		quest.AddSuccessReward(GenerateRandomItem(0));
		quest.Sync();
	}

	protected void Mooch1 ()
	{
		Leave();
	}

	protected void Mooch2 ()
	{
		mMoochStage++;
		TNManager.SetPlayerData("mooch", mMoochStage);
		Leave();
	}

	protected void Mooch3 ()
	{
		mMoochStage++;
		TNManager.SetPlayerData("mooch", mMoochStage);
		mVehicle.AddThreat(mPlayerVehicle, 0f, 20f);
	}

	protected override void OnUpdate ()
	{
		base.OnUpdate();

		if (Get<int>("stage") == 1)
		{
			Quest q = GetQuest();

			if (q == null)
			{
				if (mTarget != null && mTarget.isControlledByMe)
				{
					Say(Localization.Get("timedOut" + Random.Range(0, 4)), false);
				}

				Leave();
			}
			else
			{
				FactionOutpost op = FactionOutpost.closestToPlayer;
				var hostile = GameFaction.Find("Hostile");
				var neutral = GameFaction.Find("Unaffiliated");

				// The outpost must be the closest to the player, not hostile unless it is a
				// market, known to the player, and owned by neither the stranger's faction nor the
				// neutral one. Turning it neutral and moving to stage 2 stop this from firing
				// twice.
				if (op != null && (op.faction != hostile || op.isMarket))
				{
					if (op.isKnownToPlayer && op.faction != mVehicle.faction && op.faction != neutral)
					{
						// The follow-up conversation is read using the stage number from before
						// the increment below.
						var node = DataNode.Read(ResourceLoader.LoadBytes("Conversations/Mooch" + mMoochStage));
						op.Set("mooch", TNManager.serverTime);
						op.SetFaction(neutral);

						// Update the mooch tracker
						TNManager.SetPlayerData("mooch", ++mMoochStage);
						TNManager.SetPlayerData("moochOP", op.uid);
						Set("stage", 2);

						// Delete the quest reward
						q.rewardsSuccess.RemoveAt(0);
						q.Complete();

						// Show the follow-up conversation
						UIConversationWindow.Show(mVehicle, this, node, null, OnShow);

						// Kick off the station upgrade
						DataNode bNode = Game.GetConfig("Outposts", false).GetChild("Mooch Base 0", false).GetChild("Buildings", false);
						ResourceNodeSpawner.GrowOutpost(op, bNode, 0f);
					}
				}
			}
		}
	}

	void OnShow (UIConversationWindow window, DataNode node)
	{
		var item = GenerateRandomItem((uint)player.Get<ulong>("account"));
		string text = node.value as string;

		if (!string.IsNullOrEmpty(text))
		{
			text = Localization.Get(text);
			text = text.Replace("{ITEM}", item.localizedName);
			text = text.Replace("{PLAYER}", MyPlayer.name);

			// Only stage 2 text fills the {0} and {1} slots.
			if (mMoochStage == 2)
			{
				text = text.Replace("{0}", Localization.Get("Metal"));
				text = text.Replace("{1}", Localization.Get("Vehicle C5"));
			}

			node.value = text;
		}
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Recurring boss encounter with staged conversations. Spawns additional enemies alongside itself.
/// </summary>

public class EncounterBoss : EncounterCommander
{
	[Tooltip("Possible enemies that will spawn")]
	public string[] enemies;

	protected int mDialog;

	protected override void OnInit ()
	{
		mVehicle.onExplode += OnVehicleDestroyed;
		// Boss health is three times the normal scale for its tier, with tier 3 used when none is
		// set.
		Set("hps", EncounterManager.GetHealthScale(this.Get<int>("tier", 3), true) * 3f);

		if (mTarget != null)
		{
			// Stage -1 marks a boss that was destroyed; 0 to 2 pick which conversation plays next.
			mDialog = TNManager.GetPlayerData<int>("Boss1/Stage");
			// "pd" goes up by one each time the player dies (and when the boss is destroyed), and
			// "Boss1/pd" holds its value from the last appearance; the boss returns only after "pd"
			// has grown by at least 2 since then.
			int pd = TNManager.GetPlayerData<int>("pd");
			int pdb = TNManager.GetPlayerData<int>("Boss1/pd");

			// If the player has died since or this boss isn't supposed to ever show up, leave
			if (pd < (pdb + 2) || mDialog < 0)
			{
				Leave();
				return;
			}

			string bossName = TNManager.GetPlayerData<string>("Boss1/Name");

			// No name? Remember the current one
			if (string.IsNullOrEmpty(bossName))
			{
				// The first appearance stores the vehicle's name so later appearances can reuse it.
				TNManager.SetPlayerData("Boss1/Name", mVehicle.visibleName);
			}
			else
			{
				mVehicle.name = bossName;
				mVehicle.Set("name", bossName);
			}

			// Reset this variable at this point
			TNManager.SetPlayerData("Boss1/pd", pd);

			// Always spawn 2 additional enemies
			if (mDialog >= 0) SpawnEnemies();
		}
	}

	protected override void OnReachedTarget ()
	{
		// Not allowed to do dialog? Leave.
		if (mDialog < 0)
		{
			command = Commands.Leave;
			Leave();
		}

		// Don't allow it to go into those funky indexes
		if (mDialog > 2) mDialog = 0;

		// Any stage above 2 was reset to 0 above, so only three conversations exist: 0 is A, 1 is
		// B, 2 is C.
		string uri = "Boss1A";
		if (mDialog == 1) uri = "Boss1B";
		else if (mDialog == 2) uri = "Boss1C";

		// Try to load the conversation in the current language first
		byte[] bytes = ResourceLoader.LoadBytes("Conversations/" + uri + " - " + Localization.language, true, true, false);

		// If there is no translation for the current language, the English conversation is used
		// instead.
		if (bytes == null)
		{
			Debug.LogWarning("Tutorial dialog is missing for " + Localization.language + " language");
			bytes = ResourceLoader.LoadBytes("Conversations/" + uri + " - English", true, true, false);
		}

		DataNode node = DataNode.Read(bytes);

		// Start the conversation
		UIConversationWindow.Show(mVehicle, node, OnConversationEnd, OnConversationShow, null, false, false);
	}

	void OnConversationShow (UIConversationWindow window, DataNode node)
	{
		switch (mDialog)
		{
			// Only conversations A and C have placeholders. A gets the boss's name and C gets the
			// target's name.
			case 0: node.value = node.Get<string>().Replace("{0}", mVehicle.visibleName); break;
			case 2: node.value = node.Get<string>().Replace("{NAME}", mTarget.visibleName); break;
		}
	}

	void OnConversationEnd (string response)
	{
		// The stage advances 0, 1, 2 and then wraps back to 0, and it is saved before the response
		// is handled.
		int nextDialog = (mDialog < 2) ? mDialog + 1 : 0;
		TNManager.SetPlayerData("Boss1/Stage", nextDialog);

		switch (mDialog)
		{
			case 0:
			{
				// In the first conversation only response "5" turns the boss hostile; any other
				// answer sends it away.
				if (response == "5" && mTarget != null)
				{
					command = Commands.Attack;
				}
				else
				{
					command = Commands.Leave;
				}
				Leave();
			}
			break;

			case 1:
			{
				command = Commands.Attack;
				Leave(); // Same as "Attack"
			}
			break;

			case 2:
			{
				// We're the ugly duckling
				GameFaction f = GameFaction.Find("Pirate", false);
				// In the last conversation the boss joins the Pirate faction and stays, and a
				// defeat quest is created for its vehicle.
				mVehicle.SetFaction(f);

				// Create a quest to go hunting for the ugly duckling
				QuestDefeat q = new QuestDefeat();
				q.name = Localization.Get("qboss1Name");
				q.text = Localization.Get("qboss1");
				q.target = mVehicle.name;
				q.localizable = false;
				q.AddSuccessReward(GenerateRandomItem(0));
				q.canAbandon = false;
				q.failOnDeath = true;
				q.Sync();

				command = Commands.Attack;
				mVehicle.Aggro(mTarget);
			}
			break;
		}
	}

	public override void AppendObjectives (System.Text.StringBuilder sb, bool isTracker)
	{
		if (mTarget == null) return;
		ulong target = mTarget.uid;

		GameTools.EndLine(sb);
		if (!isTracker) sb.Append("(*) ");
		GameTools.AppendLocalizedFormat(sb, "Q Defeat", mVehicle.visibleName);

		foreach (var ea in ControllableEntity.list)
		{
			// Escorts carry the player's target under "assault", as SpawnEnemies gives them.
			if (ea.isActive && ea.Get<ulong>("assault") == target)
			{
				GameTools.EndLine(sb);
				if (!isTracker) sb.Append("(*) ");
				GameTools.AppendLocalizedFormat(sb, "Q Defeat", ea.visibleName);
			}
		}
	}

	void OnVehicleDestroyed ()
	{
		Quest q = GetQuest();
		if (q != null) q.Complete();

		Player np = (mTarget != null) ? mTarget.mainPlayer : null;
		int pd = TNManager.GetPlayerData<int>("pd");

		// Destroying the boss raises "pd", sets the stage to -1 and clears the saved name and
		// counter.
		TNManager.SetPlayerData("pd", pd + 1);
		TNManager.SetPlayerData("Boss1/Stage", -1);
		TNManager.SetPlayerData("Boss1/pd", null);
		TNManager.SetPlayerData("Boss1/Name", null);

		// The handler unsubscribes itself so that a second explode event cannot count the kill
		// twice.
		mVehicle.onExplode -= OnVehicleDestroyed;
	}

	// Spawn 2 additional enemies
	protected void SpawnEnemies ()
	{
		DataNode node = new DataNode();

		// Each escort records this boss as its commander and the player's target as what it
		// assaults.
		node.AddChild("commander", mVehicle.uid);
		node.AddChild("assault", mTarget.uid);
		node.AddChild("targetCE", mTarget.uid);
		node.AddChild("distance", 40f);
		node.AddChild("Attach").AddChild("EncounterGuard", true);
		node.AddChild("faction", "Neutral");

		// The same node is reused for both escorts; only "name" changes between spawns.
		for (int i = 0; i < 2; ++i)
		{
			node.SetChild("name", Game.GenerateRandomName(null));
			EncounterManager.SpawnEncounter(node, null, true);
		}
	}
}

using UnityEngine;
using System;

/// <summary>
/// Quest display and accept window.
/// </summary>

public class UIQuestWindow : MonoBehaviour
{
	static UIQuestWindow mInst;

	[Header("Main Window")]
	public UIPanel panel;
	public UILabel title;
	public UILabel label;
	public UIWidget darken;
	public UIGrid grid;
	public GameObject itemPrefab;
	public UIButton btnYes, btnNo;
	public UILabel lblYes, lblNo;
	public EnvelopContent envelop;

	[Header("Quest Tracker")]
	public GameObject trackerItem;
	public UITable trackerTable;

	[NonSerialized] TNet.List<UIQuestTracker> mTracked = new TNet.List<UIQuestTracker>();
	[NonSerialized] System.Action mAccept, mDecline;
	[NonSerialized] Quest mQuest;

	struct Entry
	{
		public Quest quest;
		public System.Action accept;
		public System.Action decline;
	}

	[NonSerialized] TNet.List<Entry> mQueue = new TNet.List<Entry>();
	[NonSerialized] TNet.List<Quest> mCompleted = new TNet.List<Quest>();
	[NonSerialized] TNet.List<Quest> mInvalid = new TNet.List<Quest>();

	/// <summary>
	/// Whether the window is currently visible or queued to be shown.
	/// </summary>

	static public bool isVisibleOrQueued { get { return (mInst != null && mInst.mQuest != null && UIWindow.IsVisibleOrQueued(mInst.panel)); } }

	void OnEnable() { mInst = this; }
	void OnDisable() { if (mInst == this) mInst = null; }

	void Start ()
	{
		if (btnNo != null) EventDelegate.Set(btnNo.onClick, Decline);
		InvokeRepeating("InfrequentUpdate", 0.001f, 1f);
	}

	// Work is only done once per second to save on CPU usage
	[TNet.DoNotObfuscate]
	void InfrequentUpdate ()
	{
		if (TNet.TNManager.isJoiningChannel || UILoadingScreen.isVisible)
			return;

		ControllableEntity ent = ControllableEntity.mine;
		if (!ent) return;

		if (mQueue.size > 0)
		{
			if (!isVisibleOrQueued && !UIDialogWindow.isVisible && !MyPlayer.isInCombat)
			{
				var ent2 = mQueue.Pop();
				ShowImpl(ent2.quest, ent2.accept, ent2.decline);
			}
		}

		var quests = TNet.TNManager.GetPlayerData("Quests");
		int count = (quests != null) ? quests.children.size : 0;

		// If the quest count has changed, rebuild the entire tracker
		if (count != mTracked.size)
		{
			RebuildTracker(ent, quests);
		}
		else // Otherwise just fix up whatever's changed
		{
			for (int i = 0; i < count; ++i)
			{
				var ut = mTracked.buffer[i];
				ut.quest = quests.children.buffer[i].Get<Quest>();
				if (ut.quest == null) continue;

				int val = ut.quest.InfrequentUpdate(ent);
				if (val == 1) mCompleted.Add(ut.quest);
				else if (val == -1) mInvalid.Add(ut.quest);
				ut.Refresh();
			}

			if (mCompleted.size > 0)
			{
				for (int i = 0; i < mCompleted.size; ++i) mCompleted[i].Complete(ent);
				mCompleted.Clear();
			}

			if (mInvalid.size > 0)
			{
				for (int i = 0; i < mInvalid.size; ++i) mInvalid[i].Abandon(ent);
				mInvalid.Clear();
			}
		}
	}

	void RebuildTracker (ControllableEntity v, TNet.DataNode quests)
	{
		mTracked.Clear();
		Transform t = trackerTable.transform;
		NGUITools.DestroyChildren(t);

		if (quests != null && quests.children.size > 0)
		{
			for (int i = 0; i < quests.children.size; ++i)
			{
				Quest q = quests.children.buffer[i].Get<Quest>();
				int val = q.InfrequentUpdate(v);
				if (val == 1) mCompleted.Add(q);
				else if (val == -1) mInvalid.Add(q);

				GameObject go = NGUITools.AddChild(t, trackerItem);
				var ut = go.GetComponent<UIQuestTracker>();
				ut.quest = q;
				ut.Refresh();
				mTracked.Add(ut);
			}

			trackerTable.Reposition();

			if (mCompleted.size > 0)
			{
				for (int i = 0; i < mCompleted.size; ++i) mCompleted[i].Complete(v);
				mCompleted.Clear();
			}

			if (mInvalid.size > 0)
			{
				for (int i = 0; i < mInvalid.size; ++i) mInvalid[i].Abandon(v);
				mInvalid.Clear();
			}
		}
	}

	void Accept ()
	{
		UIWindow.Hide(panel);

		if (mQuest == null)
		{
			return;
		}

		var quests = TNet.TNManager.GetPlayerData("Quests");

		if (quests != null)
		{
			for (int i = 0; i < quests.children.size; ++i)
			{
				Quest q = quests.children.buffer[i].Get<Quest>();

				if (mQuest.Matches(q))
				{
					GameAudio.PlayTap();
					return;
				}
			}
		}

		GameAudio.PlayCraft();
		mQuest.Sync();
		if (mAccept != null) mAccept();
	}

	void Decline ()
	{
		UIWindow.Hide(panel);

		if (mQuest == null)
		{
			return;
		}

		if (mDecline != null) mDecline();
	}

	void Abandon ()
	{
		UIWindow.Hide(panel);

		if (mQuest == null)
		{
			return;
		}

		UIDialogWindow.Show(
			Localization.Get("Abandon", true),
			Localization.Format("Q Abandon", GameTools.HighlightText(mQuest.visibleName)),
			delegate ()
			{
				if (GameAudio.instance != null)
				{
					GameAudio.Play(GameAudio.instance.questFail, 1f);
				}

				mQuest.Abandon();
			}, null);
	}

	/// <summary>
	/// Hide the quest window.
	/// </summary>

	static public void Hide ()
	{
		if (mInst != null)
		{
			UIWindow.Hide(mInst.panel);
		}
	}

	/// <summary>
	/// Show the quest window.
	/// </summary>

	static public void Show (Quest quest, System.Action accept = null, System.Action decline = null)
	{
		if (mInst != null)
		{
			if (quest == null) return;

			// Skip quests that have already been queued up
			for (int i = 0; i < mInst.mQueue.size; ++i)
			if (mInst.mQueue.buffer[i].quest == quest)
				return;

			if (!isVisibleOrQueued && !UIConversationWindow.isVisible)
			{
				mInst.ShowImpl(quest, accept, decline);
			}
			else
			{
				Entry ent;
				ent.quest = quest;
				ent.accept = accept;
				ent.decline = decline;
				mInst.mQueue.Add(ent);
			}
		}
	}

	/// <summary>
	/// Show the specified quest. If the window is already showing it, it will be hidden instead.
	/// </summary>

	static public void Toggle (Quest quest, System.Action accept = null, System.Action decline = null)
	{
		if (quest == null || mInst == null || UIDialogWindow.isVisible)
		{
			return;
		}

		if (mInst.mQuest == quest && isVisibleOrQueued)
		{
			Hide();
		}
		else
		{
			Show(quest, accept, decline);
		}
	}

	void ShowImpl (Quest quest, System.Action accept, System.Action decline)
	{
		if (quest == null)
		{
			Hide();
			return;
		}

		quest.Init();
		mQuest = quest;
		mAccept = accept;
		mDecline = decline;

		// Temperature is needed to quickly setting the quantities of all quest reward items
		float temp = Weather.temperature;

		title.text = Localization.Get("Quest", true) + ": " + (quest.localizable ? Localization.Get(quest.name, true) : quest.name);
		string val = quest.text;

		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		
		if (!string.IsNullOrEmpty(val))
		{
			sb.Append(quest.localizable ? Localization.Get(val, true) : val);
			GameTools.EndLine(sb);
			GameTools.EndLine(sb);
		}

		sb.Append("[u]");
		sb.Append(Localization.Get("Objective", true).ToUpper());
		sb.Append("[/u]");

		quest.AppendObjectives(sb, false);
		quest.AppendTimer(sb, false);

		// Clear the reward grid
		Transform t = grid.transform;
		NGUITools.DestroyChildren(t);

		// Populate the grid
		if (quest.rewardsSuccess != null || quest.rewardsGeneric != null)
		{
			sb.Append("\n\n[u]");
			sb.Append(Localization.Get("Reward", true).ToUpper());
			sb.Append("[/u]");

			if (quest.rewardsSuccess != null)
			{
				for (int i = 0; i < quest.rewardsSuccess.size; ++i)
				{
					InventoryItem item = quest.rewardsSuccess[i];
					GameObject go = NGUITools.AddChild(t, itemPrefab);
					var inv = go.GetComponent<UIInventoryItem>();
					inv.item = item;
					inv.Refresh(temp);
				}
			}

			if (quest.rewardsGeneric != null)
			{
				for (int i = 0; i < quest.rewardsGeneric.size; ++i)
				{
					InventoryItem item = quest.rewardsGeneric[i];
					GameObject go = NGUITools.AddChild(t, itemPrefab);
					var inv = go.GetComponent<UIInventoryItem>();
					inv.item = item;
					inv.Refresh(temp);
				}
			}

			grid.Reposition();
		}

		label.text = sb.ToString();

		// If the quest has already been accepted, show the 'OK/Abandon' option window
		if (quest.isValid)
		{
			lblNo.text = Localization.Get("Abandon", true);
			lblYes.text = Localization.Get("OK", true);
			EventDelegate.Set(btnYes.onClick, Hide);
			EventDelegate.Set(btnNo.onClick, Abandon);
		}
		else
		{
			// If the quest has not been accepted, show the 'Yes/No' option window
			lblNo.text = Localization.Get("Decline", true);
			lblYes.text = Localization.Get("Accept", true);
			EventDelegate.Set(btnYes.onClick, Accept);
			EventDelegate.Set(btnNo.onClick, Decline);
		}

		envelop.Execute();
		btnNo.GetComponent<Collider>().enabled = quest.canAbandon;
		btnNo.UpdateColor(true);
		UIWindow.Show(panel, true);

		// When showing the quest offer dialog, play a random voiceover
		if (!quest.isValid)
		{
			GameAudio.PlayVoiceOver(null, null);
		}
		else // Otherwise simple tap sound
		{
			GameAudio.PlayTap();
		}
	}

	/// <summary>
	/// Highlight the tracker entry of the specified quest, optionally showing the new item window.
	/// </summary>
	
	static public void Highlight (Quest quest, InventoryItem item = null)
	{
		if (mInst != null)
		{
			foreach (var ut in mInst.mTracked)
			{
				if (ut.quest == quest)
				{
					if (item != null) UINewItemWindow.Show(item, quest);
					ut.Highlight();
					break;
				}
			}
		}
	}
}

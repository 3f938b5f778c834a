using UnityEngine;
using TNet;

/// <summary>
/// Script used to display conversation dialogs.
/// </summary>

public class UIConversationWindow : MonoBehaviour
{
	public delegate void OnConversationEnd (string response);
	public delegate void OnConversationShow (UIConversationWindow window, DataNode node);
	public delegate void OnConversationChoice (UIConversationWindow window, DataNode node);

	/// <summary>
	/// Small structure used for conversation queueing.
	/// </summary>

	public struct Entry
	{
		public ControllableEntity ent;
		public MonoBehaviour src;
		public DataNode conv;
		public OnConversationShow onShow;
		public OnConversationChoice onChoice;
		public OnConversationEnd onEnd;
		public string title;
		public bool hasEntity;
		public bool isBlocking;
		public bool autoLocalize;
	}

	[System.NonSerialized] static protected UIConversationWindow mInst;

	public GameObject root;
	public UILabel title;
	public UILabel mainLabel;
	public UILabel[] choiceLabels;
	public EnvelopContent envelop;
	public GameObject eventBlocker;

	[Tooltip("Tween group used to fade in the conversation window (0 if none)")]
	public int enableGroup = 0;

	[Tooltip("Tween group used to fade out the conversation window (0 if none)")]
	public int disableGroup = 0;

	UITweener[] mTwens;
	DataNode mConv;
	MonoBehaviour mSrc;
	OnConversationShow mOnShow;
	OnConversationChoice mOnChoice;
	OnConversationEnd mOnEnd;

	List<Entry> mQueue = new List<Entry>();
	List<string> mPrevious = new List<string>();

	bool mVisible = false;
	ControllableEntity mEntity;
	bool mHasEntity = false;
	bool mIsBlocking = false;
	bool mAutoLocalize = false;

	/// <summary>
	/// Whether the conversation is currently visible.
	/// </summary>

	static public bool isVisible { get { return mInst != null && mInst.mConv != null; } }

	/// <summary>
	/// Whether the conversation dialog is currently visible and uses the entire screen for input.
	/// </summary>

	static public bool isBlocking { get { return mInst != null && mInst.mConv != null && mInst.mIsBlocking; } }

	/// <summary>
	/// Keep track of who we are.
	/// </summary>

	protected void OnEnable () { mInst = this; }
	protected void OnDisable () { if (mInst == this) mInst = null; }

	/// <summary>
	/// Cache the listener commonly used by the conversation window's events.
	/// </summary>

	void Start ()
	{
		// ShowQueued refuses to run while a quest window is up or the player is in combat, so
		// queued entries are retried every second.
		InvokeRepeating("ShowQueued", 1f, 1f);

		var tt = UIEventListener.Get(mainLabel.gameObject);
		tt.onTooltip = OnTooltipLabel;
		tt.onClick = OnClickLabel;

		foreach (var choice in choiceLabels)
		{
			tt = UIEventListener.Get(choice.gameObject);
			tt.onTooltip = OnTooltipLabel;
		}
	}

	/// <summary>
	/// Tooltip notification.
	/// </summary>

	void OnTooltipLabel (GameObject go, bool state)
	{
		if (state)
		{
			ShowItemTooltip(go.GetComponent<UILabel>());
		}
		else UIGameTooltip.Hide();
	}

	/// <summary>
	/// Click notification.
	/// </summary>

	void OnClickLabel (GameObject go)
	{
		// Clicks with touch ID -2 do not open the item tooltip.
		if (UICamera.currentTouchID != -2)
			ShowItemTooltip(mainLabel);
	}

	/// <summary>
	/// Show an inventory lookup tooltip as per the link at the specified position in the specified label.
	/// </summary>

	void ShowItemTooltip (UILabel lbl)
	{
		string url = lbl.GetUrlAtPosition(UICamera.lastWorldPosition);

		// Links are expected as a one-character type, a colon, then a payload. The length check
		// guarantees the payload is not empty.
		if (!string.IsNullOrEmpty(url) && url.Length > 2 && url[1] == ':')
		{
			char type = url[0];
			url = url.Substring(2);

			if (type == 'i')
			{
				InventoryItem item = InventoryItem.FromASCII(url);
				if (item != null) item.OnTooltip(true);
			}
		}
	}

	/// <summary>
	/// End the conversation and notify the end callback function.
	/// </summary>

	void EndWith (string s)
	{
		// Without an active conversation, neither the end callback nor the hide step runs.
		if (mConv != null)
		{
			var cb = mOnEnd;

			// Reset before the callback to allow the delegate to start a new conversation.
			mEntity = null;
			mSrc = null;
			mOnEnd = null;
			mOnShow = null;
			mOnChoice = null;
			HideWindow();
			// By now HideWindow has cleared mConv, so the callback sees the window as free and can
			// queue and show a new conversation right away.
			if (cb != null) cb(s);
		}
	}

	/// <summary>
	/// Show the next queued conversation, if possible.
	/// </summary>

	void ShowQueued ()
	{
		// Only one conversation runs at a time. Entries stay queued until the current one ends and
		// nothing else blocks.
		if (mQueue.size > 0 && mConv == null && !UIQuestWindow.isVisibleOrQueued && !MyPlayer.isInCombat)
		{
			var ent = mQueue.buffer[0];
			mQueue.RemoveAt(0);
			mEntity = ent.ent;
			mSrc = ent.src;
			mOnEnd = ent.onEnd;
			mOnShow = ent.onShow;
			mOnChoice = ent.onChoice;
			mHasEntity = ent.hasEntity;
			mIsBlocking = ent.isBlocking;
			mAutoLocalize = ent.autoLocalize;

			if (eventBlocker != null)
				eventBlocker.SetActive(mIsBlocking);

			// An empty title falls back to the entity's visible name when there is an entity.
			SetTitle(string.IsNullOrEmpty(ent.title) && ent.ent != null ? ent.ent.visibleName : ent.title);
			ShowWindow(ent.conv);
		}
	}

	/// <summary>
	/// Conversation window is ready to go. Proceed with showing the conversation entry.
	/// </summary>

	void ShowWindow (DataNode conversation)
	{
		if (conversation == null)
		{
			Debug.LogError("Trying to show a null conversation");
			return;
		}

		mPrevious.Clear();
		mConv = conversation;

		for (int i = 0; i < mConv.children.size; ++i)
		{
			// Each top-level node is cloned because PreProcess and Show remove children, and the
			// stored conversation must stay intact for later branches.
			DataNode node = mConv.children.buffer[i].Clone();
			
			// The first child whose conditions all pass becomes the opening node. If none pass,
			// mConv is cleared and nothing is shown.
			if (PreProcess(node))
			{
				Show(node);

				// Start periodic checks for out-of-range violations
				InvokeRepeating("UpdateVisState", 0.5f, 0.5f);

				// Show or hide the window as necessary
				UpdateVisState();
				return;
			}
		}
		mConv = null;
	}

	/// <summary>
	/// Hide or show the window depending on the current situation.
	/// </summary>

	void UpdateVisState ()
	{
		ControllableEntity me = ControllableEntity.mine;
		bool vis = (me == null || !me.isInCombat);

		if (mHasEntity)
		{
			// Hide the window if the entity is gone
			if (mEntity == null || !mEntity.isActive)
			{
				HideWindow();
				return;
			}
		}
		else
		{
			// Without a bound entity, the window also hides while the referenced entity is in
			// combat.
			vis = vis && (mEntity == null || !mEntity.isInCombat);
		}

		if (mVisible != vis)
		{
			MakeVisible(vis);
		}
	}

	/// <summary>
	/// Hide the window.
	/// </summary>

	void HideWindow ()
	{
		MakeVisible(false);
		mConv = null;
		mOnEnd = null;
		mOnShow = null;

		CancelInvoke("UpdateVisState");
	}

	/// <summary>
	/// Make the window visible or hide it.
	/// </summary>

	void MakeVisible (bool val)
	{
		if (mVisible != val)
		{
			mVisible = val;
			
			if (val)
			{
				// Show the conversation
				root.SetActive(true);
				// Stops a pending deactivation left over from an earlier hide, so the window does
				// not vanish mid-show.
				CancelInvoke("DisableSelf");

				// Finish the fade-out animation if it's still playing
				if (disableGroup != 0)
				{
					// The tweener list is looked up once and reused for every later show or hide.
					if (mTwens == null) mTwens = root.GetComponents<UITweener>();

					foreach (UITweener tw in mTwens)
					{
						if (tw.tweenGroup == disableGroup && tw.enabled)
							tw.Finish();
					}
				}

				// Animate the conversation using the "Enable" tween group
				if (enableGroup != 0)
				{
					if (mTwens == null) mTwens = root.GetComponents<UITweener>();

					foreach (UITweener tw in mTwens)
					{
						if (tw.tweenGroup == enableGroup)
						{
							tw.ResetToBeginning();
							tw.PlayForward();
						}
					}
				}
			}
			else
			{
				// Finish the fade-in animation if it's still playing
				if (enableGroup != 0)
				{
					if (mTwens == null) mTwens = root.GetComponents<UITweener>();

					foreach (UITweener tw in mTwens)
					{
						if (tw.tweenGroup == enableGroup && tw.enabled)
							tw.Finish();
					}
				}

				// Animate the conversation to disappear
				if (disableGroup != 0)
				{
					if (mTwens == null) mTwens = root.GetComponents<UITweener>();

					foreach (UITweener tw in mTwens)
					{
						if (tw.tweenGroup == disableGroup)
						{
							tw.ResetToBeginning();
							tw.PlayForward();
						}
					}
				}

				// Hide the conversation
				Invoke("DisableSelf", 1f);
			}
		}
	}

	/// <summary>
	/// Disable the conversation window.
	/// </summary>

	void DisableSelf () { root.SetActive(false); }

	/// <summary>
	/// Execute conversation-related logic, such as conditional statements.
	/// </summary>

	bool PreProcess (DataNode node)
	{
		// Walks backwards so that RemoveAt does not shift the children still to be checked.
		for (int i = node.children.size; i > 0; )
		{
			DataNode sub = node.children.buffer[--i];
			
			// Preserve
			if (sub.name == "voice") continue;
			
			// The "if player." test must come before "if ", because any "if player." name also
			// starts with "if ". "ifGT player." and "ifLT player." come before "ifGT " and "ifLT "
			// for the same reason.
			if (sub.name.StartsWith("if player."))
			{
				// 10 is the length of "if player.", so the rest is the player data key.
				string key = sub.name.Substring(10);

				// Only bool and int conditions exist. Any other value type fails the node.
				if (sub.value is bool)
				{
					if (TNManager.GetPlayerData<bool>(key) != sub.Get<bool>())
						return false;
					// Passed conditions are removed so they are not later shown as choices.
					node.children.RemoveAt(i);
				}
				else if (sub.value is int)
				{
					if (TNManager.GetPlayerData<int>(key) != sub.Get<int>())
						return false;
					node.children.RemoveAt(i);
				}
				else return false;
			}
			else if (sub.name.StartsWith("ifGT player."))
			{
				// 12 is the length of "ifGT player.". The node passes only if the stored value is
				// strictly greater.
				string key = sub.name.Substring(12);

				if (sub.value is int)
				{
					if (TNManager.GetPlayerData<int>(key) <= sub.Get<int>()) return false;
					node.children.RemoveAt(i);
				}
				else return false;
			}
			else if (sub.name.StartsWith("ifLT player."))
			{
				string key = sub.name.Substring(12);

				if (sub.value is int)
				{
					if (TNManager.GetPlayerData<int>(key) >= sub.Get<int>()) return false;
					node.children.RemoveAt(i);
				}
				else return false;
			}
			else if (sub.name.StartsWith("if "))
			{
				string key = sub.name.Substring(3);

				if (sub.value is bool)
				{
					// Entity conditions always fail when no entity is attached.
					if (mEntity == null || mEntity.Get<bool>(key) != sub.Get<bool>())
						return false;
					node.children.RemoveAt(i);
				}
				else if (sub.value is int)
				{
					if (mEntity == null || mEntity.Get<int>(key) != sub.Get<int>())
						return false;
					node.children.RemoveAt(i);
				}
				else return false;
			}
			else if (sub.name.StartsWith("ifGT "))
			{
				string key = sub.name.Substring(5);

				if (sub.value is int)
				{
					if (mEntity == null || mEntity.Get<int>(key) <= sub.Get<int>()) return false;
					node.children.RemoveAt(i);
				}
				else return false;
			}
			else if (sub.name.StartsWith("ifLT "))
			{
				string key = sub.name.Substring(5);

				if (sub.value is int)
				{
					if (mEntity == null || mEntity.Get<int>(key) >= sub.Get<int>()) return false;
					node.children.RemoveAt(i);
				}
				else return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Execute statements.
	/// </summary>

	void PostProcess (DataNode node)
	{
		// Iterates backwards for the same reason as PreProcess, since statements are removed as
		// they run.
		for (int i = node.children.size; i > 0; )
		{
			DataNode sub = node.children.buffer[--i];

			// The "set player." and "add player." tests come before "set " and "add ", which would
			// also match them. 11 is the length of "set player.".
			if (sub.name.StartsWith("set player."))
			{
				string key = sub.name.Substring(11);
				TNManager.SetPlayerData(key, sub.value);
				node.children.RemoveAt(i);
			}
			else if (sub.name.StartsWith("add player."))
			{
				string key = sub.name.Substring(11);
				// Example: stored 3 plus "add player.x" = 2 stores 5.
				TNManager.SetPlayerData(key, TNManager.GetPlayerData<int>(key) + sub.Get<int>());
				node.children.RemoveAt(i);
			}
			else if (sub.name.StartsWith("set "))
			{
				string key = sub.name.Substring(4);
				// The statement is removed even when there is no entity, so it is never treated as
				// a choice.
				if (mEntity != null) mEntity.Set(key, sub.value);
				node.children.RemoveAt(i);
			}
			else if (sub.name.StartsWith("add "))
			{
				string key = sub.name.Substring(4);
				if (mEntity != null) mEntity.Set(key, mEntity.Get<int>(key) + sub.Get<int>());
				node.children.RemoveAt(i);
			}
			else if (mSrc != null && sub.name.EndsWith("()"))
			{
				// "Foo()" calls Foo on the source behaviour. These children stay in the node and
				// only run when a source is set.
				string key = sub.name.Substring(0, sub.name.Length - 2);

				try
				{
					TypeExtensions.Invoke(mSrc, key);
				}
				catch (System.Exception ex)
				{
					Debug.LogError(ex.Message + "\n" + ex.StackTrace);
				}
			}
		}
	}

	/// <summary>
	/// Show the specified conversation node.
	/// </summary>

	void Show (DataNode node)
	{
		if (mOnShow != null) mOnShow(this, node);

		string text = node.Get<string>();
		// {NAME} is replaced with the player's name, after localization when that is on.
		string main = mAutoLocalize ? Localization.Get(text).Replace("{NAME}", TNManager.playerName) : text.Replace("{NAME}", TNManager.playerName);
		GameFaction fac = GameFaction.mine;
		main = main.Replace("{FAC}", (fac != null) ? fac.visibleName : Localization.Get("you"));

		mainLabel.text = main;

		// If there is a voice node, play it
		string voice = node.GetChild<string>("voice");

		if (mHasEntity && mEntity)
		{
			// NPCs don't allow extra information durign chat
			int split = main.IndexOf("\n\n[i]");
			// NPC speech drops everything from the first blank line followed by "[i]" onward. The
			// window label keeps the full text.
			if (split != -1) main = main.Substring(0, split);
			// When localizing, the localization key doubles as the voice key if none is given.
			if (mAutoLocalize && string.IsNullOrEmpty(voice)) voice = text;
			mEntity.SayAll(main, false, voice);
		}
		else GameVoice.Play(voice, this);

		// Hide all choice labels by default
		int choices = choiceLabels.Length;
		for (int i = 0; i < choices; ++i)
			choiceLabels[i].gameObject.SetActive(false);

		// Preprocess to remove invalid choices
		for (int i = node.children.size; i > 0; )
		{
			DataNode dn = node.children.buffer[--i];
			// Children that fail their conditions and the voice entry are dropped. What remains
			// are the choices.
			if (dn.name == "voice" || !PreProcess(dn)) node.children.RemoveAt(i);
		}

		if (node.children.size == 0)
		{
			// With no choices left, a single "End" choice goes in slot 4.
			SetChoice(4, new DataNode(Localization.Get("End"), -1));
		}
		else if (node.children.size < choices && choices == 6)
		{
			// If the number of options is less than the maximum, re-position them to be more in the middle
			if (node.children.size == 1)
			{
				SetChoice(4, node.children.buffer[0]);
			}
			else if (node.children.size == 2)
			{
				SetChoice(1, node.children.buffer[0]);
				SetChoice(4, node.children.buffer[1]);
			}
			else if (node.children.size == 3)
			{
				SetChoice(0, node.children.buffer[0]);
				SetChoice(2, node.children.buffer[1]);
				SetChoice(4, node.children.buffer[2]);
			}
			else if (node.children.size == 4)
			{
				SetChoice(0, node.children.buffer[0]);
				SetChoice(2, node.children.buffer[1]);
				SetChoice(3, node.children.buffer[2]);
				SetChoice(5, node.children.buffer[3]);
			}
			else
			{
				SetChoice(0, node.children.buffer[0]);
				SetChoice(1, node.children.buffer[1]);
				SetChoice(2, node.children.buffer[2]);
				SetChoice(3, node.children.buffer[3]);
				SetChoice(5, node.children.buffer[4]);
			}
		}
		else
		{
			// Otherwise choices fill slots from 0 onward, and any beyond the label count are
			// dropped.
			if (choices > node.children.size) choices = node.children.size;
			for (int i = 0; i < choices; ++i) SetChoice(i, node.children.buffer[i]);
		}

		if (envelop != null) envelop.Execute();
	}

	/// <summary>
	/// Activate a specific choice button.
	/// </summary>

	void SetChoice (int index, DataNode choice)
	{
		var lbl = choiceLabels[index];
		var main = choice.name;
		if (mAutoLocalize) main = Localization.Get(choice.name);
		// Choices picked before in this conversation are greyed with an NGUI color tag. The
		// colored text is only for display.
		lbl.text = (mPrevious.Contains(choice.name)) ? "[777777]" + main : main;
		lbl.gameObject.SetActive(true);

		// Reassigned on every show, so each label's click always targets its current choice.
		UIEventListener.Get(lbl.gameObject).onClick = (go) => { OnChoice(choice); };
	}

	/// <summary>
	/// Conversation choice callback function.
	/// </summary>

	void OnChoice (DataNode choice)
	{
		// Statements run first, so the next branch's conditions see the updated data.
		PostProcess(choice);

		// Remember the dialog choice as previous in order to show it again in a greyed-out style
		mPrevious.Add(choice.name, true);

		// If there is a choice callback, notify it
		if (mOnChoice != null && choice.children.size > 0)
			mOnChoice(this, choice);

		if (mConv != null)
		{
			// Get the name of this choice
			string main = choice.Get<string>();

			// Retrieve this entity's name and say the choice
			if (mHasEntity && mEntity)
			{
				ControllableEntity ce = ControllableEntity.mine;

				// Exit and continue choices are not echoed as speech or chat.
				if (ce && choice.name != "End" && choice.name != "(>)" && choice.name != Localization.Get("End"))
				{
					ce.SendHUDText(choice.name, 0f, mAutoLocalize);
					UIGameChat.AddCurrent(ce.visibleName + ": " + (mAutoLocalize ? Localization.Get(choice.name) : choice.name));
				}
			}

			// Find the appropriate conversation to show based on the dialog selection
			for (int i = 0; i < mConv.children.size; ++i)
			{
				DataNode node = mConv.children.buffer[i].Clone();

				if (node.name == main)
				{
					if (PreProcess(node))
					{
						Show(node);
						return;
					}
				}
			}

			// No further conversation branches -- end the conversation
			EndWith(main);
		}
	}

	/// <summary>
	/// Set the title of the conversation to the specified string.
	/// </summary>

	static public void SetTitle (string title)
	{
		if (mInst != null) mInst.title.text = title;
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (Entry e)
	{
		if (mInst != null)
		{
			mInst.mQueue.Add(e);
			// If nothing is showing, the entry is tried at once. Otherwise it waits for the
			// periodic retry.
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (MonoBehaviour src, DataNode conversation,
		OnConversationEnd onEnd = null,
		OnConversationShow onShow = null,
		OnConversationChoice onChoice = null,
		bool isBlocking = false, bool autoLocalize = false)
	{
		if (mInst != null)
		{
			Entry e = new Entry();
			e.title = "";
			e.conv = conversation;
			e.src = src;
			e.onShow = onShow;
			e.onChoice = onChoice;
			e.onEnd = onEnd;
			e.hasEntity = false;
			e.isBlocking = isBlocking;
			e.autoLocalize = autoLocalize;
			mInst.mQueue.Add(e);
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (DataNode conversation,
		OnConversationEnd onEnd = null,
		OnConversationShow onShow = null,
		OnConversationChoice onChoice = null,
		bool isBlocking = false, bool autoLocalize = false)
	{
		if (mInst != null)
		{
			Entry e = new Entry();
			e.title = "";
			e.conv = conversation;
			e.onShow = onShow;
			e.onChoice = onChoice;
			e.onEnd = onEnd;
			e.hasEntity = false;
			e.isBlocking = isBlocking;
			e.autoLocalize = autoLocalize;
			mInst.mQueue.Add(e);
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (string title, DataNode conversation,
		OnConversationEnd onEnd = null,
		OnConversationShow onShow = null,
		OnConversationChoice onChoice = null,
		bool isBlocking = false, bool autoLocalize = false)
	{
		if (mInst != null)
		{
			Entry e = new Entry();
			e.title = title;
			e.conv = conversation;
			e.onShow = onShow;
			e.onChoice = onChoice;
			e.onEnd = onEnd;
			e.hasEntity = false;
			e.isBlocking = isBlocking;
			e.autoLocalize = autoLocalize;
			mInst.mQueue.Add(e);
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (string title, MonoBehaviour src, DataNode conversation,
		OnConversationEnd onEnd = null,
		OnConversationShow onShow = null,
		OnConversationChoice onChoice = null,
		bool isBlocking = false, bool autoLocalize = false)
	{
		if (mInst != null)
		{
			Entry e = new Entry();
			e.title = title;
			e.src = src;
			e.conv = conversation;
			e.onShow = onShow;
			e.onChoice = onChoice;
			e.onEnd = onEnd;
			e.hasEntity = false;
			e.isBlocking = isBlocking;
			e.autoLocalize = autoLocalize;
			mInst.mQueue.Add(e);
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (ControllableEntity ent, MonoBehaviour src, DataNode conversation,
		OnConversationEnd onEnd = null,
		OnConversationShow onShow = null,
		OnConversationChoice onChoice = null,
		bool isBlocking = false, bool autoLocalize = false)
	{
		if (mInst != null)
		{
			Entry e = new Entry();
			e.ent = ent;
			e.src = src;
			e.conv = conversation;
			e.onShow = onShow;
			e.onChoice = onChoice;
			e.onEnd = onEnd;
			// Binding an entity makes the window close once that entity is gone or inactive.
			e.hasEntity = true;
			e.isBlocking = isBlocking;
			e.autoLocalize = autoLocalize;
			mInst.mQueue.Add(e);
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Show the given conversation within the window.
	/// </summary>

	static public void Show (ControllableEntity ent, DataNode conversation,
		OnConversationEnd onEnd = null,
		OnConversationShow onShow = null,
		OnConversationChoice onChoice = null,
		bool isBlocking = false, bool autoLocalize = false)
	{
		if (mInst != null)
		{
			Entry e = new Entry();
			e.ent = ent;
			e.conv = conversation;
			e.onShow = onShow;
			e.onChoice = onChoice;
			e.onEnd = onEnd;
			e.hasEntity = true;
			e.isBlocking = isBlocking;
			e.autoLocalize = autoLocalize;
			mInst.mQueue.Add(e);
			if (mInst.mConv == null) mInst.ShowQueued();
		}
	}

	/// <summary>
	/// Hide the conversation window if it's being shown.
	/// </summary>

	static public void Hide () { if (mInst != null) mInst.EndWith("-1"); }
}

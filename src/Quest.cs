using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// A task given to the player: offered by an outpost, an encounter or an item, accepted through the quest window,
/// then kept in the player's data under "Quests" (so it is saved with the world) until it is completed, failed
/// or abandoned. Subclasses say what completes them; the base class keeps the name, text, source, time limit
/// and rewards.
/// </summary>

[System.Serializable]
public class Quest : IDataNodeSerializable
{
	/// <summary>
	/// What happens when the time limit runs out.
	/// </summary>

	public enum TimerExpireAction
	{
		Fail,
		Complete,
	}

	/// <summary>
	/// Quest's name: a localization key when 'localizable' is set, the text itself otherwise.
	/// </summary>

	public string name;

	/// <summary>
	/// Quest's description: a localization key when 'localizable' is set, the text itself otherwise.
	/// </summary>

	public string text;

	/// <summary>
	/// Whether the name and text are localization keys.
	/// </summary>

	public bool localizable = true;

	/// <summary>
	/// Time the player has to complete the quest once it has been accepted, in seconds. 0 means no limit.
	/// </summary>

	public long expiration = 0;

	/// <summary>
	/// What happens once the time limit runs out.
	/// </summary>

	public TimerExpireAction timerAction = TimerExpireAction.Fail;

	/// <summary>
	/// Whether the player may abandon the quest.
	/// </summary>

	public bool canAbandon = true;

	/// <summary>
	/// Whether the quest fails when the player's vehicle is destroyed.
	/// </summary>

	public bool failOnDeath = false;

	/// <summary>
	/// Items given to the player when the quest is completed.
	/// </summary>

	public List<InventoryItem> rewardsSuccess;

	/// <summary>
	/// Items given to the player on completion besides the success rewards (which a quest may narrow down).
	/// </summary>

	public List<InventoryItem> rewardsGeneric;

	/// <summary>
	/// Called once the quest has been completed.
	/// </summary>

	[System.NonSerialized] public System.Action onComplete;

	// Key of the quest in the player's "Quests" data; 0 until the quest has been accepted
	uint mID = 0;

	// Server time in seconds when the quest was accepted
	long mStart = 0;

	// Unique ID of the object that gave out this quest
	ulong mSourceID = 0;

	[System.NonSerialized] bool mInit = false;

	/// <summary>
	/// Name as it should be shown.
	/// </summary>

	public string visibleName { get { return localizable ? Localization.Get(name, true) : name; } }

	/// <summary>
	/// Whether the quest has been accepted and is still in the player's list.
	/// </summary>

	public bool isValid { get { return mID != 0; } }

	/// <summary>
	/// Object that gave out this quest, such as an encounter's vehicle.
	/// </summary>

	public FactionObject source
	{
		get { return GetSource(); }
		set { mSourceID = (value != null) ? value.uid : 0UL; }
	}

	/// <summary>
	/// Seconds left before the time limit runs out (the whole limit while the quest has not been accepted).
	/// </summary>

	long timeLeft { get { return isValid ? mStart + expiration - TNManager.serverTime / 1000 : expiration; } }

	/// <summary>
	/// Object that gave out this quest, if it still exists.
	/// </summary>

	public FactionObject GetSource () { return (mSourceID != 0) ? FactionObject.Find(mSourceID) : null; }

	/// <summary>
	/// Add an item given to the player when the quest is completed.
	/// </summary>

	public void AddSuccessReward (InventoryItem item)
	{
		if (rewardsSuccess == null) rewardsSuccess = new List<InventoryItem>();
		rewardsSuccess.Add(item);
	}

	/// <summary>
	/// Whether the specified quest is this one: the same accepted quest, or the same offer.
	/// </summary>

	public bool Matches (Quest q)
	{
		if (q == null || q.GetType() != GetType()) return false;
		if (mID != 0 && q.mID != 0) return mID == q.mID;
		return q.name == name && q.text == text && q.mSourceID == mSourceID;
	}

	/// <summary>
	/// Let the quest set itself up. It's done once, and again when the quest gets accepted.
	/// </summary>

	public void Init ()
	{
		if (!mInit)
		{
			mInit = true;
			OnInit();
		}
	}

	/// <summary>
	/// Store the quest in the player's data, accepting it if it's new.
	/// </summary>

	public void Sync ()
	{
		if (mID == 0)
		{
			mID = (uint)TNManager.GetPlayerData<int>("qid") + 1;
			TNManager.SetPlayerData("qid", (int)mID);
			mStart = TNManager.serverTime / 1000;
			mInit = false;
		}

		Init();
		TNManager.SetPlayerData("Quests/" + mID, this);
	}

	/// <summary>
	/// Periodic check: 1 if the quest has been completed, -1 if it has failed, 0 otherwise.
	/// </summary>

	public int InfrequentUpdate (ControllableEntity v)
	{
		Init();
		if (failOnDeath && v.isDestroyed) return -1;
		if (expiration > 0 && timeLeft <= 0) return (timerAction == TimerExpireAction.Complete) ? 1 : -1;
		return EvaluateCompletion(v);
	}

	/// <summary>
	/// Complete the quest for the player's own vehicle.
	/// </summary>

	public void Complete () { Complete(ControllableEntity.mine); }

	/// <summary>
	/// Complete the quest, giving its rewards to the specified vehicle.
	/// </summary>

	public void Complete (ControllableEntity v)
	{
		if (!isValid) return;
		OnPreComplete(v);
		Remove();

		if (v != null)
		{
			Give(v, rewardsSuccess);
			Give(v, rewardsGeneric);
		}

		GameAudio.PlayQuestComplete();
		OnComplete(v);
		if (onComplete != null) onComplete();
		Clear();
	}

	/// <summary>
	/// Abandon the quest for the player's own vehicle.
	/// </summary>

	public void Abandon () { Abandon(ControllableEntity.mine); }

	/// <summary>
	/// Abandon the quest, removing it from the player's list.
	/// </summary>

	public void Abandon (ControllableEntity v)
	{
		if (!isValid) return;
		Remove();
		OnAbandon(v);
		Clear();
	}

	void Remove ()
	{
		TNManager.SetPlayerData("Quests/" + mID, null);
		mID = 0;
	}

	static void Give (ControllableEntity v, List<InventoryItem> items)
	{
		if (items != null)
			for (int i = 0; i < items.size; ++i)
				v.inventory.AddItem(items.buffer[i], null, true, true);
	}

	/// <summary>
	/// Append the time left, if the quest has a time limit.
	/// </summary>

	public void AppendTimer (StringBuilder sb, bool isTracker = true)
	{
		if (expiration <= 0) return;
		long left = timeLeft;
		GameTools.EndLine(sb);
		if (!isTracker) sb.Append("(*) ");
		sb.Append(Localization.Get("Time Left", true));
		sb.Append(": ");
		sb.Append(GameTools.FormatTime((int)(left > 0 ? left : 0)));
	}

	/// <summary>
	/// Destroy the specified object (such as a tutorial marker).
	/// </summary>

	static protected void Destroy (Object obj) { Object.Destroy(obj); }

	/// <summary>
	/// Set up the quest: called once before it is shown or checked.
	/// </summary>

	protected virtual void OnInit () { }

	/// <summary>
	/// -1 if the quest can no longer be completed, 1 if it has been, 0 otherwise.
	/// The base quest has no condition of its own: it is completed through Complete().
	/// </summary>

	public virtual int EvaluateCompletion (ControllableEntity v) { return 0; }

	/// <summary>
	/// Something was destroyed while the quest is active.
	/// </summary>

	public virtual void OnKill (ControllableEntity v) { }

	/// <summary>
	/// Called before the rewards are given out.
	/// </summary>

	protected virtual void OnPreComplete (ControllableEntity v) { }

	/// <summary>
	/// Called after the quest has been completed and its rewards given.
	/// </summary>

	protected virtual void OnComplete (ControllableEntity v) { }

	/// <summary>
	/// Called after the quest has been abandoned or has failed.
	/// </summary>

	protected virtual void OnAbandon (ControllableEntity v) { }

	/// <summary>
	/// Add the options of an item that starts this kind of quest to its popup menu.
	/// </summary>

	public virtual void AddPopupOptions (UIGenericPopupList popup, InventoryItem item, ControllableEntity v) { }

	/// <summary>
	/// Append the objectives, one per line.
	/// </summary>

	public virtual void AppendObjectives (StringBuilder sb, bool isTracker = true) { }

	/// <summary>
	/// Reset the quest, letting go of what it holds.
	/// </summary>

	public virtual void Clear ()
	{
		name = null;
		text = null;
		localizable = true;
		expiration = 0;
		timerAction = TimerExpireAction.Fail;
		canAbandon = true;
		failOnDeath = false;
		rewardsSuccess = null;
		rewardsGeneric = null;
		onComplete = null;
		mStart = 0;
		mSourceID = 0;
	}

	/// <summary>
	/// Write the quest's state to the node's children.
	/// </summary>

	public virtual void Serialize (DataNode node)
	{
		node.AddChild("id", mID);
		node.AddChild("name", name);
		node.AddChild("text", text);
		node.AddChild("loc", localizable);
		node.AddChild("src", mSourceID);
		node.AddChild("exp", expiration);
		node.AddChild("start", mStart);
		node.AddChild("timer", (int)timerAction);
		node.AddChild("abandon", canAbandon);
		node.AddChild("fod", failOnDeath);
		if (rewardsSuccess != null) node.AddChild("rs", rewardsSuccess);
		if (rewardsGeneric != null) node.AddChild("rg", rewardsGeneric);
	}

	/// <summary>
	/// Read the quest's state from the node's children.
	/// </summary>

	public virtual void Deserialize (DataNode node)
	{
		mID = node.GetChild<uint>("id");
		name = node.GetChild<string>("name");
		text = node.GetChild<string>("text");
		localizable = node.GetChild<bool>("loc", true);
		mSourceID = node.GetChild<ulong>("src");
		expiration = node.GetChild<long>("exp");
		mStart = node.GetChild<long>("start");
		timerAction = (TimerExpireAction)node.GetChild<int>("timer");
		canAbandon = node.GetChild<bool>("abandon", true);
		failOnDeath = node.GetChild<bool>("fod");
		rewardsSuccess = node.GetChild<List<InventoryItem>>("rs");
		rewardsGeneric = node.GetChild<List<InventoryItem>>("rg");
	}
}

using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// Base of the encounters: a script attached to an NPC vehicle that seeks out a player's vehicle (the "targetCE" in
/// its data, or else the vehicle of the player who spawned it), follows it, and once it gets within reach ("distance"
/// in its data) does what its kind does. Its state lives in the vehicle's data, so it carries over to whoever owns
/// the vehicle next; only the owner runs its logic: set up once, then once per second.
/// </summary>

[RequireComponent(typeof(Vehicle))]
public class EncounterWithPlayer : TNBehaviour
{
	/// <summary>
	/// The NPC vehicle this encounter belongs to.
	/// </summary>

	[System.NonSerialized] protected Vehicle mVehicle;

	/// <summary>
	/// The vehicle the encounter is after.
	/// </summary>

	[System.NonSerialized] protected Vehicle mTarget;

	/// <summary>
	/// The player in that vehicle.
	/// </summary>

	[System.NonSerialized] protected Player mPlayer;

	/// <summary>
	/// Whether the encounter has got within reach of its target.
	/// </summary>

	[System.NonSerialized] protected bool mReachedTarget = false;

	[System.NonSerialized] float mNextAction = 0f;
	[System.NonSerialized] float mActionDelay = 0f;
	[System.NonSerialized] bool mLeft = false;

	/// <summary>
	/// Name of the player the encounter is after, or of its vehicle when nobody is in it.
	/// </summary>

	public string targetName { get { return (mPlayer != null) ? mPlayer.name : (mTarget != null ? mTarget.visibleName : null); } }

	public override void OnStart ()
	{
		base.OnStart();
		mVehicle = GetComponent<Vehicle>();
		tno.onDataChanged += OnSetData;
		OnSetData(tno.dataNode);
		if (mVehicle.isMine) OnInit();
		InvokeRepeating("PeriodicUpdate", 1f, 1f);
	}

	protected virtual void OnDestroy () { if (tno != null) tno.onDataChanged -= OnSetData; }

	/// <summary>
	/// The vehicle's data changed: find the target again and whether it has been reached.
	/// </summary>

	protected virtual void OnSetData (DataNode data)
	{
		ulong target = Get<ulong>("targetCE");
		ControllableEntity ce = (target != 0) ? ControllableEntity.Find(target) :
			ControllableEntity.Find(Game.GetPlayer(Get<ulong>("creatorID")), true);
		mTarget = ce as Vehicle;
		mPlayer = (mTarget != null) ? mTarget.mainPlayer : null;
		mReachedTarget = Get<bool>("reached");
	}

	/// <summary>
	/// Runs once per second on the vehicle's owner: follows the target until it's within reach, then lets the
	/// encounter act.
	/// </summary>

	void PeriodicUpdate ()
	{
		if (mLeft || !mVehicle.isMine) return;

		if (!mReachedTarget && mTarget != null)
		{
			if (mVehicle.GetDistanceTo(mTarget.truePosition) < Get<float>("distance", 50f))
			{
				mReachedTarget = true;
				Set("reached", true);
				OnReachedTarget();
			}
			else if (mVehicle.followTarget != mTarget) mVehicle.followTarget = mTarget;
		}

		if (mNextAction != 0f && mNextAction < Time.time)
		{
			mNextAction = (mActionDelay > 0f) ? Time.time + mActionDelay : 0f;
			OnNextAction();
		}

		if (!mLeft) OnUpdate();
	}

	/// <summary>
	/// Do the next action (OnNextAction) after the specified number of seconds, and again every as many seconds if
	/// 'repeat' is set.
	/// </summary>

	protected void SetNextAction (float delay, bool repeat)
	{
		mNextAction = Time.time + delay;
		mActionDelay = repeat ? delay : 0f;
	}

	/// <summary>
	/// The encounter is over: the vehicle stops following anyone and goes away. The script stays, so what it last did
	/// (such as a commander's command to its guards) can still be read.
	/// </summary>

	public void Leave ()
	{
		if (mLeft) return;
		mLeft = true;
		CancelInvoke();
		mVehicle.StopFollowing();
		mVehicle.Expire();
	}

	/// <summary>
	/// The vehicle says something to everyone around.
	/// </summary>

	protected void Say (string text, bool localize = true, string voice = null) { mVehicle.SayAll(text, localize, voice); }

	/// <summary>
	/// A random item of the encounter's loot tier; the same seed gives the same item.
	/// </summary>

	protected InventoryItem GenerateRandomItem (uint seed) { return InventoryItem.Generate(Mathf.RoundToInt(mVehicle.lootTier), seed); }

	/// <summary>
	/// The local player's quest that this encounter gave out, or null.
	/// </summary>

	protected Quest GetQuest ()
	{
		DataNode quests = TNManager.GetPlayerData("Quests");

		for (int i = 0; quests != null && i < quests.children.size; ++i)
		{
			Quest q = quests.children.buffer[i].Get<Quest>();
			if (q != null && q.source == mVehicle) return q;
		}
		return null;
	}

	/// <summary>
	/// Set up the encounter once its vehicle, target and data are known.
	/// </summary>

	protected virtual void OnInit () { }

	/// <summary>
	/// The target is within reach. Unless the encounter has something to do there, it leaves.
	/// </summary>

	protected virtual void OnReachedTarget () { Leave(); }

	/// <summary>
	/// The delay given to SetNextAction has passed.
	/// </summary>

	protected virtual void OnNextAction () { }

	/// <summary>
	/// Called once per second on the vehicle's owner.
	/// </summary>

	protected virtual void OnUpdate () { }

	/// <summary>
	/// Progress of the quest this encounter gave out (see Quest.EvaluateCompletion). The encounter completes it
	/// itself, so by default it is in progress.
	/// </summary>

	public virtual int EvaluateCompletion (ControllableEntity v) { return 0; }

	/// <summary>
	/// Append the objectives of the quest this encounter gave out.
	/// </summary>

	public virtual void AppendObjectives (StringBuilder sb, bool isTracker) { }
}

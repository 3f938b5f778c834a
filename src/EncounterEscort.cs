using UnityEngine;
using System.Collections.Generic;
using TNet;

/// <summary>
/// Same as the EncounterProtect, but is a quest with a reward instead of a request.
/// </summary>

public class EncounterEscort : EncounterProtect
{
	/// <summary>
	/// How many waves of enemies there will be.
	/// </summary>
	[Tooltip("How many waves of enemies there will be.")]
	public int enemyWaves = 1;
	
	/// <summary>
	/// How many seconds between a defeat that another enemy will respawn.
	/// </summary>
	[Tooltip("How many seconds between a defeat that another enemy will respawn.")]
	public int enemyRespawnCooldown = 31;

	protected GameFaction mEnemyFaction;
	protected FactionOutpost mOutpost;

	/// <summary>
	/// current wave number
	/// </summary>
	protected int mCurrentWave = 0;
	protected int mEnemyRespawnTime = -1;

	/// <summary>
	/// Squared distance of 1000 units, compared against squared flat distances.
	/// </summary>
	const double tooFar = (1000.0 * 1000.0);

	protected override void OnInit ()
	{
		// Stage above 1 means the escort is already done, so it leaves.
		if (Get<int>("stage") > 1)
		{
			Leave();
			return;
		}
		else if (mReachedTarget)
		{
			// An encounter restored after reaching its target continues only while its quest still
			// exists.
			Quest q = GetQuest();

			if (q != null)
			{
				Set("stage", 1);
			}
			else Leave();
			return;
		}

		// Seeded from mSeed so the random sequence repeats on every client.
		mRg = new RandomGenerator(mSeed);
		mEnemyFaction = GameFaction.Find(enemyFaction, false);
		mOutpost = GetOutpost();

		// If there is no outpost, this is a fail-safe in case a quest gets created, but the outpost is destroyed before the
		// quest is accepted, leaving the vehicle floating in space
		if (mOutpost == null)
		{
			// Without an outpost, the base protect behaviour takes over completely.
			mFallback = true;
			base.OnInit();
		}
	}

	bool mFallback = false;

	protected override void OnReachedTarget ()
	{
		if (mFallback)
		{
			base.OnReachedTarget();
			return;
		}

		if (mTarget != null && mOutpost != null)
		{
			// The quest is offered only while stage is 0.
			if (Get<int>("stage") != 0) return;

			string outpost = GameTools.HighlightText(mOutpost.name);

			QuestEscort q = new QuestEscort();
			q.name = Localization.Format("Q Escort", mVehicle.visibleName, mOutpost.localizedName);
			q.text = Localization.Format("escort" + Random.Range(0, 2), mPlayer.name, mEnemyFaction.visibleName, outpost);
			q.source = mVehicle;
			q.outpost = mOutpost;
			q.localizable = false;
			q.expiration = 600L;
			q.AddSuccessReward(GenerateRandomItem(0));

			UIQuestWindow.Show(q, AcceptEscort, Leave);
		}
		else Leave();
	}

	protected void AcceptEscort ()
	{
		// Don't accept the quest if we can't send any RFCs
		if (tno != null && tno.canSend)
		{
			Set("stage", 1);
			Say("thanks" + Random.Range(0, 4), true, null);
			SpawnEnemies();
			SetNextAction(Get<float>("delay", 5f), true);
		}
	}

	/// <summary>
	/// Gets a random outpost within a certain range that is a different faction than us and is not allied at all with the player's faction.
	/// </summary>

	protected FactionOutpost GetOutpost ()
	{
		TNet.List<FactionOutpost> outposts = FactionOutpost.list;
		// The search starts at a random outpost and wraps around, so each outpost is checked at
		// most once.
		int start = Random.Range(0, outposts.Count);
		int index = start;
		// Outposts closer than 333 units are skipped; the range is squared to match
		// FlatSqrDistance.
		double range = 333.0 * 333.0;

		// This check must come before the buffer is read, or an empty list would fail on index 0.
		if (outposts.Count == 0)
		{
			return null;
		}

		while (true)
		{
			FactionOutpost fo = outposts.buffer[index];
			double sqrDist = Vector3D.FlatSqrDistance(fo.truePosition, mVehicle.truePosition);

			if (sqrDist > range && sqrDist < tooFar)
			{
				GameFaction.Reaction r = fo.GetReaction(mTarget);
				if (r != GameFaction.Reaction.Hostile && fo.factionName != enemyFaction)
				{
					return fo;
				}
			}

			if (++index >= outposts.Count) index = 0;
			if (index == start) break;
		}
		return null;
	}

	protected override void OnCombat ()
	{
		if (mFallback)
		{
			base.OnCombat();
			return;
		}

		if (!mReachedTarget)
		{
			Leave();
		}
	}

	protected override void OnUpdate ()
	{
		if (mFallback)
		{
			base.OnUpdate();
			return;
		}

		if (mTarget == null || mTarget.isDestroyed)
		{
			Leave();
		}
		else if (Get<int>("stage") == 1)
		{
			Quest q = GetQuest();

			if (q == null)
			{
				if (mTarget != null && mTarget.isControlledByMe)
				{
					Say(Localization.Get("timedOut" + Random.Range(0, 4)), false, null);
				}

				Leave();
			}
			else
			{
				// This subscribes on every update while stage is 1, removing any earlier subscription
				// first; OnComplete checks stage to act only once.
				q.onComplete -= OnComplete;
				q.onComplete += OnComplete;

				if (CountAssailants() == 0)
				{
					SpawnMoreEnemies();
				}
			}
		}
	}

	void OnComplete ()
	{
		if (Get<int>("stage") == 1)
		{
			Say(Localization.Format("escortOutpost" + Random.Range(0, 5)), false, null);
			Set("stage", 2);
			AggroOutpost();
			ClearMoveTarget(0f);
			// The escort waits 20 seconds by the outpost before leaving.
			Invoke("Leave", 20f);
		}
	}

	protected void SpawnMoreEnemies ()
	{
		// Counts down one per call while no assailants remain. A wave spawns when the count
		// reaches 0, after which the count goes negative and resets to the cooldown on the next
		// call.
		if (mEnemyRespawnTime < 0) mEnemyRespawnTime = enemyRespawnCooldown;

		if (mEnemyRespawnTime ==0 && mCurrentWave < enemyWaves)
		{
			SpawnEnemies();
		}

		--mEnemyRespawnTime;
	}

	/// <summary>
	/// Aggro the outpost immediately.
	/// </summary>
	protected void AggroOutpost()
	{
		if (mTarget != null)
		{
			// Enemies that assault this escort carry this vehicle's uid under "assault".
			ulong target = mVehicle.uid;
			FactionOutpost outpost = FactionOutpost.closestToPlayer;

			if (outpost == null) return;

			// Never aggro towards an outpost if we're not allied towards it -- if it shot us first, too bad!
			// It was supposed to protect us -- they should have noticed our signals.
			if (!outpost.isAlliedToPlayer) return;

			// Find all enemies assaulting us and aggro the closest outpost towards them, except target
			foreach (ControllableEntity e in ControllableEntity.list)
			{
				if (e.isActive && e.Get<ulong>("assault") == target && e != mTarget)
				{
					outpost.Aggro(e);
				}
			}
		}
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Encounter with a vehicle that asks the player for protection: once it reaches the player, enemies of the given
/// faction come to attack it (their "assault" is its ID), and it follows the player until they have all been
/// defeated, then thanks the player and leaves.
/// </summary>

public class EncounterProtect : EncounterWithPlayer
{
	[Tooltip("Faction of the enemies that come to attack the protected vehicle")]
	public string enemyFaction = "Hostile";

	[Tooltip("How many enemies come in a wave")]
	public int enemyCount = 2;

	/// <summary>
	/// Seed of the encounter's random choices, from its data.
	/// </summary>

	[System.NonSerialized] protected uint mSeed;

	/// <summary>
	/// Random generator seeded with mSeed, so the choices are the same for everyone.
	/// </summary>

	[System.NonSerialized] protected RandomGenerator mRg;

	[System.NonSerialized] bool mAttacked = false;

	public override void OnStart ()
	{
		mSeed = (uint)Get<int>("seed");
		base.OnStart();
		mVehicle.onCombatChange += OnCombatChange;
	}

	protected override void OnDestroy ()
	{
		base.OnDestroy();
		if (mVehicle != null) mVehicle.onCombatChange -= OnCombatChange;
	}

	void OnCombatChange (bool inCombat) { if (inCombat && mVehicle.isMine) OnCombat(); }

	protected override void OnInit () { mRg = new RandomGenerator(mSeed); }

	/// <summary>
	/// The player is here: the enemies are on their way, and the vehicle keeps following the player.
	/// </summary>

	protected override void OnReachedTarget ()
	{
		Set("stage", 1);
		mVehicle.followTarget = mTarget;
		SpawnEnemies();
		SetNextAction(Get<float>("delay", 5f), true);
	}

	/// <summary>
	/// Keep following the player, who may have gone too far for the vehicle to keep up.
	/// </summary>

	protected override void OnNextAction () { if (Get<int>("stage") == 1 && mTarget != null) mVehicle.followTarget = mTarget; }

	/// <summary>
	/// Attacked: head to the player for protection.
	/// </summary>

	protected virtual void OnCombat () { if (mTarget != null) mVehicle.followTarget = mTarget; }

	protected override void OnUpdate ()
	{
		if (Get<int>("stage") != 1) return;

		// Done once the enemies that came have all been defeated
		if (CountAssailants() != 0) mAttacked = true;
		else if (mAttacked)
		{
			Set("stage", 2);
			Say("thanks" + Random.Range(0, 4));
			Leave();
		}
	}

	/// <summary>
	/// Send a wave of enemies after this vehicle.
	/// </summary>

	protected void SpawnEnemies ()
	{
		DataNode node = new DataNode();
		node.AddChild("assault", mVehicle.uid);
		node.AddChild("targetCE", mVehicle.uid);
		node.AddChild("faction", enemyFaction);
		node.AddChild("Attach").AddChild("EncounterEscortAssailant", true);

		for (int i = 0; i < enemyCount; ++i)
		{
			node.SetChild("name", Game.GenerateRandomName(mRg));
			EncounterManager.SpawnEncounter(node, null, true);
		}
	}

	/// <summary>
	/// How many active vehicles are attacking this one.
	/// </summary>

	protected int CountAssailants ()
	{
		int count = 0;
		ulong id = mVehicle.uid;

		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			ControllableEntity ce = ControllableEntity.list.buffer[i];
			if (ce.isActive && ce.Get<ulong>("assault") == id) ++count;
		}
		return count;
	}

	/// <summary>
	/// Stop following and moving after the specified number of seconds.
	/// </summary>

	protected void ClearMoveTarget (float delay) { Invoke("StopMoving", delay); }

	void StopMoving ()
	{
		mVehicle.StopFollowing();
		mVehicle.ClearMoveTarget();
	}
}

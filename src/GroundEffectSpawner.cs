using UnityEngine;
using TNet;

/// <summary>
/// Initial TGE spawner -- spawns timed ground effects.
/// </summary>

public class GroundEffectSpawner : MonoBehaviour
{
	[Tooltip("Default interval between abilities")]
	public float interval = 20f;

	[Tooltip("Damage multiplier")]
	public float multiplier = 1f;
	float mMultiplier = 1f;

	ControllableEntity mVehicle;
	DataNode mConfig;
	TimedGroundEffect mEffect;
	List<DataNode> mValid;
	float mTotal = 0f;
	[System.NonSerialized] static float mNext = 0;

	void Start ()
	{
		mVehicle = GetComponent<ControllableEntity>();

		var node = Game.GetConfig("TGEs");

		if (node != null)
		{
			var tier = WorldGenerator.instanceTier;
			if (tier > 20) tier = 20;

			// Tier is clamped to 20, so the multiplier ranges from 1x to 2x the inspector value,
			// e.g. tier 10 gives 1.5 * multiplier.
			mMultiplier = (1f + tier / 20f) * multiplier;
			mValid = new List<DataNode>();

			for (int i = 0; i < node.children.size; ++i)
			{
				var child = node.children.buffer[i];
				var v = child.Get<Vector4>();

				// When not connected every entry is accepted regardless of its tier range; x and y
				// are the tier bounds and z is the weight.
				if ((tier >= v.x && tier <= v.y) || !TNManager.isConnected)
				{
					mValid.Add(child);
					mTotal += v.z;
				}
			}

			// Mutliplier compensations should not exceed a certain value so that effects don't pile up too fast
			var t = 1f / Mathf.Min(1.5f, mMultiplier);
			if (interval != 0f) Invoke("PeriodicSpawn", interval * t);
		}
		else Debug.LogWarning("TGEs section is missing in the config file", this);
	}

	/// <summary>
	/// Ability spawn loop.
	/// </summary>

	protected void PeriodicSpawn ()
	{
		if (UILoadingScreen.isVisible)
		{
			Invoke("PeriodicSpawn", 10f);
			return;
		}

		// Only release when in combat
		if (mVehicle != null)
		{
			if (!mVehicle.isActive || !mVehicle.tno.isMine || !mVehicle.isInCombat)
			{
				Invoke("PeriodicSpawn", 10f);
				return;
			}
		}

		// mNext is static and shared by all spawners, so at most one spawn happens per 1.5 seconds
		// across them. A call that returns here retries once the shared delay has passed.
		if (mNext > Time.time)
		{
			Invoke("PeriodicSpawn", mNext - Time.time);
			return;
		}
		mNext = Time.time + 1.5f;

		SpawnRandom();

		// Capping the multiplier at 1.5 keeps the shortest interval at two thirds of the base,
		// e.g. 20 becomes about 13.3 seconds.
		Invoke("PeriodicSpawn", interval / Mathf.Min(1.5f , mMultiplier));
	}

	/// <summary>
	/// Spawn a random effect.
	/// </summary>

	public void SpawnRandom ()
	{
		// Number of instantiations should not exceed a certain value
		var t = 1f / Mathf.Min(1.5f, mMultiplier);

		var count = ChooseRandom();

		if (count != 0) SpawnChosenEffect();

		if (count > 1)
		{
			// Extra copies are staggered 1.5 * t seconds apart, so a count of 3 fires at 0, 1.5t
			// and 3t.
			for (int i = 1; i < count; ++i) Invoke("SpawnChosenEffect", i * 1.5f * t);
		}
	}

	private int ChooseRandom ()
	{
		if (mValid.size > 0)
		{
			// Weighted pick: a value in [0, total) is walked down by each weight until it drops to
			// zero or below. A missing prefab or a prefab with no effect still stops at that entry
			// and yields 0.
			float val = Random.value * mTotal;

			for (int i = 0; i < mValid.size; ++i)
			{
				var v = mValid.buffer[i].Get<Vector4>();
				val -= v.z;

				if (val <= 0f)
				{
					mConfig = mValid.buffer[i];
					var prefab = UnityTools.LoadResource(mConfig.name, typeof(GameObject)) as GameObject;

					if (prefab == null)
					{
						Debug.LogWarning("TGE '" + mConfig.name + "' cannot be found", this);
					}
					else
					{
						mEffect = prefab.GetComponent<TimedGroundEffect>();

						if (mEffect == null)
						{
							Debug.LogWarning("TGE '" + mConfig.name + "' has no ground effect", this);
						}
						else
						{
							// The w component gives how many times the effect is spawned.
							return Mathf.RoundToInt(v.w);
						}
					}
				}
			}
		}
		return 0;
	}

	protected void SpawnChosenEffect ()
	{
		if (mConfig == null) return;

		var tno = GetComponent<TNObject>();

		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			var owner = ControllableEntity.list.buffer[i] as Vehicle;
			// Only threatening vehicles are targeted, and when this spawner sits on a vehicle only
			// those hostile to it.
			if (owner == null || owner.isDestroyed || !owner.isAThreat || (mVehicle != null && mVehicle.GetReaction(owner) != GameFaction.Reaction.Hostile)) continue;

			var p = owner.mainPlayer;

			if (p != null)
			{
				if (p == TNManager.player)
				{
					PlayAlarm();
					TimedGroundEffect.Create(mConfig.name, mEffect, owner.truePosition, mVehicle, mMultiplier);
				}
				else if (tno != null)
				{
					// Alert the player
					tno.Send("PlayAlarm", p);

					// Create a local version of the ground effect
					TimedGroundEffect.Create(mConfig.name, mEffect, owner.truePosition, mVehicle, mMultiplier);
				}
			}
		}
	}

	[RFC]
	protected void PlayAlarm () { GameAudio.PlayAlarm(); }
}

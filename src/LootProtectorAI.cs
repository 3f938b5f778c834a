using UnityEngine;
using TNet;

/// <summary>
/// Loot Protectors roam about, moving between nearby loot items and scanning them.
/// </summary>

[RequireComponent(typeof(ControllableEntity))]
public class LootProtectorAI : TNBehaviour
{
	public static List<LootProtectorAI> list = new List<LootProtectorAI>();

	[Tooltip("Maximum lifetime this protector will exist for before despawning")]
	public int lifetime = 7200;

	[Tooltip("Min-max seconds spent idling at each waypoint")]
	public Vector2 waypointPause = new Vector2(10f, 15f);

	[Range(0, 1)]
	[Tooltip("Can be used to reduce the hovering height of air vehicles when idling at the waypoint")]
	public float pauseHeight = 1f;

	[Tooltip("Whether the protector will aggro on players that pick up loot that the protector is currently scanning")]
	public bool aggroOnPlayerLooting = false;

	[Tooltip("Whether the loot protectors will alert janitors when defeated")]
	public bool alertJanitors = false;

	[Tooltip("The visual representation of the protector scanning the item on the ground.")]
	public GameObject scannerPrefab = null;

	[Tooltip("The point that the scannerPrefab attaches to when it is spawned")]
	public Transform scannerPoint = null;

	protected Transform mTrans;
	protected ControllableEntity mVehicle;
	protected AirVehicle mAir;
	protected float mPause = 0f;
	protected float mNextWander = 0f;
	protected VehicleTurret mScannerTurret = null;
	protected bool mRemove = false;
	protected ScanningBeam mScanner = null;

	// How often the periodic update runs
	const float updateInterval = 2f;

	public ControllableEntity vehicle { get { return mVehicle; } }

	/// <summary>
	/// Add this instance to the list for quick access.
	/// </summary>

	void OnEnable ()
	{
		list.Add(this);
		mRemove = (GameServerConfig.ufoCount + 2 < list.size);
	}

	/// <summary>
	/// Remove this instance from the static list.
	/// </summary>

	void OnDisable () { list.Remove(this); }

	/// <summary>
	/// Initialize stuff.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();

		mTrans = base.transform;
		mVehicle = GetComponent<ControllableEntity>();
		mAir = mVehicle as AirVehicle;

		// Start the periodic update
		InvokeRepeating("PeriodicUpdate", updateInterval, updateInterval);
		mNextWander = Time.time + 180f;

		// To alert janitors when defeated
		mVehicle.onExplode += OnExplode;
	}

	void OnExplode()
	{
		if (alertJanitors && mVehicle.isMine && WorldGenerator.instanceID == 0)
		{
			uint faction = mVehicle.factionID;
			List<JanitorGlobalEntity> safeList = new List<JanitorGlobalEntity>();

			foreach (var entity in GlobalEntity.list)
			{
				var janitor = entity as JanitorGlobalEntity;

				if (janitor == null)
					continue;

				if (entity.factionID != faction)
					continue;

				safeList.Add(janitor);
			}

			if (safeList.size > 0)
			{
				Vector3D truePos = mVehicle.truePosition;
				JanitorGlobalEntity responder = null;
				double dist = double.MaxValue;
				foreach (var janitor in safeList)
				{
					double jDist = Vector3D.SqrDistance(janitor.truePosition, truePos);

					if (jDist < dist)
					{
						dist = jDist;
						responder = janitor;
					}
				}

				if (responder != null)
				{
					responder.targetPosition = truePos;
				}
			}
		}
	}

	/// <summary>
	/// Find the server instance of the Loot Protector that is associated with the specified channel ID.
	/// </summary>

	static public LootProtectorAI Find(int channelID)
	{
		for (int i = 0; i < list.size; ++i)
		{
			LootProtectorAI lp = list.buffer[i];
			if (lp.tno.channelID == channelID) return lp;
		}
		return null;
	}

	/// <summary>
	/// Periodically check the conditions and update the movement state.
	/// </summary>

	protected void PeriodicUpdate ()
	{
		// We don't check anything while the host is busy with stuff
		if (!vehicle.isMine || TNManager.isJoiningChannel || !tno.canSend || ProceduralTerrain.isLoading) return;

		if (mRemove)
		{
			if (Get("gid", (uint)0) == 0)
			{
				tno.DestroySelf();
				return;
			}
			else
				mRemove = false;
		}

		// Refrain from seeking targets if in combat right now
		if (mVehicle.isInCombat)
		{
			if (mAir != null)
				mAir.liftForceMultiplier = 1f;

			if (mScanner != null)
				mScanner.TurnOff();

			return;
		}

		// Check to see if this loot protector should be removed
		if (lifetime > 0)
		{
			long serverTime = TNManager.serverTime / 1000L;
			long startTime = Get("spawn", serverTime);
			long lifespan = serverTime - startTime;

			if (lifespan > lifetime)
			{
				// Despawn once it's far enough from the player
				ControllableEntity me = ControllableEntity.mine;

				if (me == null || mVehicle.GetDistanceTo(me.trans.position) > 150f)
				{
					tno.DestroySelf();
					return;
				}
			}
		}

		// Get the current target
		DataNode dn = tno.dataNode; DataNode tar = (dn != null) ? tno.dataNode.GetChild("target", false) : null;

		// HOME STATE
		if (tar == null)
		{
			Wander();
		}
		// Moving state
		else
		{
			// Calculate the difference between my position and the location it is going to
			Vector3D off = (Vector3D)(tar.Get<Vector3D>() - FloatingOrigin.positionOffset) - mTrans.position;
			off.y = 0.0;
			double dist = (double)off.magnitude;

			// Turn off the scanner when far from the target
			if (mScanner != null && dist > 20.0)
				mScanner.TurnOff();

			// Not there yet -- keep moving
			if (dist > 15.0 && Time.time < mNextWander)
			{
				if (mAir != null)
					mAir.liftForceMultiplier = 1f;

				return;
			}

			// Pause a bit before continuing
			if (mPause == 0f && waypointPause.sqrMagnitude > 0f)
			{
				mPause = UnityEngine.Random.Range(waypointPause.x, waypointPause.y);
				mNextWander = Time.time + mPause;
				return;
			}

			mPause -= updateInterval;

			if (mPause <= 0f)
			{
				if (mAir != null)
					mAir.liftForceMultiplier = 1f;

				Wander();
			}
			else
			{
				if (mAir != null)
					mAir.liftForceMultiplier = pauseHeight;

				if (mScanner == null)
				{
					if (scannerPrefab == null)
						return;

					Transform point = scannerPoint;

					if (point == null)
						point = transform;

					GameObject scannerBeamGo = NGUITools.AddChild(point, scannerPrefab);
					mScanner = scannerBeamGo.GetComponent<ScanningBeam>();

					if (mScanner == null)
						return;
				}

				if(mScanner != null)
					mScanner.TurnOn(tar.Get<Vector3D>());
			}
		}
	}

	/// <summary>
	/// Find a new target position.
	/// </summary>

	protected virtual void Wander ()
	{
		if(mScanner != null)
			mScanner.TurnOff();

		Vector3 current = (WorldGenerator.instanceID != 0) ? Vector3.zero : mTrans.position;
		Vector3 curr = (Vector3)(Get("target", FloatingOrigin.positionOffset + current) - FloatingOrigin.positionOffset);
		const float threshold = 20 * 20;

		for (int i = 0; i < LootItem.list.size; ++i)
		{
			var li = LootItem.list.buffer[i];
			if (!li || !li.trans) continue;
			var pos = li.trans.position;

			// Move on to loot that isn't at the current target
			if (Vector3.SqrMagnitude(curr - pos) < threshold) continue;

			WanderTo(FloatingOrigin.positionOffset + pos);
			return;
		}

		current.x += UnityEngine.Random.Range(-50f, 50f);
		current.z += UnityEngine.Random.Range(-50f, 50f);
		current.y = ProceduralTerrain.SampleHeight(current.x, current.z);
		WanderTo(new Vector3D(FloatingOrigin.positionOffset.x + current.x, current.y, FloatingOrigin.positionOffset.z + current.z));
	}

	/// <summary>
	/// Wander to the specified target position.
	/// </summary>

	protected void WanderTo (Vector3D pos)
	{
		Set("target", pos);
		mNextWander = Time.time + 60f;
		mPause = 0f;
		if (mAir != null) mAir.liftForceMultiplier = 1f;
	}
}

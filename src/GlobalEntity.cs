using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// Global entities are always active, even when no one is around,
/// and usually belong to the server, not any specific player.
/// </summary>

public class GlobalEntity : TNBehaviour
{
	static internal List<GlobalEntity> list = new List<GlobalEntity>();

	protected FactionEntity mEntity;
	protected Vector3D mTruePos;
	protected Vector3D mTargetPos;
	protected Player mOwner;
	protected int mRID;
	protected const float updateInterval = 2f;

	/// <summary>
	/// Find a global entity by its ID. All networked objects have IDs.
	/// </summary>

	static public GlobalEntity Find (uint id)
	{
		if (id != 0)
		{
			for (int i = 0; i < list.size; ++i)
			{
				GlobalEntity ge = list.buffer[i];
				if (ge.uid == id) return ge;
			}
		}
		return null;
	}

	/// <summary>
	/// Global ID of this global entity.
	/// </summary>

	public uint uid { get { return tno.uid; } }

	/// <summary>
	/// Whether this object is mine.
	/// </summary>

	public bool isMine { get { return tno.owner == TNManager.player; } }

	/// <summary>
	/// Where the global entity lies. When an active instance is attached
	/// to it, the position is taken from that instance.
	/// </summary>

	public Vector3D truePosition
	{
		get
		{
			return (mEntity != null) ? mEntity.truePosition : mTruePos;
		}
		set
		{
			Set("pos", value);
		}
	}

	/// <summary>
	/// The target position.
	/// </summary>

	public Vector3D targetPosition
	{
		get
		{
			return mTargetPos;
		}
		set
		{
			mTargetPos = value;
			Set("target", value);
		}
	}

	public bool hasTargetPosition
	{
		get
		{
			Vector3D vel = targetPosition - truePosition;
			vel.y = 0.0;
			// Movement counts only when the horizontal gap exceeds 10 units (squared 100), so
			// height differences alone never count as a pending target.
			return vel.sqrMagnitude > 100.0;
		}
	}

	/// <summary>
	/// Movement speed of the global entity, in game units per second.
	/// </summary>

	public float movementSpeed { get { return Get("speed", 15f); } }

	/// <summary>
	/// Name of the prefab that will be instantiated.
	/// </summary>

	public string prefabName { get { return Get<string>("prefab"); } }

	/// <summary>
	/// Faction ID to use for this global entity.
	/// </summary>

	public uint factionID { get { return Get<uint>("faction"); } }

	/// <summary>
	/// ID that may get assigned for the purposes of replication.
	/// This node gets shared with all new spawned objects to prevent
	/// cases where local instantiated objects use outdated data.
	/// </summary>

	internal int rid { get { return mRID; } set { if (mRID != value) { mRID = value; tno.Send("SetRID", Target.OthersSaved, value); } } }

	[RFC] protected void SetRID (int val) { mRID = val; }

	/// <summary>
	/// Register ourselves with everyone.
	/// </summary>

	protected void OnEnable ()
	{
		list.Add(this);
		// A random first delay of 1 to 2 intervals (1 to 2 seconds here) spreads entities so they
		// do not all update on the same frame.
		InvokeRepeating("PeriodicUpdate", (0.5f + 0.5f * UnityEngine.Random.value) * updateInterval, updateInterval);
		tno.onDataChanged += OnSetData;
	}

	/// <summary>
	/// Remove ourselves from the list.
	/// </summary>

	protected void OnDisable ()
	{
		tno.onDataChanged -= OnSetData;
		list.Remove(this);
		CancelInvoke("PeriodicUpdate");
	}

	/// <summary>
	/// Load the values from the specified node.
	/// </summary>

	protected virtual void OnSetData (DataNode data)
	{
		if (data != null)
		{
			mTruePos = data.GetChild("pos", mTruePos);
			// A missing target defaults to the current position, so a freshly created entity has
			// no pending movement.
			mTargetPos = data.GetChild("target", mTruePos);
		}
	}

	/// <summary>
	/// Clear out the data node and send the proper ID.
	/// </summary>

	private void ClearDataNode (DataNode data)
	{
		// The spawned instance starts from this entity's data, but its position and target are
		// dropped so only the global entity moves itself; gid and rid link it back.
		data.Merge(tno.dataNode);
		data.RemoveChild("pos");
		data.RemoveChild("target");
		data.SetChild("gid", uid);

		// OnLocalSpawn compares this rid against the current one and destroys instances spawned
		// from outdated data.
		data.SetChild("rid", rid);
	}

	/// <summary>
	/// Periodic update is used to move the global entities forward.
	/// </summary>

	protected void PeriodicUpdate ()
	{
		// When the local instance belongs to this player, ownership of the global entity follows
		// it, so the same client keeps moving both.
		if (mEntity != null && mEntity.isMine && !isMine) tno.owner = TNManager.player;

		if (!isMine || UILoadingScreen.isVisible || !tno.canSend) return;

		Vector3D pos = truePosition;
		pos.y = 0.0;

		Vector3D target = mTargetPos;
		target.y = 0.0;

		// Without a non-kinematic rigidbody the entity is moved here; otherwise physics moves the
		// instance and only its position is published.
		if (mEntity == null || mEntity.rb == null || mEntity.rb.isKinematic)
		{
			Vector3D dir = target - pos;
			double mag = dir.magnitude;

			if (mag > 0.0001)
			{
				// Each move bumps rid, so any instance already spawned with an older rid is
				// rejected.
				++rid;
				// The step is speed times 2 because this runs every updateInterval (2 seconds): at
				// 15 units per second it moves 30 units per call.
				mTruePos = Vector3D.MoveTowards(pos, target, movementSpeed * 2f);
				Set("pos", mTruePos);
				pos = mTruePos;

				if (mEntity != null)
				{
					Vector3D newPos = mEntity.truePosition;
					// The height above the terrain is kept: the old ground height is removed, X
					// and Z are moved, then the ground height at the new spot is added.
					newPos.y -= MeshTerrain.SampleHeight(newPos.x, newPos.z);
					newPos.x = mTruePos.x;
					newPos.z = mTruePos.z;
					newPos.y += MeshTerrain.SampleHeight(newPos.x, newPos.z);
					mEntity.truePosition = newPos;
				}
			}
			else OnDestinationReached();

			// Spawning happens only in instance 0 and only when no instance is attached yet.
			if (WorldGenerator.instanceID == 0 && mEntity == null)
			{
				int tileID = ProceduralTerrain.GetTileID(pos.x, pos.z);

				// Only spawn when this client has joined the channel for the tile under the
				// entity.
				if (TNManager.IsInChannel(tileID))
				{
					string prefabName = this.prefabName;

					if (string.IsNullOrEmpty(prefabName))
					{
						Debug.LogWarning("Prefab name missing", this);
						return;
					}

					// A zero direction would make LookRotation fail, so forward is used when
					// already at the target.
					if (mag == 0.0) dir = Vector3D.forward;
					else dir /= mag;

					++rid;
					pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z);
					// The spawn height never goes below 1.
					if (pos.y < 1.0) pos.y = 1.0;
				
					RaycastHit hit;

					// Physics works in floating-origin local space, so the double position is
					// shifted before the cast.
					Vector3 center = (Vector3)(pos - FloatingOrigin.positionOffset);

					// The sphere is cast downward from 40 units above, and the spawn goes 15 units
					// above whatever it hits.
					if (GameTools.SphereCast(
						center + Vector3.up * 40f,
						center,
						5f,
						LayerMask.GetMask("Default", "Platform", "Structural", "Vehicle", "Terrain"),
						out hit))
					{
						pos.y = hit.point.y + 15f;
					}

					ControllableEntity.Create(prefabName, pos,
						Quaternion.LookRotation((Vector3)dir),
						ClearDataNode, false);
				}
			}
		}
		else
		{
			Set("pos", pos);
			// Here the arrival threshold is a squared distance of 10, about 3.2 units.
			if (Vector3D.SqrDistance(pos, target) < 10.0) OnDestinationReached();
		}
	}

	/// <summary>
	/// Virtual function called every time the entity reaches its destination.
	/// </summary>

	protected virtual void OnDestinationReached () { }

	/// <summary>
	/// Called when the entity should be created in the local list.
	/// Despawn it if it doesn't exist. It means we aren't the owner.
	/// </summary>

	static internal void OnLocalSpawn (GameObject go, uint globalID, DataNode data)
	{
		TNObject tno = go.GetComponent<TNObject>();

		if (tno == null)
		{
			Debug.LogError("Missing a TNObject on the local entity", go);
			return;
		}

		GlobalEntity ge = Find(globalID);

		if (ge != null)
		{
			// A mismatched rid means the instance came from stale data, so it is removed instead
			// of attached.
			if (ge.rid != data.GetChild<int>("rid"))
			{
				tno.DestroySelf();
			}
			else
			{
				ge.mEntity = go.GetComponent<FactionEntity>();

				TransferableObject to = go.GetComponent<TransferableObject>();

				// Only destroyable instances are destroyed when they leave bounds; on transfer out
				// their final position is copied back.
				if (to != null && to.CanDestroy())
				{
					to.oobAction = TransferableObject.OutOfBoundsAction.Destroy;
					to.onTransferOut = ge.OnTransferOut;
				}
			}
		}
		else tno.DestroySelf();
	}

	/// <summary>
	/// Notification that we have transferred out, and should update our position to match the current state.
	/// </summary>

	private void OnTransferOut ()
	{
		if (mEntity)
		{
			mTruePos = mEntity.truePosition;
			Set("pos", mTruePos);
		}
	}

	/// <summary>
	/// Create a new global entity that has the specified prefab, position, and faction ID.
	/// </summary>

	static public void Create<T> (string prefab, uint faction, Vector3D pos, DataNode data = null) where T : GlobalEntity
	{
		Create(typeof(T).ToString(), prefab, faction, pos, data);
	}

	/// <summary>
	/// Create a new global entity that has the specified prefab, position, and faction ID.
	/// </summary>

	static public void Create (string type, string prefab, uint faction, Vector3D pos, DataNode data = null)
	{
		if (data == null) data = new DataNode();
		data.SetChild("prefab", prefab);
		data.SetChild("pos", pos);
		data.SetChild("faction", faction);
		// Channel int.MaxValue and the persistent flag keep the entity alive server-side rather
		// than tied to a tile channel.
		TNManager.Instantiate(int.MaxValue, "OnGE", string.Empty, true, type, data);
	}

	/// <summary>
	/// Create a new global entity using a DataNode that contains all the needed values.
	/// </summary>

	static public void Create (DataNode config, Vector3D pos)
	{
		DataNode node = new DataNode();
		node.Merge(config);
		node.SetChild("pos", pos);
		string type = config.GetChild<string>("type");

		if (!string.IsNullOrEmpty(type))
		{
			// The type is checked here so an unknown name is reported instead of reaching OnGE.
			System.Type t = UnityTools.GetType(type);

			if (t != null)
			{
				TNManager.Instantiate(int.MaxValue, "OnGE", string.Empty, true, type, node);
			}
			else Debug.LogError("Unable to resolve type '" + type + "'");
		}
		else Debug.LogError("Missing 'type' config node");
	}

	/// <summary>
	/// Instantiate all global entities.
	/// </summary>

	[RCC]
	static protected GameObject OnGE (GameObject prefab, string typeName, DataNode data)
	{
		// It's necessary to persist global entities across scene loads, hence the new empty game object.
		if (!mRoot)
		{
			GameObject root = new GameObject("Global Entities");
			mRoot = root.transform;
			DontDestroyOnLoad(root);
		}

		GameObject go = UnityTools.Instantiate(prefab);
		go.name = typeName;
		go.transform.parent = mRoot;

		TNObject tno = go.GetComponent<TNObject>();
		// The data node is assigned before the component is added, so the component's setup can
		// read it.
		tno.dataNode = data;

		System.Type type = UnityTools.GetType(typeName);

		if (type != null)
		{
			go.AddComponent(type);
		}
		else
		{
			Debug.LogError("Unknown type: " + typeName);
			// Without the type component the object would not be a GlobalEntity, so it is
			// destroyed.
			tno.DestroySelf();
		}
		return go;
	}

	/// <summary>
	/// Destroy the specified global entity.
	/// </summary>

	static public void Destroy (uint gid)
	{
		GlobalEntity ge = Find(gid);

		if (ge != null)
		{
			Vector3D pos = ge.truePosition;
			TNManager.Log("Destroying a global entity: " + ge.name + " at " + Game.UnitsToMeters(pos.x).ToString("N0") + " " + Game.UnitsToMeters(pos.z).ToString("N0"));
			ge.DestroySelf();
		}
	}

	/// <summary>
	/// Debugging.
	/// </summary>

	[ContextMenu("Move to me")]
	public void MoveToMe ()
	{
		targetPosition = ControllableEntity.mine.truePosition;
		Vector3D vel = truePosition - targetPosition;
		vel.y = 0.0;
		double mag = vel.magnitude;

		if (mag == 0.0) return;
		vel /= mag;

		// The entity is placed 210 units (14 × 15) from the player on the side it came from, with
		// the player as target.
		truePosition = targetPosition + vel * (14.0 * 15.0);
	}

	[System.NonSerialized]
	static Transform mRoot;
}

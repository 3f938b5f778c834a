using UnityEngine;
using TNet;

/// <summary>
/// A faction object that players can take control of: vehicles, turrets and the wrecks they leave.
/// It knows who is inside, whom it fights (its threat list) and its mass.
/// </summary>

public partial class ControllableEntity : FactionObject
{
	/// <summary>
	/// How an entity behaves in combat.
	/// </summary>

	public enum CombatRole
	{
		Passive,
		Attacker,
		Support,
	}

	/// <summary>
	/// Lets the creator of an entity fill in the data it starts with.
	/// </summary>

	public delegate void OnSetCreateData (DataNode data);

	/// <summary>
	/// Notification of the local player taking control of an entity (null when the player lost control).
	/// </summary>

	public delegate void OnTakeControl (ControllableEntity ent);

	/// <summary>
	/// Notification of the entity entering or leaving combat.
	/// </summary>

	public delegate void OnCombatChange (bool inCombat);

	/// <summary>
	/// All active controllable entities.
	/// </summary>

	[System.NonSerialized] static public new List<ControllableEntity> list = new List<ControllableEntity>();

	/// <summary>
	/// The entity the local player is in, as its main player.
	/// </summary>

	[System.NonSerialized] static public ControllableEntity mine;

	/// <summary>
	/// The entity the local player controls.
	/// </summary>

	[System.NonSerialized] static public ControllableEntity controlled;

	/// <summary>
	/// The entity the local player's targeting is locked on.
	/// </summary>

	[System.NonSerialized] static public ControllableEntity playerTargetLock;

	/// <summary>
	/// Called when the local player takes control of an entity.
	/// </summary>

	static public OnTakeControl onTakeControl;

	[Header("Controllable Entity")]
	[Tooltip("HUD shown while the player controls this entity. If not set, the default vehicle HUD is used.")]
	public GameObject mainHud;

	[Tooltip("Picture of the entity shown on its HUD")]
	public Texture2D hudTexture;

	[Tooltip("How much higher the camera orbits around this entity")]
	public float orbitHeightOffset = 0f;

	[Tooltip("Explosion created where the entity is destroyed")]
	public GameObject explosionPrefab0;

	[Tooltip("Name of the explosion prefab used when there is no explosion object")]
	public string explosionPrefab1;

	/// <summary>
	/// Players inside the entity. The first one is its main player, the one driving it.
	/// </summary>

	[System.NonSerialized] public List<Player> players = new List<Player>();

	/// <summary>
	/// Entities this one is fighting, and how much of a threat each is.
	/// </summary>

	[System.NonSerialized] public List<ThreatListEntry> threatList = new List<ThreatListEntry>();

	/// <summary>
	/// Called when the entity's data changes.
	/// </summary>

	[System.NonSerialized] public System.Action onDataChanged;

	/// <summary>
	/// Called when the entity enters or leaves combat.
	/// </summary>

	[System.NonSerialized] public OnCombatChange onCombatChange;

	/// <summary>
	/// While set, the entity takes no damage.
	/// </summary>

	[System.NonSerialized] public bool isInvulnerable = false;

	[System.NonSerialized] float mBoundsRadius = 0f;
	[System.NonSerialized] LODInstance mLOD;
	[System.NonSerialized] Vector3 mBaseCenterOfMass;
	[System.NonSerialized] bool mMassChanged = false;
	[System.NonSerialized] bool mCenterOfMassChanged = false;
	[System.NonSerialized] bool mInCombat = false;
	[System.NonSerialized] float mLastInfrequent = 0f;

	/// <summary>
	/// Find an active entity by its ID.
	/// </summary>

	static public new ControllableEntity Find (ulong uid) { return FactionObject.Find(uid) as ControllableEntity; }

	/// <summary>
	/// Find the entity the specified player is in: only one they drive, or, if 'mustBeMain' is false, one they ride in too.
	/// </summary>

	static public ControllableEntity Find (Player p, bool mustBeMain)
	{
		if (p == null) return null;

		for (int i = 0; i < list.size; ++i)
		{
			ControllableEntity ent = list.buffer[i];
			if (ent.mainPlayer == p) return ent;
		}

		if (!mustBeMain)
		{
			for (int i = 0; i < list.size; ++i)
			{
				ControllableEntity ent = list.buffer[i];
				if (ent.players.Contains(p)) return ent;
			}
		}
		return null;
	}

	/// <summary>
	/// Find the closest entity of the faction that no player is in.
	/// </summary>

	static public ControllableEntity FindClosestVacant (Vector3D pos, uint factionID)
	{
		ControllableEntity best = null;
		float bestDist = float.MaxValue;

		for (int i = 0; i < list.size; ++i)
		{
			ControllableEntity ent = list.buffer[i];
			if (ent.factionID != factionID || ent.players.size != 0 || !ent.isActive) continue;

			float dist = ent.GetSqrDistanceTo(pos);

			if (dist < bestDist)
			{
				bestDist = dist;
				best = ent;
			}
		}
		return best;
	}

	/// <summary>
	/// Name of the prefab the entity was created from.
	/// </summary>

	public string prefab { get { return Get<string>("prefab"); } }

	/// <summary>
	/// The player driving the entity.
	/// </summary>

	public Player mainPlayer { get { return (players.size != 0) ? players.buffer[0] : null; } }

	/// <summary>
	/// Account of the player the entity belongs to, kept while that player is away.
	/// </summary>

	public ulong mainAccount { get { return Get<ulong>("account"); } }

	/// <summary>
	/// Whether the local player is inside the entity.
	/// </summary>

	public bool containsMe { get { return players.Contains(TNManager.player); } }

	/// <summary>
	/// Whether the local player controls the entity.
	/// </summary>

	public bool isControlledByMe { get { return controlled == this; } }

	/// <summary>
	/// Whether no player drives the entity, leaving it to its AI.
	/// </summary>

	public bool isAIControlled { get { return players.size == 0; } }

	/// <summary>
	/// How the entity behaves in combat, kept in its data.
	/// </summary>

	public virtual CombatRole combatRole
	{
		get { return (CombatRole)Get<int>("role", (int)CombatRole.Attacker); }
		set { Set("role", (int)value); }
	}

	/// <summary>
	/// Health multiplier of this entity (set on encounters to make them tougher).
	/// </summary>

	public float hpScale { get { return Get<float>("hps", 1f); } }

	/// <summary>
	/// Damage multiplier of this entity.
	/// </summary>

	public float damageScale { get { return Get<float>("dmg", 1f); } }

	/// <summary>
	/// Whether the entity is fighting: someone is on its threat list.
	/// </summary>

	public bool isInCombat { get { return mInCombat; } }

	/// <summary>
	/// The entity this one is most threatened by.
	/// </summary>

	public ControllableEntity mainEnemy
	{
		get
		{
			ControllableEntity best = null;
			double most = double.MinValue;

			for (int i = 0; i < threatList.size; ++i)
			{
				ThreatListEntry te = threatList.buffer[i];
				ControllableEntity ent = te.vehicle;

				if (ent != null && ent.isActive && te.amount > most)
				{
					most = te.amount;
					best = ent;
				}
			}
			return best;
		}
	}

	/// <summary>
	/// Radius of the sphere around the entity's colliders, measured when it starts (0 if it has no colliders).
	/// </summary>

	public float boundsRadius { get { return mBoundsRadius; } }

	/// <summary>
	/// Level of detail of the entity, which the renderers of its parts follow.
	/// </summary>

	public LODInstance lod { get { if (mLOD == null) mLOD = GetComponent<LODInstance>(); return mLOD; } }

	/// <summary>
	/// Centre of mass of the entity itself, in its local space.
	/// </summary>

	public Vector3 baseCenterOfMass { get { return mBaseCenterOfMass; } }

	/// <summary>
	/// Mass of the entity, in tons (the unit of its rigidbody).
	/// </summary>

	public float selfMass { get { return (float)(baseMass * 0.001); } }

	/// <summary>
	/// Threat the specified entity poses to this one.
	/// </summary>

	public double GetThreat (ControllableEntity ent)
	{
		ThreatListEntry te = GetThreatEntry(ent);
		return (te != null) ? te.amount : 0.0;
	}

	/// <summary>
	/// Whether the specified entity is on this one's threat list with at least the given threat.
	/// </summary>

	public bool ThreatListContains (ControllableEntity ent, double minThreat = 0.0)
	{
		ThreatListEntry te = GetThreatEntry(ent);
		return te != null && te.amount >= minThreat;
	}

	ThreatListEntry GetThreatEntry (ControllableEntity ent)
	{
		if (ent == null) return null;
		ulong id = ent.uid;

		for (int i = 0; i < threatList.size; ++i)
		{
			ThreatListEntry te = threatList.buffer[i];
			if (te.vehicle == ent || (id != 0 && te.uid == id)) return te;
		}
		return null;
	}

	/// <summary>
	/// Add to the threat the specified entity poses, keeping it on the threat list for at least 'duration' seconds.
	/// </summary>

	public void AddThreat (ControllableEntity ent, double amount, float duration = 20f)
	{
		if (ent == null || ent == this) return;
		ThreatListEntry te = GetThreatEntry(ent);

		if (te == null)
		{
			te = new ThreatListEntry(ent, duration);
			threatList.Add(te);
		}
		else if (te.duration < duration) te.duration = duration;

		te.amount += amount;
		SetCombat(true);
	}

	/// <summary>
	/// Turn on the specified entity: it becomes the greatest threat.
	/// </summary>

	public void Aggro (ControllableEntity ent)
	{
		if (ent == null || ent == this) return;
		ControllableEntity enemy = mainEnemy;
		double top = (enemy != null && enemy != ent) ? GetThreat(enemy) - GetThreat(ent) + 1.0 : 0.0;
		AddThreat(ent, top);
	}

	/// <summary>
	/// The local player takes control of this entity, leaving the one they controlled before.
	/// </summary>

	public void TakeControl ()
	{
		ControllableEntity prev = controlled;
		if (prev == this) return;
		if (prev != null) prev.RemovePlayer(TNManager.player);

		controlled = this;
		if (tno != null && tno.uid != 0 && !tno.isMine) tno.owner = TNManager.player;

		if (!players.Contains(TNManager.player))
		{
			List<Player> crew = new List<Player>();
			crew.Add(TNManager.player);
			for (int i = 0; i < players.size; ++i) crew.Add(players.buffer[i]);
			SendPlayers(crew);
		}

		Set("account", Game.GetAccountID(TNManager.player));
		if (onTakeControl != null) onTakeControl(this);
	}

	/// <summary>
	/// Move the players of the specified entity into this one (docking into a hangar).
	/// </summary>

	public void AbsorbPlayers (ControllableEntity other)
	{
		if (other == null || other == this || other.players.size == 0) return;

		List<Player> crew = new List<Player>();
		for (int i = 0; i < players.size; ++i) crew.Add(players.buffer[i]);
		for (int i = 0; i < other.players.size; ++i) crew.Add(other.players.buffer[i], true);

		bool wasControlled = (controlled == other);
		if (wasControlled) controlled = this;
		other.SendPlayers(new List<Player>());
		SendPlayers(crew);
		if (wasControlled && onTakeControl != null) onTakeControl(this);
	}

	void RemovePlayer (Player p)
	{
		if (!players.Contains(p)) return;
		List<Player> crew = new List<Player>();
		for (int i = 0; i < players.size; ++i) if (players.buffer[i] != p) crew.Add(players.buffer[i]);
		SendPlayers(crew);
	}

	/// <summary>
	/// Tell everyone who is inside the entity.
	/// </summary>

	void SendPlayers (List<Player> crew)
	{
		int[] ids = new int[crew.size];
		for (int i = 0; i < crew.size; ++i) ids[i] = crew.buffer[i].id;
		tno.Send("SetPlayers", Target.AllSaved, ids);
	}

	[RFC] protected void SetPlayers (int[] ids)
	{
		players.Clear();

		for (int i = 0; i < ids.Length; ++i)
		{
			Player p = TNManager.GetPlayer(ids[i]);
			if (p != null) players.Add(p);
		}

		if (mainPlayer == TNManager.player) mine = this;
		else if (mine == this) mine = null;

		if (controlled == this && !containsMe)
		{
			controlled = null;
			if (onTakeControl != null) onTakeControl(null);
		}
	}

	/// <summary>
	/// The entity's mass changed: its rigidbody gets the new mass on the next update.
	/// </summary>

	public void MarkMassAsChanged () { mMassChanged = true; }

	/// <summary>
	/// The entity's balance changed: its centre of mass is recalculated on the next update.
	/// </summary>

	public void MarkCenterOfMassAsChanged () { mCenterOfMassChanged = true; }

	/// <summary>
	/// Give the rigidbody the entity's centre of mass.
	/// </summary>

	public void RecalculateCenterOfMass ()
	{
		mCenterOfMassChanged = false;
		Vector3 com = mBaseCenterOfMass;
		AddLoadCenterOfMass(ref com);
		if (rb != null) mRb.centerOfMass = com;
	}

	void RecalculateMass ()
	{
		mMassChanged = false;
		double kg = baseMass;
		AddLoadMass(ref kg);
		if (rb != null) mRb.mass = (float)(kg * 0.001);
	}

	// The parts', cargo's, buffs' and faction's side of the entity (ControllableEntity.Knot.cs, kept apart until the classes it uses come into the build)
	partial void StartKnot ();
	partial void UpdateKnot (float delta);
	partial void InfrequentUpdateKnot (float delta);
	partial void DestroyKnot ();
	partial void AddLoadMass (ref double kg);
	partial void AddLoadCenterOfMass (ref Vector3 com);

	/// <summary>
	/// Remember the entity's own mass, centre of mass and size.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();
		CalculateBaseMass();
		if (rb != null) mBaseCenterOfMass = mRb.centerOfMass;

		Collider[] cols = GetComponentsInChildren<Collider>();

		if (cols.Length != 0)
		{
			Bounds b = cols[0].bounds;
			for (int i = 1; i < cols.Length; ++i) b.Encapsulate(cols[i].bounds);
			mBoundsRadius = b.extents.magnitude;
		}
		StartKnot();
		MarkMassAsChanged();
	}

	protected override void OnEnable ()
	{
		base.OnEnable();
		list.Add(this);
		mLastInfrequent = Time.time;
		InvokeRepeating("InfrequentUpdate", Random.value, 1f);
	}

	protected override void OnDisable ()
	{
		CancelInvoke("InfrequentUpdate");
		list.Remove(this);
		base.OnDisable();
	}

	/// <summary>
	/// The entity is gone: the local player no longer has it.
	/// </summary>

	protected override void OnDestroy ()
	{
		if (mine == this) mine = null;
		if (playerTargetLock == this) playerTargetLock = null;
		DestroyKnot();

		if (controlled == this)
		{
			controlled = null;
			if (onTakeControl != null) onTakeControl(null);
		}
	}

	/// <summary>
	/// The entity's data changed.
	/// </summary>

	protected override void OnSetData (DataNode data) { if (onDataChanged != null) onDataChanged(); }

	protected virtual void Update () { DoFrequentUpdate(); }

	/// <summary>
	/// Work done every frame while the entity is simulated here.
	/// </summary>

	protected void DoFrequentUpdate ()
	{
		UpdateKnot(Time.deltaTime);
		if (mMassChanged) RecalculateMass();
		if (mCenterOfMassChanged) RecalculateCenterOfMass();
	}

	/// <summary>
	/// Work done about once a second: threats wear off as time passes, and with them the combat.
	/// </summary>

	public virtual void InfrequentUpdate ()
	{
		float time = Time.time;
		float delta = time - mLastInfrequent;
		mLastInfrequent = time;

		for (int i = threatList.size; i > 0; )
		{
			ThreatListEntry te = threatList.buffer[--i];
			te.duration -= delta;
			ControllableEntity ent = te.vehicle;
			if (te.duration <= 0f || ent == null || ent.isDestroyed) threatList.RemoveAt(i);
		}

		if (threatList.size == 0) SetCombat(false);
		InfrequentUpdateKnot(delta);
	}

	void SetCombat (bool val)
	{
		if (mInCombat == val) return;
		OnSetCombat(val);
		if (isMine && tno != null && tno.canSend) tno.Send("OnSetCombat", Target.Others, val);
	}

	[RFC] protected void OnSetCombat (bool val)
	{
		mInCombat = val;
		if (onCombatChange != null) onCombatChange(val);
	}
}

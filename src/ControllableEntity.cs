using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// A faction entity that players can take control of: vehicles, turrets and the wrecks they leave.
/// It knows who is inside, whom it fights (its threat list), its mass, its parts, stats, buffs, power, shields and cargo.
/// </summary>

public class ControllableEntity : FactionEntity, IInventoryItem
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
	/// Set while a wreck's tooltip is written by the vehicle it came from, so that the mass shown is the wreck's.
	/// </summary>

	[System.NonSerialized] static public bool examiningWreck = false;

	/// <summary>
	/// Mass of the wreck whose tooltip is being written, in kilograms.
	/// </summary>

	[System.NonSerialized] static public double wreckMass = 0.0;

	[Tooltip("Prefab of the wreck left where the entity is destroyed. If empty, the entity leaves nothing.")]
	public string wreckReplacement;

	[Tooltip("Condition at which the entity counts as one step away from being destroyed")]
	[Range(0f, 1f)]
	public float minCondition = 0.1f;

	/// <summary>
	/// Called when the entity explodes.
	/// </summary>

	[System.NonSerialized] public System.Action onExplode;

	/// <summary>
	/// Called when the entity's stats change: parts, buffs or skills.
	/// </summary>

	[System.NonSerialized] public System.Action onStatsChanged;

	/// <summary>
	/// Called when something touches one of the entity's triggers.
	/// </summary>

	[System.NonSerialized] public Drararix.TriggerListener.OnHitCollider onTrigger;

	/// <summary>
	/// Buffs the entity is under.
	/// </summary>

	[System.NonSerialized] public List<Buff> buffs = new List<Buff>();

	/// <summary>
	/// Skills the entity's parts give it.
	/// </summary>

	[System.NonSerialized] public List<Skill> skills = new List<Skill>();

	/// <summary>
	/// Hangar the entity is docked in, if any.
	/// </summary>

	[System.NonSerialized] public HangarBay containerHangar;

	/// <summary>
	/// How loaded the entity is: its mass over the mass it can carry (1 means fully).
	/// </summary>

	[System.NonSerialized] public float currentLoad = 1f;

	[System.NonSerialized] VehicleAttachmentPoint[] mAPs;
	[System.NonSerialized] Inventory mInventory;
	[System.NonSerialized] PrefabFilter mFilter;
	[System.NonSerialized] StatModifiers? mStats;
	[System.NonSerialized] bool mAttachmentsChanged = true;
	[System.NonSerialized] bool mStatsChanged = false;
	[System.NonSerialized] double mPartsMass = 0.0;
	[System.NonSerialized] double mNetPower = 0.0;
	[System.NonSerialized] int mJammed = 0;
	[System.NonSerialized] Vector2 mRadiation = Vector2.zero;
	[System.NonSerialized] List<string> mPartBuffs = new List<string>();
	[System.NonSerialized] System.Collections.Generic.Dictionary<string, GameObject> mEffects = new System.Collections.Generic.Dictionary<string, GameObject>();

	/// <summary>
	/// Find an active entity by its ID.
	/// </summary>

	static public new ControllableEntity Find (ulong uid) { return FactionObject.Find(uid) as ControllableEntity; }

	/// <summary>
	/// Find an active entity created from the named prefab.
	/// </summary>

	static public ControllableEntity Find (string prefabName)
	{
		for (int i = 0; i < list.size; ++i)
		{
			ControllableEntity ent = list.buffer[i];
			if (ent.prefab == prefabName) return ent;
		}
		return null;
	}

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
		double top = (enemy != null && enemy != ent) ? GetThreat(enemy) - GetThreat(ent) + 1.0 : 1.0;
		AddThreat(ent, top);
	}

	/// <summary>
	/// The local player takes control of this entity, leaving the one they controlled before; offered in the options of a
	/// vacant entity of the player's faction, or of their own (its account theirs: one put out of their cargo), with or
	/// without a faction.
	/// </summary>

	[GameOption(100), DoNotObfuscate, Validator("canTakeControl")]
	public void TakeControl ()
	{
		ControllableEntity prev = controlled;
		if (prev == this) return;
		if (prev != null) prev.RemovePlayer(TNManager.player);

		controlled = this;
		if (tno != null && tno.uid != 0 && !tno.isMine) tno.owner = TNManager.player;
		Set("account", Game.GetAccountID(TNManager.player));

		if (!players.Contains(TNManager.player))
		{
			List<Player> crew = new List<Player>();
			crew.Add(TNManager.player);
			for (int i = 0; i < players.size; ++i) crew.Add(players.buffer[i]);
			SendPlayers(crew);
		}
		if (onTakeControl != null) onTakeControl(this);
	}

	[DoNotObfuscate]
	protected bool canTakeControl { get { return players.size == 0 && (factionID != 0 && factionID == GameFaction.mineID || mainAccount != 0 && mainAccount == Game.GetAccountID(TNManager.player)); } }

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

	[RFC, IgnoredByTNet] protected void SetPlayers (int[] ids)
	{
		players.Clear();

		for (int i = 0; i < ids.Length; ++i)
		{
			Player p = TNManager.GetPlayer(ids[i]);
			if (p != null) players.Add(p);
		}

		// Player IDs are the session's: a crew saved with the world names whoever has that ID now, who is the vehicle's
		// player only if it is of their account
		if (mainPlayer == TNManager.player && (mainAccount == 0 || mainAccount == Game.GetAccountID(TNManager.player)))
		{
			// The camera goes on to follow the player's new vehicle (it takes the player's once it follows none)
			if (mine != this && GameCamera.instance != null) GameCamera.instance.chaseTarget = null;
			mine = this;
		}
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

	/// <summary>
	/// Create an entity from the prefab at the true position, in the channel of the terrain tile (or instance) it stands on,
	/// or, with 'tileChannel' off, in the channel joined last. The callback fills in the data it starts with.
	/// </summary>

	static public void Create (string prefab, Vector3D pos, Quaternion rot, OnSetCreateData onSetData = null, bool persistent = true, bool tileChannel = true)
	{
		DataNode data = new DataNode("data");
		data.SetChild("prefab", prefab);
		data.SetChild("creator", MyPlayer.name);
		data.SetChild("creatorID", MyPlayer.accountID);
		if (onSetData != null) onSetData(data);

		int channelID = !tileChannel ? TNManager.lastChannelID :
			(WorldGenerator.instanceID != 0 ? WorldGenerator.instanceID : ProceduralTerrain.GetTileID(pos));
		TNManager.Instantiate(channelID, "OnSpawn", prefab, persistent, pos, rot, data);
	}

	/// <summary>
	/// An entity is created: placed, with its data (a faction given by name becomes its ID) and the scripts its data attaches.
	/// </summary>

	[RCC]
	static GameObject OnSpawn (GameObject prefab, Vector3D pos, Quaternion rot, DataNode data)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		Transform t = go.transform;
		t.position = (Vector3)(pos - FloatingOrigin.positionOffset);
		t.rotation = rot;
		NGUITools.AddMissingComponent<AffectedByFloatingOrigin>(go);

		DataNode fac = data.GetChild("faction", false);

		if (fac != null && fac.value is string)
		{
			GameFaction f = GameFaction.Find(fac);
			fac.value = (f != null) ? f.uid : 0U;
		}

		DataNode attach = data.GetChild("Attach", false);

		if (attach != null)
		{
			for (int i = 0; i < attach.children.size; ++i)
			{
				DataNode node = attach.children.buffer[i];
				System.Type type = UnityTools.GetType(node.name);
				if (type != null && go.GetComponent(type) == null) ComponentSerialization.Deserialize(go.AddComponent(type), node);
			}
		}

		TNObject tno = go.GetComponent<TNObject>();
		if (tno == null) tno = go.AddComponent<TNObject>();
		tno.dataNode = data;
		return go;
	}

	#region Parts

	/// <summary>
	/// The entity's attachment points, where its parts go.
	/// </summary>

	public VehicleAttachmentPoint[] attachmentPoints { get { if (mAPs == null) mAPs = GetComponentsInChildren<VehicleAttachmentPoint>(true); return mAPs; } }

	/// <summary>
	/// Attachment point with the unique ID.
	/// </summary>

	public VehicleAttachmentPoint GetAttachmentPoint (string id)
	{
		VehicleAttachmentPoint[] aps = attachmentPoints;
		for (int i = 0; i < aps.Length; ++i) if (aps[i].uniqueID == id) return aps[i];
		return null;
	}

	/// <summary>
	/// First part of the type installed on the entity; with 'activeOnly', only one that is active, powered and working.
	/// </summary>

	public T GetPart<T> (bool activeOnly = false) where T : VehiclePart
	{
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			T part = aps[i].functionalPart as T;
			if (part != null && (!activeOnly || part.isActivePoweredAndFunctional)) return part;
		}
		return null;
	}

	/// <summary>
	/// Attachment point holding the item with the name, if any.
	/// </summary>

	public VehicleAttachmentPoint FindAttachedPart (string itemName)
	{
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			InventoryItem item = aps[i].item;
			if (item != null && item.name == itemName) return aps[i];
		}
		return null;
	}

	/// <summary>
	/// Whether an item with the name is installed.
	/// </summary>

	public bool IsPartEquipped (string itemName) { return FindAttachedPart(itemName) != null; }

	/// <summary>
	/// Whether an item with the name is installed and switched on.
	/// </summary>

	public bool IsPartActive (string itemName) { VehicleAttachmentPoint ap = FindAttachedPart(itemName); return ap != null && ap.isActive; }

	/// <summary>
	/// Part that the collider belongs to, if any.
	/// </summary>

	public VehiclePart FindPartByColliderObject (GameObject go)
	{
		if (go == null) return null;
		Transform t = go.transform;
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehicleAttachmentPoint ap = aps[i];
			VehiclePart part = ap.functionalPart;
			if (part == null) continue;
			if (t.IsChildOf(part.trans) || go == ap.colliderObject || go == ap.triggerObject) return part;
			if (ap.temporaryColliderRoot != null && t.IsChildOf(ap.temporaryColliderRoot.transform)) return part;
		}
		return null;
	}

	/// <summary>
	/// The entity's parts changed: its stats, skills, cargo space and mass are worked out again on the next update.
	/// </summary>

	public void MarkAttachmentsAsChanged () { mAttachmentsChanged = true; }

	/// <summary>
	/// Whether the entity has weapons.
	/// </summary>

	public bool hasWeapons { get { return GetPart<VehicleWeaponTurret>() != null; } }

	/// <summary>
	/// Whether the entity has a weapon with ammunition left.
	/// </summary>

	public bool hasWeaponsAndAmmo
	{
		get
		{
			VehicleAttachmentPoint[] aps = attachmentPoints;

			for (int i = 0; i < aps.Length; ++i)
			{
				VehicleWeaponTurret w = aps[i].functionalPart as VehicleWeaponTurret;
				if (w != null && w.hasAmmo) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Whether one of the entity's working parts is a combat computer (weapon guidance, and skills used by the AI).
	/// </summary>

	public bool combatComputer
	{
		get
		{
			VehicleAttachmentPoint[] aps = attachmentPoints;

			for (int i = 0; i < aps.Length; ++i)
			{
				VehiclePart part = aps[i].functionalPart;
				if (part == null || !part.isActivePoweredAndFunctional) continue;
				VehicleModification mod = part.mod;
				if (mod != null && mod.combatComputer) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Quality of the entity's equipment: that its data sets, or the average quality of the items in its upgradeable attachment points.
	/// </summary>

	public float lootTier
	{
		get
		{
			if (Get("lt") != null) return Get<int>("lt");
			VehicleAttachmentPoint[] aps = attachmentPoints;
			int count = 0;
			float total = 0f;

			for (int i = 0; i < aps.Length; ++i)
			{
				if (!aps[i].upgradeable) continue;
				InventoryItem item = aps[i].item;
				total += (item != null) ? item.quality : 0;
				++count;
			}
			return (count != 0) ? total / count : 0f;
		}
	}

	/// <summary>
	/// Prefab filters of the entity, which decide where it can be stored.
	/// </summary>

	public PrefabFilter filter { get { if (mFilter == null) mFilter = GetComponent<PrefabFilter>(); return mFilter; } }

	/// <summary>
	/// Whether the entity was launched from another one's hangar.
	/// </summary>

	public bool isDrone { get { return Get<ulong>("hangarVehicle") != 0; } }

	/// <summary>
	/// ID that items bound to the entity carry: the account of the player it belongs to.
	/// </summary>

	public ulong boundLootID { get { return mainAccount; } }

	/// <summary>
	/// Faction whose technologies the entity's parts need: its own, or that of its driver.
	/// </summary>

	public GameFaction baseFaction { get { GameFaction fac = faction; return (fac != null) ? fac : GameFaction.Find(mainPlayer); } }

	/// <summary>
	/// Whether the entity's inventory was edited in memory (the cheat check).
	/// </summary>

	public bool CC () { Inventory inv = inventory; return inv != null && (inv.CC() || inv.CL()); }

	#endregion
	#region Stats

	/// <summary>
	/// The entity's modifiers, from its parts, items, buffs, skills and faction, once worked out.
	/// </summary>

	public StatModifiers? statModifiers { get { return mStats; } }

	StatModifiers mods { get { if (!mStats.HasValue) UpdateStats(); return mStats.Value; } }

	/// <summary>
	/// The entity's buffs or skills changed: its stats are worked out again on the next update.
	/// </summary>

	public void MarkStatsAsChanged () { mStatsChanged = true; }

	/// <summary>
	/// Work out the entity's stats now.
	/// </summary>

	public void UpdateStats ()
	{
		mStatsChanged = false;
		StatModifiers total = new StatModifiers();
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehiclePart part = aps[i].functionalPart;
			if (part == null) continue;
			VehicleModification mod = part.mod;
			if (mod != null) total = total + mod.data;
			InventoryItem item = aps[i].item;
			if (item != null) total = total + item.modifiers;
		}

		for (int i = 0; i < buffs.size; ++i)
		{
			BuffStatModifier b = buffs.buffer[i] as BuffStatModifier;
			if (b != null) total = total + b.stats;
		}

		for (int i = 0; i < skills.size; ++i)
		{
			SkillStatModifier s = skills.buffer[i] as SkillStatModifier;
			if (s != null && s.isActive) total = total + s.stats;
		}

		GameFaction fac = faction;

		if (fac != null)
		{
			for (int i = 0; i < fac.buffs.size; ++i) total = total + fac.buffs.buffer[i].data;
		}

		mStats = total;
		if (onStatsChanged != null) onStatsChanged();
	}

	/// <summary>
	/// Multiplier of the power the entity's parts draw.
	/// </summary>

	public float moddedPowerMult { get { return StatModifiers.ModToMultiplier(mods.powerUsage); } }

	/// <summary>
	/// Multiplier of the threat the entity poses (and of the range at which it is noticed).
	/// </summary>

	public float moddedThreatMult { get { return StatModifiers.ModToMultiplier(mods.threat); } }

	/// <summary>
	/// The threat modifier itself.
	/// </summary>

	public float moddedThreatAmount { get { return mods.threat; } }

	/// <summary>
	/// Part of the entity's base hull regenerated each second.
	/// </summary>

	public float moddedRegenAmount { get { return mods.hullRegen; } }

	/// <summary>
	/// Multiplier of the entity's base hull.
	/// </summary>

	public float moddedBaseHullMult { get { return StatModifiers.ModToMultiplier(mods.baseHull); } }

	/// <summary>
	/// Multiplier of the mass the entity's engines carry at their best.
	/// </summary>

	public float moddedIdealMassMult { get { return StatModifiers.ModToMultiplier(mods.idealMassPercent); } }

	/// <summary>
	/// Multiplier of the entity's torque.
	/// </summary>

	public float moddedTorqueMult { get { return StatModifiers.ModToMultiplier(mods.torque); } }

	/// <summary>
	/// Multiplier of the entity's top speed.
	/// </summary>

	public float moddedVelocityMult { get { return StatModifiers.ModToMultiplier(mods.maxVelocity); } }

	/// <summary>
	/// Multiplier of the entity's mining speed.
	/// </summary>

	public float moddedMiningMult { get { return StatModifiers.ModToMultiplier(mods.extractionSpeed); } }

	/// <summary>
	/// Multiplier of the entity's weapon range.
	/// </summary>

	public float moddedWeaponRangeMult { get { return StatModifiers.ModToMultiplier(mods.weaponsRange); } }

	/// <summary>
	/// Range added to the entity's radar for units.
	/// </summary>

	public float moddedUnitScanRangeAmount { get { return mods.unitScanRange; } }

	/// <summary>
	/// Range added to the entity's radar for resources.
	/// </summary>

	public float moddedResourceScanRangeAmount { get { return mods.resourceScanRange; } }

	/// <summary>
	/// Range added to the entity's radar for identifying resources.
	/// </summary>

	public float moddedResourceIdenRangeAmount { get { return mods.resourceIdentifyRange; } }

	#endregion
	#region Hull and shields

	/// <summary>
	/// The entity's hull before its hull percentage and health scale: its base hull, modified, times the server's health scale.
	/// </summary>

	public double finalBaseHP { get { return baseHP * moddedBaseHullMult * GameServerConfig.hpScale; } }

	/// <summary>
	/// Hit points of the entity's hull in full condition.
	/// </summary>

	public override double maxHP { get { return finalBaseHP * StatModifiers.ModToMultiplier(mods.hullPercent) * hpScale; } }

	/// <summary>
	/// Shields of the entity's shield parts (only the working ones if asked): X is what they regain each second, Y what they hold, Z what they can hold.
	/// </summary>

	public Vector3D GetShieldHP (bool activeOnly)
	{
		Vector3D v = Vector3D.zero;
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehicleShieldTurret st = aps[i].functionalPart as VehicleShieldTurret;
			if (st == null || (activeOnly && !st.isActivePoweredAndFunctional)) continue;
			v.x += st.rechargePower * st.hpPerPower;
			v.y += st.shields;
			v.z += st.maxShields;
		}
		return v;
	}

	/// <summary>
	/// What the entity's shields can hold.
	/// </summary>

	public double maxShields { get { return GetShieldHP(false).z; } }

	/// <summary>
	/// How full the entity's shields are, or -1 if it has none.
	/// </summary>

	public float shieldPercent { get { Vector3D v = GetShieldHP(false); return (v.z > 0.0) ? (float)(v.y / v.z) : -1f; } }

	/// <summary>
	/// Damage the entity: power damage drains (or fills) its power, and a working shield takes the hits that shields stop.
	/// Nothing harms it while invulnerable, unless forced.
	/// </summary>

	public override void ApplyDamage (double amount, DamageResistance.DamageType type, FactionObject source = null, bool crit = false, bool force = false)
	{
		if (type == DamageResistance.DamageType.Power)
		{
			AdjustPower(amount, true);
			return;
		}

		if (type != DamageResistance.DamageType.Healing && amount > 0.0)
		{
			if (isInvulnerable && !force) return;

			if (type != DamageResistance.DamageType.Raw && type != DamageResistance.DamageType.Radiation)
			{
				VehicleAttachmentPoint[] aps = attachmentPoints;

				for (int i = 0; i < aps.Length; ++i)
				{
					VehicleShieldTurret st = aps[i].functionalPart as VehicleShieldTurret;

					if (st != null && st.isActivePoweredAndFunctional && st.shields > 0.0)
					{
						st.ApplyDamage(amount, type, source, crit);
						return;
					}
				}
			}
		}
		base.ApplyDamage(amount, type, source, crit, force);
	}

	/// <summary>
	/// Whoever attacks the entity becomes a threat to it, weighted by their threat multiplier.
	/// </summary>

	protected override void OnAttacked (FactionObject source, double damage)
	{
		base.OnAttacked(source, damage);
		ControllableEntity ce = source as ControllableEntity;
		if (ce != null) AddThreat(ce, damage * ce.moddedThreatMult);
	}

	/// <summary>
	/// Whether the entity and the other can fight each other.
	/// </summary>

	public bool CanEnterCombat (FactionObject other)
	{
		if (other == null || other == this || !isActive || !other.isActive) return false;
		return GetReaction(other) != GameFaction.Reaction.Allied;
	}

	/// <summary>
	/// Whether the entity can fight.
	/// </summary>

	public bool isAThreat { get { return isActive && hasWeapons; } }

	/// <summary>
	/// Whether the entity is worth attacking: working, not invulnerable, and armed or driven by someone.
	/// </summary>

	public bool worthAttacking { get { return isActive && !isInvulnerable && (hasWeaponsAndAmmo || mainPlayer != null); } }

	/// <summary>
	/// Whether the entity's turrets may act: working, powered and not docked.
	/// </summary>

	public bool turretsAreActive { get { return isActiveAndPowered && containerHangar == null; } }

	/// <summary>
	/// Whether radars can notice the entity: it is in the world, not docked in a hangar.
	/// </summary>

	public bool affectsSensors { get { return !isDestroyed && containerHangar == null; } }

	/// <summary>
	/// How sensor jammers around affect the entity (SensorJammer.Status flags), checked about once a second.
	/// </summary>

	public int jammedStatus { get { return mJammed; } }

	/// <summary>
	/// Whether the entity can be seen from the position: nothing on the mask lies between it and one of its aim targets (or its centre).
	/// </summary>

	public bool CheckLOSFrom (Vector3 pos, LayerMask mask)
	{
		for (int i = 0; i < aimTargets.size; ++i)
		{
			VehicleAimTarget t = aimTargets.buffer[i];
			if (t != null && IsClear(pos, t.transform.position, mask)) return true;
		}
		return IsClear(pos, trans.position, mask);
	}

	static bool IsClear (Vector3 from, Vector3 to, LayerMask mask)
	{
		Vector3 dir = to - from;
		float dist = dir.magnitude;
		return dist < 0.001f || !Physics.Raycast(from, dir / dist, dist, mask, QueryTriggerInteraction.Ignore);
	}

	/// <summary>
	/// The entity was destroyed: it explodes, the local player's quests learn of the kill, and its owner replaces it with its
	/// wreck, which keeps its cargo (a player's vehicle leaves its grave instead, which holds its wreck: VehicleGrave).
	/// </summary>

	protected override void OnDestroyed (ulong srcID)
	{
		DataNode quests = TNManager.GetPlayerData("Quests");

		for (int i = (quests != null) ? quests.children.size : 0; i > 0; )
		{
			Quest q = quests.children.buffer[--i].Get<Quest>();
			if (q != null) q.OnKill(this);
		}

		if (!UILoadingScreen.isVisible)
		{
			if (explosionPrefab0 != null) DynamicRoot.Create(explosionPrefab0, trans.position, Quaternion.identity, false);
			else if (!string.IsNullOrEmpty(explosionPrefab1)) DynamicRoot.Create(explosionPrefab1, trans.position, Quaternion.identity);
		}

		if (onExplode != null) onExplode();
		if (!isMine || tno == null || !tno.canSend) return;

		string wreck = wreckReplacement;

		if (this is Vehicle && mainAccount != 0)
		{
			// Kept a moment, destroyed, so that the player's quests (checked once a second) see it
			tno.DestroySelf(2f);
			return;
		}

		if (string.IsNullOrEmpty(wreck))
		{
			DestroySelf();
			return;
		}

		Vector3D pos = truePosition;
		Quaternion rot = trans.rotation;
		int channelID = tno.channelID;

		GameTools.ExportObject(tno, delegate (DataNode node)
		{
			VehicleGrave.ReplaceVehicle(node, wreck);
			GameTools.ImportGroup(node, pos, rot, 0, channelID, false);
			DestroySelf();
		});
	}

	/// <summary>
	/// Radiation around the entity, in mSv: X from the radioactive resources nearby, Y from the radioactive cargo it carries.
	/// </summary>

	public Vector2 radiation { get { return mRadiation; } }

	/// <summary>
	/// Hull damage the radiation does each second: none up to the danger level of the entity's best armor (1 mSv without armor),
	/// then a hundredth of the hull for every danger level above it.
	/// </summary>

	public double CalculateRadiationDamage ()
	{
		float danger = 1f;
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehicleArmor armor = aps[i].functionalPart as VehicleArmor;
			if (armor != null && armor.radDanger > danger) danger = armor.radDanger;
		}

		double dose = mRadiation.x + mRadiation.y;
		return (dose > danger) ? maxHP * 0.01 * (dose - danger) / danger : 0.0;
	}

	List<ResourceNode> mNodes = new List<ResourceNode>();

	void UpdateRadiation ()
	{
		const double range = 100.0;
		Vector3D pos = truePosition;
		double env = 0.0;
		int count = ResourceNode.Collect(pos.x, pos.z, mNodes, range, 0, false);

		for (int i = 0; i < count; ++i)
		{
			ResourceNode node = mNodes.buffer[i];
			Compound c = (node.resource != null) ? node.resource.compound : null;
			if (c == null || !c.isRadioactive) continue;
			double dist = MathD.Sqrt(GetFlatSqrDistanceTo(node.transform.position));
			// In the ground, a deposit gives a thousandth of what as much cargo gives: uranium's, at the centre, from 0.8 mSv
			// (the smallest deposit) to 40 (the largest), spans the armours' danger levels
			if (dist < range) env += c.radioactivity * node.resource.value * 0.000001 * (1.0 - dist / range);
		}

		double cargo = 0.0;
		Inventory inv = inventory;

		if (inv != null)
		{
			for (int i = 0, imax = inv.items.Count; i < imax; ++i)
			{
				InventoryItem item = inv.items[i];
				Compound c = (item.type == InventoryItem.Type.Currency) ? Compound.Get(item.name, false) : null;
				if (c != null && c.isRadioactive) cargo += c.radioactivity * item.value * 0.001;
			}
		}
		mRadiation = new Vector2((float)env, (float)cargo);
	}

	#endregion
	#region Power

	/// <summary>
	/// The entity's power: X is what it gains (or loses) each second, Y what its generators store, Z what they can store.
	/// </summary>

	public Vector3D currentPower
	{
		get
		{
			Vector3D v = new Vector3D(mNetPower, 0.0, 0.0);
			VehicleAttachmentPoint[] aps = attachmentPoints;

			for (int i = 0; i < aps.Length; ++i)
			{
				VehiclePowerGenerator gen = aps[i].functionalPart as VehiclePowerGenerator;
				if (gen == null) continue;
				v.y += gen.power;
				v.z += gen.powerCapacity;
			}
			return v;
		}
	}

	/// <summary>
	/// How full the entity's generators are (0 if it has none).
	/// </summary>

	public float powerPercent { get { Vector3D v = currentPower; return (v.z > 0.0) ? (float)(v.y / v.z) : 0f; } }

	/// <summary>
	/// Whether the entity works and, if it stores power, has some left.
	/// </summary>

	public override bool isActiveAndPowered { get { if (!isActive) return false; Vector3D v = currentPower; return v.z <= 0.0 || v.y > 0.0; } }

	/// <summary>
	/// Part of the power change (a gain if positive, a draw if negative) that the generators can take or give: 1 if all of it.
	/// </summary>

	public double TestAdjustPower (double amount)
	{
		if (amount == 0.0) return 1.0;
		Vector3D v = currentPower;
		double room = (amount < 0.0) ? v.y : v.z - v.y;
		double want = (amount < 0.0) ? -amount : amount;
		return (room >= want) ? 1.0 : room / want;
	}

	/// <summary>
	/// Add the power to the generators (draw it if negative), one after the other. Returns what none of them could take or give.
	/// </summary>

	public double AdjustPower (double amount, bool instantSync = false)
	{
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length && amount != 0.0; ++i)
		{
			VehiclePowerGenerator gen = aps[i].functionalPart as VehiclePowerGenerator;
			if (gen != null) amount = gen.AdjustPower(amount, instantSync);
		}
		return amount;
	}

	/// <summary>
	/// The power pass: the working parts produce and draw power each frame; consumers go without when the generators run dry,
	/// and what the generators can't store is offered to the parts that use excess power.
	/// </summary>

	void UpdatePower (float delta)
	{
		VehicleAttachmentPoint[] aps = attachmentPoints;
		double produced = 0.0, drawn = 0.0, steady = 0.0;
		float mult = moddedPowerMult;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehiclePart part = aps[i].functionalPart;
			if (part == null || !part.isActive || !part.isFunctional) continue;
			double use = part.currentPowerUsage;
			if (use > 0.0) produced += use;
			else drawn -= use * mult;

			// Engines, turbines and thrusters draw what they use beyond their steady rate themselves
			double own = part.powerPerSecond;
			steady += (own > 0.0) ? own : own * mult;
		}

		mNetPower = produced - drawn;
		bool powered = true;

		if (isMine)
		{
			double change = steady * delta;

			if (change < 0.0)
			{
				double part = TestAdjustPower(change);
				AdjustPower(change * part);
				powered = (part >= 1.0);
			}
			else if (change > 0.0)
			{
				double excess = AdjustPower(change);

				for (int i = 0; i < aps.Length && excess > 0.0; ++i)
				{
					VehiclePart part = aps[i].functionalPart;
					if (part != null && part.isActive) excess = part.OnExcessPower(excess);
				}
			}
		}
		else
		{
			Vector3D v = currentPower;
			powered = v.z <= 0.0 || v.y > 0.0;
		}

		for (int i = 0; i < aps.Length; ++i)
		{
			VehiclePart part = aps[i].functionalPart;
			if (part != null) part.hasPower = powered;
		}
	}

	#endregion
	#region Cargo

	/// <summary>
	/// The entity's inventory, if it has one.
	/// </summary>

	public Inventory inventory { get { if (mInventory == null) mInventory = GetComponent<Inventory>(); return mInventory; } }

	/// <summary>
	/// Whether the inventory holds an item with the name.
	/// </summary>

	public bool InventoryContains (string itemName) { Inventory inv = inventory; return inv != null && inv.Contains(itemName); }

	/// <summary>
	/// Volume the inventory can hold, in cubic decimeters.
	/// </summary>

	public double maxCargoCapacity { get { Inventory inv = inventory; return (inv != null) ? inv.volume : 0.0; } }

	/// <summary>
	/// Number of compartments of the inventory.
	/// </summary>

	public int maxCargoSlots { get { Inventory inv = inventory; return (inv != null) ? inv.compartments : 0; } }

	/// <summary>
	/// Volume left in the inventory, in cubic decimeters.
	/// </summary>

	public double availableCargoCapacity { get { Inventory inv = inventory; return (inv != null) ? inv.availableVolume : 0.0; } }

	/// <summary>
	/// Number of empty compartments in the inventory.
	/// </summary>

	public int availableCargoSlots { get { Inventory inv = inventory; return (inv != null) ? inv.availableCompartments : 0; } }

	/// <summary>
	/// Volume the entity takes when stored in another's inventory, in cubic decimeters.
	/// </summary>

	public double requiredCargoSpace { get { CraftingRequirement c = cr; return (c != null) ? c.sizeInInventory : 1000.0; } }

	/// <summary>
	/// Whether the local player may change the entity's parts and cargo: they can use it and it is not fighting.
	/// </summary>

	public bool canEditInventory { get { return isInteractable && !isInCombat; } }

	/// <summary>
	/// Amount of the resource in the inventory.
	/// </summary>

	public double GetAvailableResource (string name) { Inventory inv = inventory; return (inv != null) ? inv.GetAvailableResource(name) : 0.0; }

	/// <summary>
	/// Part of the resource change (a gain if positive, a cost if negative) that the inventory can take or give: 1 if all of it.
	/// </summary>

	public double TestAdjustResource (string name, double amount) { Inventory inv = inventory; return (inv != null) ? inv.TestAdjustResource(name, amount) : 0.0; }

	/// <summary>
	/// Add the resource to the inventory (remove it if negative). Returns what could not be added or removed; with 'canOverfill',
	/// what doesn't fit still goes onto the resource's stack. The failure can be shown to the player.
	/// </summary>

	public double AdjustResource (string name, double amount, bool canOverfill = false, bool showFailureMessage = false)
	{
		Inventory inv = inventory;
		if (inv == null) return amount;
		double rest = inv.AdjustResource(name, amount, false);

		if (rest > 0.0 && canOverfill)
		{
			for (int i = 0, imax = inv.items.Count; i < imax; ++i)
			{
				InventoryItem item = inv.items[i];

				if (item.type == InventoryItem.Type.Currency && item.name == name && !item.isQuestItem)
				{
					item.value += rest;
					rest = 0.0;
					inv.MarkAsChanged();
					break;
				}
			}
		}

		if (rest != 0.0 && showFailureMessage && isControlledByMe)
		{
			if (amount > 0.0) UIStatusBar.ShowLocalizedError("insufficientCargo", 3f);
			else UIStatusBar.ShowError(Localization.Format("notEnoughX", name), 3f);
		}
		return rest;
	}

	/// <summary>
	/// Add the resource (remove it if negative) and show the change above the entity.
	/// </summary>

	public void AdjustResourceNotify (string name, double amount, bool instantSync = false)
	{
		Inventory inv = inventory;
		if (inv == null) return;
		double done = amount - inv.AdjustResource(name, amount, instantSync);
		if (done != 0.0) AddHUDText(((done > 0.0) ? "+" : "") + Compound.GetResourceText(name, done, false, internalTemperature, true, false), 0f);
	}

	/// <summary>
	/// Resources the entity is made of; with 'includeParts', those of its installed parts too.
	/// </summary>

	public List<CompoundRecord> CalculateResourceCost (bool includeParts)
	{
		List<CompoundRecord> list = new List<CompoundRecord>();
		CraftingRequirement c = cr;
		if (c != null) AddResources(list, c.resources);

		if (includeParts)
		{
			VehicleAttachmentPoint[] aps = attachmentPoints;

			for (int i = 0; i < aps.Length; ++i)
			{
				VehiclePart part = aps[i].prefabPart;
				CraftingRequirement pc = (part != null) ? part.cr : null;
				if (pc != null) AddResources(list, pc.resources);
			}
		}
		return list;
	}

	static void AddResources (List<CompoundRecord> list, CompoundRecord[] res)
	{
		if (res == null) return;

		for (int i = 0; i < res.Length; ++i)
		{
			int b = 0;
			for (; b < list.size; ++b) if (list.buffer[b].name == res[i].name) break;
			if (b < list.size) list.buffer[b].value += res[i].value;
			else list.Add(res[i]);
		}
	}

	/// <summary>
	/// Resources that repairing the entity from nothing to full condition takes.
	/// </summary>

	public CompoundRecord[] CalculateRepairCost (bool includeParts) { return CalculateResourceCost(includeParts).ToArray(); }

	/// <summary>
	/// Mass of the entity with its parts and cargo, in tons.
	/// </summary>

	public float totalMass
	{
		get
		{
			double kg = baseMass;
			AddLoadMass(ref kg);
			return (float)(kg * 0.001);
		}
	}

	void AddLoadMass (ref double kg)
	{
		kg += mPartsMass;
		Inventory inv = inventory;
		if (inv != null) kg += inv.mass;
	}

	void AddLoadCenterOfMass (ref Vector3 com)
	{
		double total = baseMass;
		Vector3D sum = (Vector3D)com * total;
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehiclePart part = aps[i].functionalPart;
			if (part == null || part.massless || part.baseMass <= 0.0) continue;
			sum += (Vector3D)trans.InverseTransformPoint(part.worldCenterOfMass) * part.baseMass;
			total += part.baseMass;
		}
		if (total > 0.0) com = (Vector3)(sum / total);
	}

	#endregion
	#region Buffs and skills

	/// <summary>
	/// Put the buff on the entity for the duration (for good if 0), from the source (null for itself). A buff it already has
	/// from the same source lasts longer instead. Requests from other players go to the entity's owner.
	/// </summary>

	public void AddBuff (string name, float duration, ControllableEntity src)
	{
		ulong srcID = (src != null && src != this) ? src.uid : 0UL;
		long exp = (duration > 0f) ? TNManager.serverTime + (long)(duration * 1000f) : 0L;

		if (!isMine)
		{
			tno.Send("RequestBuff", owner, name, exp, srcID);
			return;
		}
		RequestBuff(name, exp, srcID);
	}

	[RFC] protected void RequestBuff (string name, long exp, ulong srcID)
	{
		Buff b = FindBuff(name, srcID);

		if (b != null)
		{
			if (b.expiration == 0L || exp == 0L) b.expiration = 0L;
			else if (exp > b.expiration) b.expiration = exp;
		}
		else
		{
			b = Buff.Create(name);
			if (b == null) return;
			b.expiration = exp;
			buffs.Add(b);
			b.Start(this, srcID);
		}
		SyncBuffs();
	}

	/// <summary>
	/// Take the buff off the entity: the one from the source, or, if no source is given, any.
	/// </summary>

	public void RemoveBuff (string name, ControllableEntity src)
	{
		ulong srcID = (src != null && src != this) ? src.uid : 0UL;

		if (!isMine)
		{
			tno.Send("RequestRemoveBuff", owner, name, srcID, src == null);
			return;
		}
		RequestRemoveBuff(name, srcID, src == null);
	}

	[RFC] protected void RequestRemoveBuff (string name, ulong srcID, bool anySource)
	{
		for (int i = buffs.size; i > 0; )
		{
			Buff b = buffs.buffer[--i];

			if (b.name == name && (anySource || GetSourceID(b) == srcID))
			{
				buffs.RemoveAt(i);
				b.OnDestroy();
			}
		}
		SyncBuffs();
	}

	ulong GetSourceID (Buff b)
	{
		ControllableEntity src = b.source;
		return (src != null && src != this) ? src.uid : 0UL;
	}

	Buff FindBuff (string name, ulong srcID)
	{
		for (int i = 0; i < buffs.size; ++i)
		{
			Buff b = buffs.buffer[i];
			if (b.name == name && GetSourceID(b) == srcID) return b;
		}
		return null;
	}

	/// <summary>
	/// Buff with the name, if the entity has it.
	/// </summary>

	public Buff GetBuff (string name)
	{
		for (int i = 0; i < buffs.size; ++i) if (buffs.buffer[i].name == name) return buffs.buffer[i];
		return null;
	}

	/// <summary>
	/// Buff of the type, if the entity has one.
	/// </summary>

	public T GetBuff<T> () where T : Buff
	{
		for (int i = 0; i < buffs.size; ++i) { T b = buffs.buffer[i] as T; if (b != null) return b; }
		return null;
	}

	/// <summary>
	/// Tell the others which buffs the entity has.
	/// </summary>

	void SyncBuffs ()
	{
		if (tno == null || !tno.canSend) return;
		List<Buff.CD> list = new List<Buff.CD>();

		for (int i = 0; i < buffs.size; ++i)
		{
			Buff b = buffs.buffer[i];
			list.Add(new Buff.CD { name = b.name, expiration = b.expiration, source = GetSourceID(b) });
		}
		tno.Send("SetBuffs", Target.OthersSaved, list);
	}

	[RFC] protected void SetBuffs (List<Buff.CD> list)
	{
		for (int i = buffs.size; i > 0; )
		{
			Buff b = buffs.buffer[--i];
			bool keep = false;
			for (int c = 0; c < list.size && !keep; ++c) keep = (list.buffer[c].name == b.name && list.buffer[c].source == GetSourceID(b));

			if (!keep)
			{
				buffs.RemoveAt(i);
				b.OnDestroy();
			}
		}

		for (int i = 0; i < list.size; ++i)
		{
			Buff.CD cd = list.buffer[i];
			Buff b = FindBuff(cd.name, cd.source);

			if (b == null)
			{
				b = Buff.Create(cd.name);
				if (b == null) continue;
				buffs.Add(b);
				b.Start(this, cd.source);
			}
			b.expiration = cd.expiration;
		}
	}

	/// <summary>
	/// The buffs act, and those whose time is up end (on the owner, who tells the others).
	/// </summary>

	void UpdateBuffs (float delta)
	{
		long now = TNManager.serverTime;
		bool changed = false;

		for (int i = buffs.size; i > 0; )
		{
			Buff b = buffs.buffer[--i];

			if (isMine && b.expiration != 0L && b.expiration < now)
			{
				buffs.RemoveAt(i);
				b.OnDestroy();
				changed = true;
			}
			else b.Update(delta);
		}
		if (changed) SyncBuffs();
	}

	/// <summary>
	/// Attach the effect prefab to the entity, for the duration (until removed if negative).
	/// </summary>

	public void AddEffect (string effectName, float duration)
	{
		GameObject go;

		if (!mEffects.TryGetValue(effectName, out go) || go == null)
		{
			go = UnityTools.InstantiateChild(gameObject, effectName);
			if (go == null) return;
			mEffects[effectName] = go;
		}
		if (duration >= 0f) RemoveEffect(effectName, duration);
	}

	/// <summary>
	/// Remove the effect after the delay: one that dies down (DelayedDestroySelf) then fades out its particles and lights.
	/// </summary>

	public void RemoveEffect (string effectName, float delay)
	{
		GameObject go;

		if (mEffects.TryGetValue(effectName, out go))
		{
			mEffects.Remove(effectName);
			DelayedDestroySelf dds = (go != null) ? go.GetComponent<DelayedDestroySelf>() : null;
			if (dds != null) dds.Activate(delay, dds.duration);
			else if (go != null) Destroy(go, delay);
		}
	}

	/// <summary>
	/// Skill with the name, if the entity has it.
	/// </summary>

	public Skill GetSkill (string name)
	{
		for (int i = 0; i < skills.size; ++i) if (skills.buffer[i].name == name) return skills.buffer[i];
		return null;
	}

	/// <summary>
	/// Skill of the type, if the entity has one.
	/// </summary>

	public T GetSkill<T> () where T : Skill
	{
		for (int i = 0; i < skills.size; ++i) { T s = skills.buffer[i] as T; if (s != null) return s; }
		return null;
	}

	/// <summary>
	/// Whether the entity has a skill of the type and it is active.
	/// </summary>

	public bool IsSkillActive<T> () where T : Skill { T s = GetSkill<T>(); return s != null && s.isActive; }

	/// <summary>
	/// The parts changed: their skills, buffs, cargo space, mass and balance are taken again, and the stats worked out.
	/// </summary>

	void OnAttachmentsChanged ()
	{
		mAttachmentsChanged = false;
		VehicleAttachmentPoint[] aps = attachmentPoints;
		List<string> skillNames = new List<string>();
		List<string> buffNames = new List<string>();
		double mass = 0.0, volume = 0.0;
		int compartments = 0;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehiclePart part = aps[i].functionalPart;
			if (part == null) continue;
			if (!part.massless) mass += part.baseMass;
			volume += part.volume;
			compartments += part.compartments;
			if (part.skills != null) for (int b = 0; b < part.skills.Length; ++b) skillNames.Add(part.skills[b], true);
			if (part.buffs != null) for (int b = 0; b < part.buffs.Length; ++b) buffNames.Add(part.buffs[b], true);
		}

		mPartsMass = mass;
		Inventory inv = inventory;

		if (inv != null)
		{
			inv.extraVolume = volume;
			inv.extraCompartments = compartments;
		}

		for (int i = skills.size; i > 0; )
		{
			Skill s = skills.buffer[--i];

			if (!skillNames.Contains(s.name))
			{
				ActiveSkill a = s as ActiveSkill;
				if (a != null && a.isActive) a.Deactivate();
				skills.RemoveAt(i);
			}
		}

		for (int i = 0; i < skillNames.size; ++i)
		{
			if (GetSkill(skillNames.buffer[i]) != null) continue;
			Skill s = Skill.Create(skillNames.buffer[i]);
			if (s == null) continue;
			skills.Add(s);
			s.Start(this);
		}

		if (isMine)
		{
			for (int i = 0; i < mPartBuffs.size; ++i)
				if (!buffNames.Contains(mPartBuffs.buffer[i])) RemoveBuff(mPartBuffs.buffer[i], this);

			for (int i = 0; i < buffNames.size; ++i)
				if (FindBuff(buffNames.buffer[i], 0UL) == null) AddBuff(buffNames.buffer[i], 0f, this);
		}
		mPartBuffs = buffNames;

		// The entity's resistances are those of its armor
		DamageResistance res = dr;

		if (res != null)
		{
			res.Clear();

			for (int i = 0; i < aps.Length; ++i)
			{
				VehicleArmor armor = aps[i].functionalPart as VehicleArmor;
				if (armor != null && armor.dr != res) res.Append(armor.dr, 1f);
			}
		}

		UpdateStats();
		for (int i = 0; i < aps.Length; ++i) if (aps[i].functionalPart != null) aps[i].functionalPart.AttachmentsChanged();
		MarkMassAsChanged();
		MarkCenterOfMassAsChanged();
	}

	#endregion
	#region Notices

	/// <summary>
	/// Play the sound where the entity is.
	/// </summary>

	public void PlaySound (AudioClip clip, float volume = 1f)
	{
		if (clip != null) GameTools.PlaySound(clip, volume, 1f, trans.position, false);
	}

	/// <summary>
	/// Play one of the sounds, chosen at random, where the entity is.
	/// </summary>

	public void PlaySound (AudioClip[] clips, float volume = 1f)
	{
		if (clips != null) GameTools.PlaySound(clips, volume, 1f, trans.position, false);
	}

	/// <summary>
	/// Say the text to everyone: it shows above the entity (localized if asked) and the voice clip plays.
	/// </summary>

	public void SayAll (string text, bool localize, string voice)
	{
		if (tno != null && tno.canSend) tno.Send("OnSay", Target.All, text, localize, voice);
		else OnSay(text, localize, voice);
	}

	[RFC] protected void OnSay (string text, bool localize, string voice)
	{
		AddHUDText(text, 5f, localize);
		if (!string.IsNullOrEmpty(voice)) GameVoice.Play(voice, this);
	}

	/// <summary>
	/// Move the entity to the scene position and rotation at once, stopping it.
	/// </summary>

	public void TeleportToLocal (Vector3 pos, Quaternion rot)
	{
		trans.position = pos;
		trans.rotation = rot;

		if (rb != null)
		{
			mRb.position = pos;
			mRb.rotation = rot;
			mRb.velocity = Vector3.zero;
			mRb.angularVelocity = Vector3.zero;
		}
	}

	/// <summary>
	/// Append the entity's details to its tooltip: its faction and hull, its shields and power, and its mass (a wreck's while
	/// a wreck is examined).
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		base.AppendTooltipText(sb);
		Vector3D shield = GetShieldHP(false);

		if (shield.z > 0.0)
		{
			sb.EndLine();
			sb.AppendStatMinMaxPercent("(S)", shield.y, shield.z);
		}

		Vector3D power = currentPower;

		if (power.z > 0.0)
		{
			sb.EndLine();
			sb.AppendStatPower(power.y, power.z, power.x);
		}

		sb.EndLine();
		sb.Append(GameTools.HighlightText("(M) " + Compound.MassToString(examiningWreck ? wreckMass : totalMass * 1000.0, Compound.State.Solid)));
	}

	/// <summary>
	/// Whether the entity can be repaired now: it is damaged and not fighting.
	/// </summary>

	public virtual bool canCurrentlyRepair { get { return !isInCombat && condition < 1f; } }

	/// <summary>
	/// Whether the entity can build now: it works and is not fighting.
	/// </summary>

	public virtual bool canCurrentlyBuild { get { return isActive && !isInCombat; } }

	#endregion

	void OnHitTrigger (Collider mine, Collider other, bool enter) { if (onTrigger != null) onTrigger(mine, other, enter); }

	/// <summary>
	/// Each frame: changed parts and stats are taken into account, the power flows, the parts and the buffs act.
	/// </summary>

	void UpdatePartsAndBuffs (float delta)
	{
		if (mAttachmentsChanged) OnAttachmentsChanged();
		else if (mStatsChanged) UpdateStats();
		if (isDestroyed) return;

		UpdatePower(delta);
		VehicleAttachmentPoint[] aps = attachmentPoints;

		for (int i = 0; i < aps.Length; ++i)
		{
			VehicleAttachmentPoint ap = aps[i];
			VehiclePart part = ap.functionalPart;
			if (part == null) continue;
			part.isActive = (!ap.disabledByTech || GameOptions.creativeMode) && (part.activeState == VehiclePart.ActiveState.Always || part.GetActiveState(this, ap));
			part.OnUpdate(this, delta, part.isActivePoweredAndFunctional);
		}

		for (int i = 0; i < skills.size; ++i) skills.buffer[i].Update(delta);
		UpdateBuffs(delta);
	}

	/// <summary>
	/// Remember the entity's own mass, centre of mass and size, install its parts, relay its trigger notifications, work out its stats
	/// and bring its parts up to date (their active state included) before the first physics step.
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

		VehicleAttachmentPoint[] aps = attachmentPoints;
		bool starter = Get<bool>("starter");
		for (int i = 0; i < aps.Length; ++i) aps[i].CreateStartingPart(starter);

		Drararix.TriggerListener tl = GetComponent<Drararix.TriggerListener>();
		if (tl != null) tl.onHitCollider += OnHitTrigger;

		mJammed = SensorJammer.GetJammedStatus(this, 0);
		OnAttachmentsChanged();
		UpdatePartsAndBuffs(0f);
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
	/// The entity is gone: its buffs end, and the local player no longer has it.
	/// </summary>

	protected override void OnDestroy ()
	{
		if (mine == this) mine = null;
		if (playerTargetLock == this) playerTargetLock = null;
		for (int i = 0; i < buffs.size; ++i) buffs.buffer[i].OnDestroy();
		buffs.Clear();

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
		UpdatePartsAndBuffs(Time.deltaTime);
		if (mMassChanged) RecalculateMass();
		if (mCenterOfMassChanged) RecalculateCenterOfMass();
	}

	/// <summary>
	/// Work done about once a second: threats wear off as time passes, and with them the combat; jamming and radiation are checked,
	/// and the owner's entity regains hull and suffers the radiation.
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
		mJammed = SensorJammer.GetJammedStatus(this, 0);
		UpdateRadiation();
		if (!isMine || isDestroyed) return;

		double regen = finalBaseHP * moddedRegenAmount * delta;
		if (regen > 0.0 && (cr != null ? cr.isRepairing : condition < 1f)) ApplyDamage(regen, DamageResistance.DamageType.Healing, this);

		double rad = CalculateRadiationDamage() * delta;
		if (rad > 0.0) ApplyDamage(rad, DamageResistance.DamageType.Radiation);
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

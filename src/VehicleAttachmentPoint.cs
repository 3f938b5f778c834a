using UnityEngine;
using TNet;

/// <summary>
/// Attachment point that allows specific vehicle attachments to be attached when its parent object gets instantiated.
/// </summary>

public class VehicleAttachmentPoint : TNBehaviour
{
	public enum InstallMethod
	{
		Normal,
		Invisible,
		Integrated,
		NoCollider,
	}

	public enum Control
	{
		OtherPlayer,
		MyInput,
		MyAI,
	}

	static System.Collections.Generic.List<FactionObjectRenderer> mTemp = new System.Collections.Generic.List<FactionObjectRenderer>();

	[DoNotObfuscate]
	[Tooltip("Each of the vehicle's attachment point needs to have a unique identifier")]
	public string uniqueID;

	[Tooltip("Key used to localize this part's name when displaying it on the HUD")]
	public string localizationKey = "IComponent";

	[Tooltip("Technology required in order to unlock this attachment point")]
	public string techName;

	[Tooltip("Name of the prefab that will be spawned when the vehicle is first instantiated")]
	[UnityEngine.Serialization.FormerlySerializedAs("startingAttachment0")]
	public GameObject defaultAttachment0;

	[HideInInspector]
	[Tooltip("Prefab that will be spawned when the vehicle is first instantiated")]
	[UnityEngine.Serialization.FormerlySerializedAs("startingAttachment1")]
	public string defaultAttachment1;

	[Tooltip("Name of the prefab that will be added if the vehicle has the 'starter' flag on it")]
	public GameObject starterAttachment0;

	[HideInInspector]
	[Tooltip("Name of the prefab that will be added if the vehicle has the 'starter' flag on it")]
	public string starterAttachment1;

	[Tooltip("Optional alternative parent root object where the part will be instantiated. By default, this object's transform will be used instead.")]
	public Transform parentRoot;

	[Tooltip("Certain attachment points can be moved (for example: shield generators)")]
	public UITweener moveTween;

	[Tooltip("Attachment point's maximum turning arc")]
	public float yawArc = 180f;

	[Tooltip("Minimum height above the average water level that the firing point or center of the turret needs to be in order for the turret to work")]
	public float minActiveHeight = 0f;

	[Tooltip("Root objects under which all colliders will be positioned. If the AP is enlarged, be sure to also enlarge this object.")]
	public Transform colliderRoot;

	[Tooltip("Collider used by this attachment point that gets enabled when the part requires one")]
	public GameObject colliderObject;

	[Tooltip("Trigger used by this attachment point that gets enabled when the part requires one")]
	public GameObject triggerObject;

	[Tooltip("Aim target script associated with this attachment point. It will need to be enabled for most parts and disabled for certain ones.")]
	public VehicleAimTarget aimTarget;

	[System.NonSerialized] public GameObject temporaryColliderRoot;

	[Tooltip("Whether this is an external attachment and should show up on the vehicle's HUD as a toggle")]
	[UnityEngine.Serialization.FormerlySerializedAs("toggleable")]
	public bool isExternal = false;

	[Tooltip("Upgradeable attachment points count toward total item level")]
	public bool isUpgradeable = true;

	protected int mPlayerID = -2; // We don't want first setting to play a sound effect
	protected bool mIsValid = true;
	protected DataNode mData = new DataNode();
	protected Transform mTrans;
	protected Player mPlayer = null;
	protected GameObject mInstGO = null;
	protected VehiclePart mFuncPart = null;
	protected VehiclePart mItemPart = null;
	protected InventoryItem mItem = null;
	protected InventoryItem mReplacement = null;
	protected ControllableEntity mVehicle = null;
	protected float mNextActivation = 0f;
	protected bool mAlternatePos = false;
	bool mSettingData = false;

	[System.NonSerialized] int mDisabledByTech = 0;
	[System.NonSerialized] int mLastHash = 0;

	public bool disabledByTech
	{
		get
		{
			if (mDisabledByTech == 0) mDisabledByTech = isUnlockedPart ? 2 : 1;
			return mDisabledByTech == 1;
		}
	}

	[Tooltip("What part installation method to use")]
	public InstallMethod installMethod = InstallMethod.Normal;

	[Tooltip("For integrated parts, reference a prefab that will be used to preview this attachment point")]
	public string previewPrefab;

	[Tooltip("List of filters used to filter possible attachments")]
	public System.Collections.Generic.List<string> requiredFilter0;

	[Tooltip("List of filters used to filter possible attachments")]
	public System.Collections.Generic.List<string> requiredFilter1;

	[Tooltip("List of filters used to filter possible attachments")]
	public System.Collections.Generic.List<string> requiredFilter2;

	[Tooltip("List of all the filters that mark the attachment as unsuitable")]
	public System.Collections.Generic.List<string> excludeFilters;

	public TNObject.OnDataChanged onDataChanged;

	/// <summary>
	/// By default the attachment points will have a collider added to it if it's external, preventing that behavior.
	/// </summary>

	public bool addCollider { get { return isExternal && installMethod == InstallMethod.Normal; } }

	/// <summary>
	/// Whether this attachment point is integrated -- built directly into the vehicle rather than an add-on.
	/// </summary>

	public bool isIntegrated { get { return installMethod == InstallMethod.Integrated; } }

	/// <summary>
	/// Returns whether the attachment point has been unlocked.
	/// </summary>

	public bool isUnlocked
	{
		get
		{
			if (GameOptions.creativeMode) return true;
			if (TNManager.GetServerData<bool>("tutorial")) return true;
			var fac = (entity != null) ? mVehicle.baseFaction : GameFaction.mine;
			if (fac != null && !fac.isPlayerFaction) return true;
			if (string.IsNullOrEmpty(techName)) return true;
			if (!mVehicle) return false;
			return (fac != null) && fac.HasTech(techName);
		}
	}

	/// <summary>
	/// Returns whether the attachment point has been unlocked.
	/// </summary>

	public bool isUnlockedPart
	{
		get
		{
			if (GameOptions.creativeMode) return true;
			if (TNManager.GetServerData<bool>("tutorial")) return true;
			var fac = (entity != null) ? mVehicle.baseFaction : GameFaction.mine;
			if (fac != null && !fac.isPlayerFaction) return true;

			var part = item;
			if (part != null && part.GetRequiredTech(fac) != null) return false;

			if (string.IsNullOrEmpty(techName)) return true;
			if (!mVehicle) return false;
			return (fac != null) && fac.HasTech(techName);
		}
	}

	/// <summary>
	/// Returns the technology required to unlock this attachment point, if any.
	/// </summary>

	public Technology requiredTech
	{
		get
		{
			if (GameOptions.creativeMode) return null;
			if (TNManager.GetServerData<bool>("tutorial")) return null;
			var fac = (entity != null) ? mVehicle.baseFaction : GameFaction.mine;
			if (fac != null && !fac.isPlayerFaction) return null;

			var part = item;
			if (part != null)
			{
				var tech = part.GetRequiredTech(fac);
				if (tech != null) return tech;
			}

			if (string.IsNullOrEmpty(techName)) return null;
			if (!mVehicle) return Technology.Get(techName, false);
			return (fac == null || !fac.HasTech(techName)) ? Technology.Get(techName, false) : null;
		}
	}

	/// <summary>
	/// Get the currently equipped part.
	/// </summary>

	public InventoryItem item
	{
		get
		{
			if (mReplacement != null) return mReplacement;

			if (isIntegrated && mItem == null && !string.IsNullOrEmpty(previewPrefab))
			{
				mItem = new InventoryItem(previewPrefab);
				mLastHash = mItem != null ? mItem.CalculateHash() : 0;
			}
			return mItem;
		}
		set
		{
			if (!tno.canSend) return;
			if (CC()) return;
			ControllableEntity veh = entity;
			if (veh == null) return;

			if (veh.isMine) RequestSetItem(value);
			else
			{
				if (isIntegrated) mReplacement = null;
				else mItem = null;
				mLastHash = item != null ? item.CalculateHash() : 0;
				tno.Send("RequestSetItem/" + uniqueID, veh.owner, value);
			}
		}
	}

	/// <summary>
	/// Whether the alternate position should be used.
	/// </summary>

	public bool alternatePos
	{
		get
		{
			return mAlternatePos;
		}
		set
		{
			if (mAlternatePos != value) Set("altP", value);
		}
	}

	[RFC("uniqueID")]
	protected void SetKey (KeyBinding kb) { }

	/// <summary>
	/// Whether this attachment point's part can be toggled.
	/// </summary>

	[DoNotObfuscate]
	public bool canBeToggled
	{
		get
		{
			if (disabledByTech && !GameOptions.creativeMode) return false;
			if (mFuncPart == null) return false;
			if (mFuncPart.activeState != VehiclePart.ActiveState.Off) return true;
			var hb = mFuncPart as HangarBay;
			if (hb != null && hb.storedVehicle != null) return true;
			return false;
		}
	}

	/// <summary>
	/// The entity this attachment point is attached to. It can return null if player just spawned.
	/// </summary>

	public ControllableEntity entity
	{
		get
		{
			if (mVehicle == null) mVehicle = GetComponentInParent<ControllableEntity>();
			return mVehicle;
		}
	}

	/// <summary>
	/// If it's a non-zero value, then this attachment has been bound to a specific player.
	/// </summary>

	public Player explicitControlPlayer { get { return mPlayer; } }

	/// <summary>
	/// The player who's in control of this attachment. It will return the explicit player if one was specified.
	/// If only one eligible player is occupying the vehicle, that player will be returned, otherwise null will be returned.
	/// </summary>

	public Player player
	{
		get
		{
			if (!mIsValid) return null;

			var veh = entity;
			if (veh == null) return null;

			if (functionalPart != null && mFuncPart.activeState == VehiclePart.ActiveState.Off)
				return veh.mainPlayer;

			if (mPlayer != null)
			{
				if (!veh.players.Contains(mPlayer))
				{
					if (tno.isMine)
					{
						mNextActivation = Time.time + 1f;
						OnSetPlayer(0);
						tno.Send("OnSetPlayer/" + uniqueID, Target.AllSaved, 0);
					}
					return null;
				}
				return mPlayer;
			}

			if (veh != null)
			{
				if (mPlayerID == -1) return veh.mainPlayer;
				if (mFuncPart != null && mPlayerID == -2 && mFuncPart.onByDefault) return veh.mainPlayer;
			}
			return null;
		}
		set
		{
			if (CC()) return;
			if (mNextActivation > Time.time) return;
			if (!tno.canSend) return;

			if (functionalPart == null || mFuncPart.activeState == VehiclePart.ActiveState.Off) value = null;

			if (player != value)
			{
				mNextActivation = Time.time + 1f;
				int id;
				if (entity != null && value == entity.mainPlayer) id = (mFuncPart != null && mFuncPart.onByDefault) ? -2 : -1;
				else if (value == null || entity == null) id = 0;
				else id = value.id;
				OnSetPlayer(id);
				tno.Send("OnSetPlayer/" + uniqueID, Target.AllSaved, id);
			}
		}
	}

	/// <summary>
	/// Localized name of this turret.
	/// </summary>

	public string localizedName { get { return Localization.Get(string.IsNullOrEmpty(localizationKey) ? uniqueID : localizationKey, false); } }

	/// <summary>
	/// Storage of custom parameters.
	/// </summary>

	public DataNode dataNode { get { return mData; } }

	/// <summary>
	/// Whether this vehicle part is currently active.
	/// </summary>

	public bool isActive
	{
		get
		{
			return (mIsValid && (!disabledByTech || GameOptions.creativeMode) && functionalPart != null && functionalPart.isActive);
		}
	}

	/// <summary>
	/// Whether the attachment is active, powered, and functional.
	/// </summary>

	public bool isActivePoweredAndFunctional { get { return (!disabledByTech || GameOptions.creativeMode) && functionalPart != null && mFuncPart.isActivePoweredAndFunctional; } }

	/// <summary>
	/// Whether this attachment is owned by us, either by explicitly specifying our player ID, or when it's unspecified and we are the main player.
	/// </summary>

	public bool isMine
	{
		get
		{
			if (!mIsValid) return false;
			Player pl = player;
			if (pl != null) return pl == TNManager.player;
			ControllableEntity veh = entity;
			return (veh != null) && veh.isMine;
		}
	}

	/// <summary>
	/// Who's in control of this part.
	/// </summary>

	public Control controlSource
	{
		get
		{
			if (!mIsValid) return Control.OtherPlayer;
			ControllableEntity veh = entity;
			if (veh == null) return Control.OtherPlayer;

			Player pl = player;
			if (pl != null)
			{
				if (pl != TNManager.player) return Control.OtherPlayer;
				if (veh.IsSkillActive<SkillCombatAI>()) return Control.MyAI;
				return Control.MyInput;
			}
			return veh.isMine ? Control.MyAI : Control.OtherPlayer;
		}
	}

	/// <summary>
	/// Temporary way of getting this part's owner ID. Does not work when things are not yet initialized.
	/// </summary>

	public int ownerID { get { Player owner = this.owner; return (owner != null) ? tno.ownerID : 0; } }

	/// <summary>
	/// The replication owner of this part.
	/// </summary>

	public Player owner
	{
		get
		{
			if (!mIsValid) return tno.owner;
			Player pl = player;
			if (pl != null) return pl;
			ControllableEntity veh = entity;
			if (veh != null) return veh.owner;
			return tno.owner;
		}
	}

	/// <summary>
	/// Get the functional part script associated with this attachment point.
	/// </summary>

	public VehiclePart functionalPart { get { return mFuncPart; } }

	/// <summary>
	/// Get the part script from the latest replacement item that was specified.
	/// It may be different from the functional part if it hasn't finished initializing.
	/// </summary>

	public VehiclePart itemPart { get { return mItemPart; } }

	/// <summary>
	/// Gets the functional component associated with this attachment point's replacement, if there is one.
	/// If there is no replacement, the default part is returned.
	/// </summary>

	public VehiclePart prefabPart
	{
		get
		{
			if (mItemPart != null) return mItemPart;
			if (mFuncPart != null) return mFuncPart;

			if (tno == null || tno.uid == 0)
			{
				if (defaultAttachment0 != null)
				{
					var vp = defaultAttachment0.GetComponent<VehiclePart>();
					if (vp != null) vp.isDefault = true;
					return vp;
				}
				else if (!string.IsNullOrEmpty(defaultAttachment1))
				{
					var pf = PrefabManager.Get(defaultAttachment1);
					if (pf != null && pf.prefab != null)
					{
						var vp = pf.prefab.GetComponent<VehiclePart>();
						if (vp != null) vp.isDefault = true;
						return vp;
					}
					return null;
				}
				else if (starterAttachment0 != null)
				{
					return starterAttachment0.GetComponent<VehiclePart>();
				}
				else if (!string.IsNullOrEmpty(starterAttachment1))
				{
					var pf = PrefabManager.Get(starterAttachment1);
					if (pf != null && pf.prefab != null) return pf.prefab.GetComponent<VehiclePart>();
					return null;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Whether the AP has any options available.
	/// </summary>

	public bool hasOptions { get { return functionalPart != null && functionalPart.hasOptions; } }

	/// <summary>
	/// Whether AP has a part spawned without needing player inventory on it.
	/// </summary>

	public bool hasDefaultPart
	{
		get
		{
			if (functionalPart == null) return false;
			if (mReplacement != null) return false;
			return functionalPart.isDefault;
		}
	}

	/// <summary>
	/// Whether the AP has a pre-built in part.
	/// </summary>

	public bool hasIntegratedPart { get { return isIntegrated && mReplacement == null; } }

	/// <summary>
	/// Whether upgrading this part affects item tier.
	/// </summary>

	[System.NonSerialized] byte mUpgradeable = 0;

	public bool upgradeable
	{
		get
		{
			if (isIntegrated) return false;
			if (mUpgradeable == 0) mUpgradeable = (isUpgradeable && uniqueID != "apT") ? (byte)1 : (byte)2;
			return mUpgradeable == 1;
		}
	}

	/// <summary>
	/// For testing filters.
	/// </summary>

	[ContextMenu("Check if upgradeable")]
	void CheckIfUpgradeable()
	{
		var cfg = Game.GetConfig("Loot");

		if (cfg != null)
		{
			for (int i = 0, b = cfg.children.size; i < b; ++i)
			{
				if (ContainsFilter(cfg.children.buffer[i].name))
				{
					Debug.Log("Upgradeable");
					return;
				}
			}
		}
		Debug.Log("Not upgradeable");
	}

	bool ContainsFilter (string s)
	{
		foreach (var f in requiredFilter0) if (f == s) return true;
		foreach (var f in requiredFilter1) if (f == s) return true;
		foreach (var f in requiredFilter2) if (f == s) return true;
		return false;
	}

	/// <summary>
	/// UID of the loot this attachment point belongs to, if any.
	/// </summary>

	public ulong lootUID { get { return (entity != null) ? entity.boundLootID : 0; } }

	/// <summary>
	/// Returns whether this attachment point supports mods of the specified type (e.g. "I-Component", "E-Thruster", "M-LR", etc).
	/// </summary>

	public bool IsOfType(string type)
	{
		if (requiredFilter0 != null)
		{
			for (int i = 0, b = requiredFilter0.Count; i < b; ++i) if (requiredFilter0[i] == type) return true;
		}
		if (requiredFilter1 != null)
		{
			for (int i = 0, b = requiredFilter1.Count; i < b; ++i) if (requiredFilter1[i] == type) return true;
		}
		if (requiredFilter2 != null)
		{
			for (int i = 0, b = requiredFilter2.Count; i < b; ++i) if (requiredFilter2[i] == type) return true;
		}
		return false;
	}

	[System.NonSerialized] int mHash = int.MinValue;

	/// <summary>
	/// Return the unique hash representing all filters.
	/// </summary>

	public int GetFilterHash ()
	{
		if (mHash == int.MinValue)
		{
			var sb = new System.Text.StringBuilder();

			if (requiredFilter0 != null)
			{
				for (int i = 0, b = requiredFilter0.Count; i < b; ++i) sb.Append(requiredFilter0[i]);
			}
			if (requiredFilter1 != null)
			{
				for (int i = 0, b = requiredFilter1.Count; i < b; ++i) sb.Append(requiredFilter1[i]);
			}
			if (requiredFilter2 != null)
			{
				for (int i = 0, b = requiredFilter2.Count; i < b; ++i) sb.Append(requiredFilter2[i]);
			}
			mHash = sb.ToString().GetHashCode();
		}
		return mHash;
	}

	/// <summary>
	/// Whether the specified prefab filter is acceptable to be equipped in this vehicle attachment point.
	/// </summary>

	public bool CanAttach (PrefabFilter filter)
	{
		if (filter == null) return false;
		return filter.ContainsFilter(requiredFilter0) && filter.ContainsFilter(requiredFilter1) && filter.ContainsFilter(requiredFilter2) &&
			(excludeFilters == null || excludeFilters.Count == 0 || !filter.ContainsFilter(excludeFilters));
	}

	/// <summary>
	/// Whether the specified item filter can be equipped in this attachment point.
	/// </summary>

	public bool CanAttach (string filter)
	{
		if (string.IsNullOrEmpty(filter)) return false;
		if (excludeFilters != null && excludeFilters.Contains(filter)) return false;
		if (requiredFilter0 != null && requiredFilter0.Contains(filter)) return true;
		if (requiredFilter1 != null && requiredFilter1.Contains(filter)) return true;
		if (requiredFilter2 != null && requiredFilter2.Contains(filter)) return true;
		return false;
	}

	/// <summary>
	/// Whether the specified item can be equipped in this attachment point.
	/// </summary>

	public bool CanAttach (InventoryItem item)
	{
		if (item == null || item.type != InventoryItem.Type.Object) return false;
		var prefab = item.prefab;
		if (prefab == null) return false;

		// Can only attach certain things to certain vehicles
		if (!CanAttach(prefab.filter)) return false;

		// Quest items can't go into vehicles
		if (item.isQuestItem) return false;

		// Bound items must have a matching ID
		if (item.bound && item.boundLootID != lootUID) if (!entity || !entity.isDrone) return false;

		// Player faction equipment should only be equipped onto player vehicles so enemy vehicles don't use it
		var itemFaction = GameFaction.Get(item.faction);

		if (itemFaction != null)
		{
			return (itemFaction == GameFaction.mine);
		}
		else if (item.type == InventoryItem.Type.Object)
		{
			Technology tech = item.GetRequiredTech(entity.baseFaction);
			if (tech != null && !GameOptions.creativeMode) return false;
		}
		return true;
	}

	/// <summary>
	/// Whether the specified prefab can be equipped in this attachment point.
	/// </summary>

	public bool CanAttach (PrefabManager.Prefab prefab)
	{
		if (prefab == null) return false;

		// Can only attach certain things to certain vehicles
		if (!CanAttach(prefab.filter)) return false;
		return true;
	}

	/// <summary>
	/// Calculate the player's boost.
	/// </summary>

	public float CalculatePlayerBoost()
	{
		if (mPlayer == null) return 1f;
		ControllableEntity veh = entity;
		if (veh == null) return 1f;

		List<Player> players = veh.players;
		if (players.size < 2 || players.buffer[0] == mPlayer)
			return 1.0f;

		int count = 0;

		for (int i = 0; i < veh.attachmentPoints.Length; ++i)
		{
			VehicleAttachmentPoint ap = veh.attachmentPoints[i];
			if (ap.mPlayer == mPlayer) ++count;
		}
		if (count == 0) return 1.0f;
		return 1f + 0.2f / count;
	}

	/// <summary>
	/// Cache the transform.
	/// </summary>

	protected override void Awake ()
	{
		base.Awake();
		mTrans = transform;
		if (string.IsNullOrEmpty(uniqueID)) uniqueID = name;
	}

	/// <summary>
	/// Ensure that all renderers on this object point to the correct rendering instance.
	/// </summary>

	protected void ValidateRenderers()
	{
		var veh = entity;

		if (veh != null)
		{
			LODInstance li = veh.lod;
			gameObject.GetComponentsInChildren(true, mTemp);

			foreach (var fr in mTemp)
			{
				fr.instance = li;
				fr.factionObject = veh;
				fr.enabled = true;
				fr.customBlock.enabled = true;
			}
		}
	}

	/// <summary>
	/// Create a starting part if needed.
	/// </summary>

	public void CreateStartingPart (bool isStarterVehicle = false)
	{
		var veh = entity;
		if (!veh) return;

		if (isIntegrated)
		{
			mFuncPart = GetComponentInChildren<VehiclePart>();

			if (mFuncPart != null)
			{
				mFuncPart.isDefault = true;
				installMethod = InstallMethod.Integrated;
				veh.MarkAttachmentsAsChanged();
				return;
			}
			else installMethod = InstallMethod.Normal;
		}

		if (mFuncPart != null)
		{
			if (isStarterVehicle && mItem != null) mItem.starter = true;
			return;
		}
		else if (defaultAttachment0 != null)
		{
			var go = (parentRoot != null) ? parentRoot.AddChild(defaultAttachment0) : gameObject.AddChild(defaultAttachment0);
			mFuncPart = go.GetComponent<VehiclePart>();
			mFuncPart.isDefault = true;
		}
		else if (!string.IsNullOrEmpty(defaultAttachment1))
		{
			var pf = PrefabManager.Get(defaultAttachment1);

			if (pf != null && pf.prefab != null)
			{
				var go = (parentRoot != null) ? parentRoot.AddChild(pf.prefab) : gameObject.AddChild(pf.prefab);

				if (go != null)
				{
					mFuncPart = go.GetComponent<VehiclePart>();
					mFuncPart.isDefault = true;
				}
			}
		}
		else if (isStarterVehicle)
		{
			if (starterAttachment0 != null)
			{
				var go = (parentRoot != null) ? parentRoot.AddChild(starterAttachment0) : gameObject.AddChild(starterAttachment0);
				mFuncPart = go.GetComponent<VehiclePart>();
			}
			else if (!string.IsNullOrEmpty(starterAttachment1))
			{
				var pf = PrefabManager.Get(starterAttachment1);

				if (pf != null && pf.prefab != null)
				{
					var go = (parentRoot != null) ? parentRoot.AddChild(pf.prefab) : gameObject.AddChild(pf.prefab);
					if (go != null) mFuncPart = go.GetComponent<VehiclePart>();
				}
			}
		}

		if (isStarterVehicle && mFuncPart != null)
		{
			var cr = mFuncPart.cr;
			if (cr != null) cr.starterItem = true;
		}

		ValidateRenderers();

		if (mFuncPart != null) mInstGO = mFuncPart.gameObject;
		if (isExternal) UpdateColliderState();

		if (mFuncPart != null)
		{
			if (CC()) return;

			mItem = new InventoryItem(mFuncPart.name);
			if (isStarterVehicle) mItem.starter = isStarterVehicle;
			veh.MarkAttachmentsAsChanged();
		}
		mLastHash = item != null ? item.CalculateHash() : 0;

		if (installMethod == InstallMethod.Invisible) DeleteRenderers();
	}

	/// <summary>
	/// Create a collider if needed.
	/// </summary>

	void UpdateColliderState()
	{
		var veh = entity;
		if (veh == null) return;

		if (colliderRoot == null) colliderRoot = veh.trans.Find("Colliders");
		if (colliderRoot == null) colliderRoot = veh.trans;

		if (colliderObject == null && triggerObject == null)
		{
			var go = DynamicRoot.Create(colliderRoot, "AP Colliders", mTrans.position, mTrans.rotation);

			if (go != null)
			{
				var apCol = go.GetComponent<VehicleAPColliders>();

				if (apCol != null)
				{
					colliderObject = apCol.colliderObject;
					triggerObject = apCol.triggerObject;
					aimTarget = apCol.aimTarget;
					apCol.aimTarget.ap = this;
				}
				else Debug.LogWarning("AP Colliders prefab is missing the VehicleAPColliders script");
			}
			else Debug.LogWarning("AP Colliders prefab is missing from the Resources", this);
		}

		if (mFuncPart != null)
		{
			if (aimTarget != null) aimTarget.enabled = mFuncPart.attackableByAI;

			var cols = GameTools.GetColliders(mFuncPart.gameObject, true);

			if (cols != null)
			{
				var veh2 = veh as Vehicle;
				if (veh2 != null) veh2.FinishSmoothTransforms();

				foreach (var col in cols)
				{
					// No need to grab shields
					if (col.isTrigger && col.CompareTag("Shield")) continue;

					if (temporaryColliderRoot == null)
					{
						if (colliderRoot != null)
						{
							temporaryColliderRoot = colliderRoot.gameObject.AddChild(name + " Colliders");
						}
						else break;
					}
					col.transform.parent = temporaryColliderRoot.transform;
				}
			}
		}

		var cType = addCollider && mFuncPart != null && installMethod != InstallMethod.Invisible ? mFuncPart.colliderType : VehiclePart.ColliderType.None;

		if (cType == VehiclePart.ColliderType.Collider)
		{
			if (temporaryColliderRoot != null)
			{
				temporaryColliderRoot.SetActive(true);
				if (colliderObject != null) colliderObject.SetActive(false);
			}
			else if (colliderObject != null)
			{
				colliderObject.SetActive(true);
			}
			if (triggerObject != null) triggerObject.SetActive(false);
		}
		else if (cType == VehiclePart.ColliderType.Trigger)
		{
			if (temporaryColliderRoot != null) temporaryColliderRoot.SetActive(false);
			if (colliderObject != null) colliderObject.SetActive(false);
			if (triggerObject != null) triggerObject.SetActive(true);
		}
		else
		{
			if (temporaryColliderRoot != null) temporaryColliderRoot.SetActive(false);
			if (colliderObject != null) colliderObject.SetActive(false);
			if (triggerObject != null) triggerObject.SetActive(false);
		}
	}

	/// <summary>
	/// Request a change in the equipped item.
	/// </summary>

	[RFC("uniqueID")]
	protected void RequestSetItem (InventoryItem item)
	{
		if (!isIntegrated)
		{
			mIsValid = false;

			if (mFuncPart != null)
			{
				mFuncPart.RemoveSentRFCs();
				tno.RemoveSavedRFC("OnSetPlayer/" + uniqueID);
			}
		}

		tno.Send("OnSetItem/" + uniqueID, Target.AllSaved, item);
		tno.Send("OnSetData/" + uniqueID, Target.AllSaved, mData);
		tno.Send("OnPartChanged/" + uniqueID, Target.All);
		if (item == null) tno.RemoveSavedRFC("OnSetItem/" + uniqueID);
	}

	[RFC("uniqueID")]
	protected void OnPartChanged ()
	{
		// We don't want first setting to play a sound in this case
		mPlayerID = -2;

		if (GameAudio.instance != null && !UILoadingScreen.isVisible) entity.PlaySound(GameAudio.instance.metalCreaks, 0.5f);
	}

	/// <summary>
	/// Remove all renderer components.
	/// </summary>

	void DeleteRenderers ()
	{
		var rens = GetComponentsInChildren<Renderer>(true);

		for (int i = 0, b = rens.Length; i < b; ++i)
		{
			var r = rens[i];

			if (r && !r.CompareTag("Shield"))
			{
				var lodO = r.GetComponent<LODObject>();
				if (lodO) Destroy(lodO);
				var fro = r.GetComponent<FactionObjectRenderer>();
				if (fro) Destroy(fro);
				Destroy(r);
			}
		}
	}

	/// <summary>
	/// Add or replace the specified attachment on this AP.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnSetItem (InventoryItem item)
	{
		if (item != null) item.CL(false);
		if (CC()) return;

		var veh = entity;

		if (isIntegrated)
		{
			mReplacement = item;
			mLastHash = this.item != null ? this.item.CalculateHash() : 0;
			mItemPart = (item != null && item.prefabGO) ? item.prefabGO.GetComponent<VehiclePart>() : null;

			if (veh != null)
			{
				veh.MarkAttachmentsAsChanged();
				var inv = veh.inventory;
				if (inv != null && inv.onChange != null) inv.onChange(null);
			}
			return;
		}
		else
		{
			if (item != null)
			{
				if (mInstGO)
				{
					mInstGO.transform.parent = null;
					UnityEngine.Object.Destroy(mInstGO);
					mInstGO = null;

					if (temporaryColliderRoot != null)
					{
						temporaryColliderRoot.transform.parent = null;
						UnityEngine.Object.Destroy(temporaryColliderRoot);
						temporaryColliderRoot = null;
					}
				}

				mItem = item;
				mLastHash = this.item != null ? this.item.CalculateHash() : 0;
				mInstGO = (parentRoot != null) ? UnityTools.InstantiateChild(parentRoot.gameObject, item.name) : UnityTools.InstantiateChild(gameObject, item.name);
				mItemPart = (mInstGO != null) ? mInstGO.GetComponent<VehiclePart>() : null;
				mFuncPart = mItemPart;
				tno.rebuildMethodList = true;

				if (item != null && item.starter && mItemPart != null)
				{
					var cr = mItemPart.GetComponent<CraftingRequirement>();
					if (cr != null) cr.starterItem = true;
				}

				if (installMethod != InstallMethod.Invisible)
				{
					ValidateRenderers();
				}
				else
				{
					DeleteRenderers();
				}
			}
			else
			{
				if (mInstGO)
				{
					mInstGO.transform.parent = null;
					UnityEngine.Object.Destroy(mInstGO);
					mInstGO = null;

					if (temporaryColliderRoot != null)
					{
						temporaryColliderRoot.transform.parent = null;
						UnityEngine.Object.Destroy(temporaryColliderRoot);
						temporaryColliderRoot = null;
					}
				}
				mItem = null;
				mItemPart = null;
				mFuncPart = mItemPart;
				mLastHash = this.item != null ? this.item.CalculateHash() : 0;
				tno.rebuildMethodList = true;

				CreateStartingPart(false);
			}
		}

		mIsValid = true;
		mDisabledByTech = 0;

		if (veh != null)
		{
			if (isExternal) UpdateColliderState();
			veh.MarkAttachmentsAsChanged();
			var inv = veh.inventory;
			if (inv != null && inv.onChange != null) inv.onChange(null);
		}
	}

	/// <summary>
	/// When the player changes a part's activation state, let everyone else know.
	/// </summary>

	[RFC("uniqueID"), IgnoredByTNet]
	protected void OnSetPlayer (int playerID)
	{
		if (mPlayerID != playerID)
		{
			mPlayerID = playerID;
			var veh = entity;

			if (mPlayerID == 0 || mPlayerID == -1 || mPlayerID == -2 || veh == null) mPlayer = null;
			else mPlayer = TNManager.GetPlayer(mPlayerID);

			if (!UILoadingScreen.isVisible && veh != null && veh.containsMe && GameAudio.instance != null)
			{
				if (functionalPart != null && functionalPart.activeState == VehiclePart.ActiveState.Toggle)
					veh.PlaySound(mPlayer != null ? GameAudio.instance.activate : GameAudio.instance.deactivate, 0.5f);
			}

			if (mFuncPart != null) mFuncPart.OnSetPlayer(mPlayer);
		}
	}

	public T Get<T> (string name) { return mData != null ? mData.GetChild<T>(name) : default(T); }
	public T Get<T> (string name, T defVal) { return mData != null ? mData.GetChild<T>(name, defVal) : defVal; }

	/// <summary>
	/// Set a vehicle attachment power setting.
	/// </summary>

	public void Set (string name, object val)
	{
		ControllableEntity veh = entity;
		if (veh == null) return;

		if (veh.isMine)
		{
			OnSet(name, val);
		}
		else
		{
			tno.Send("OnSet/" + uniqueID, veh.ownerID, name, val);
		}
	}

	/// <summary>
	/// Adjust this attachment point's power settings.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnSet (string name, object val)
	{
		mData.SetHierarchy(name, val);
		OnSetData(mData);
		tno.Send("OnSetData/" + uniqueID, Target.OthersSaved, mData);
	}

	/// <summary>
	/// Receive new data that may have changed.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnSetData (DataNode data)
	{
		if (!mSettingData && data != null)
		{
			mSettingData = true;
			mData = data;

			if (moveTween != null)
			{
				bool val = Get<bool>("altP");

				if (mAlternatePos != val)
				{
					mAlternatePos = val;

					if (tno.canSend && !UILoadingScreen.isVisible)
					{
						if (val) moveTween.PlayForward();
						else moveTween.PlayReverse();
					}
					else moveTween.Sample(val ? 1f : 0f, true);
				}
			}

			if (mFuncPart != null) mFuncPart.OnSetData(data);
			if (onDataChanged != null) onDataChanged(data);
			mSettingData = false;
		}
	}

	/// <summary>
	/// Show an informative tooltip.
	/// </summary>

	public void OnTooltip(bool show)
	{
		if (!show)
		{
			UIGameTooltip.Hide();
			return;
		}

		var it = item;
		var fp = functionalPart;

		if (fp != null)
		{
			string title = (it != null) ? it.tooltipTitle : fp.tooltipTitle;
			var sb = new System.Text.StringBuilder();

			if (hasIntegratedPart)
			{
				sb.Append("[i]");
				GameTools.AppendLocalized(sb, "integratedpart");
				sb.Append("[/i]");
			}

			fp.FillTooltipText(sb, (it != null) ? it.modifiers : default(StatModifiers));

			var hb = fp as HangarBay;
			if (hb != null && hb.storedVehicle != null)
			{
				sb.Append("\n\n");
				sb.Append(GameTools.HighlightText(hb.storedVehicle.tooltipTitle));
				sb.Append("\n");
				hb.storedVehicle.AppendTooltipText(sb);
			}

			if (hasOptions)
			{
				sb.Append("\n\n[i]");
				GameTools.AppendLocalized(sb, "hasPropertiesInfo");
				sb.Append("[/i]");
			}

			UIGameTooltip.Show(null, Color.white, title, null, sb.ToString());
		}
		else
		{
			var tech = requiredTech;
			var sb = new System.Text.StringBuilder();

			if (tech != null)
			{
				sb.EndLine();
				sb.EndLine();

				sb.Append("[i][c][ff9900]");
				if (!string.IsNullOrEmpty(tech.vehicleReq)) GameTools.AppendLocalizedFormat(sb, "MissingTechInfo", Localization.Get(tech.vehicleReq), InventoryItem.GetQualityString(tech.itemTier));
				else if (!string.IsNullOrEmpty(tech.itemReq)) GameTools.AppendLocalizedFormat(sb, "MissingTechInfo", Localization.Get(tech.itemReq), InventoryItem.GetQualityString(tech.itemTier));
				else GameTools.AppendLocalizedFormat(sb, "MissingTech", tech.localizedName);
				sb.Append("[-][/c][/i]");
				UIGameTooltip.Show(null, Color.white, localizedName.ToUpper(), null, sb.ToString());
			}
			else
			{
				UIGameTooltip.Show(null, Color.white, localizedName.ToUpper(), null, "[i]" + Localization.Get("NoPart") + "[/i]");
			}
		}
	}

	/// <summary>
	/// Invoke the attachment point's context menu, if it has one.
	/// </summary>

	public void OnClick ()
	{
		var fp = functionalPart;
		if (fp != null) fp.OnClick();
	}

	/// <summary>
	/// Install the specified item, removing it from the inventory.
	/// </summary>

	public void Install (InventoryItem item, Inventory inventory)
	{
		if (inventory != null && inventory.tno.canSend && inventory.RemoveItem(item))
		{
			if (entity is OutpostTurret && item.prefabGO != null)
			{
				VehicleWeaponTurret vwt = item.prefabGO.GetComponent<VehicleWeaponTurret>();
				if (vwt != null) Game.UnlockAchievement("ac31");
			}

			inventory.PutOnCooldown();

			if (entity.isMine)
			{
				OnInstall(item, inventory.tno.channelID, inventory.tno.uid);
			}
			else
			{
				tno.Send("OnInstall/" + uniqueID, entity.owner, item,
					inventory.tno.channelID, inventory.tno.uid);
			}
		}
	}

	/// <summary>
	/// Replace the inventory item, putting the old part back into the inventory.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnInstall(InventoryItem replacement, int channelID, uint otherID)
	{
		TNet.TNObject other = TNet.TNObject.Find(channelID, otherID);
		if (other == null) return;
		Inventory inv = other.GetComponent<Inventory>();
		if (inv == null) return;

		// Add the now-removed item back into inventory
		InventoryItem removed = hasDefaultPart ? null : item;
		item = replacement;
		if (removed != null) inv.AddItem(removed, null, true, false);
		inv.PutOnCooldown();
	}

	/// <summary>
	/// Swap part holders.
	/// </summary>

	public void Swap(VehicleAttachmentPoint other)
	{
		if (other != null && other.tno.canSend)
		{
			if (CC() || other.CC()) return;

			var inv = entity.inventory;
			if (inv != null) inv.PutOnCooldown();

			if (entity.isMine)
			{
				OnSwap(other.tno.channelID, other.tno.uid, other.uniqueID);
			}
			else
			{
				mItem = null;
				mReplacement = null;
				other.mItem = null;
				other.mReplacement = null;
				mLastHash = 0;
				other.mLastHash = 0;

				tno.Send("OnSwap/" + uniqueID, entity.owner, other.tno.channelID, other.tno.uid, other.uniqueID);
			}
		}
	}

	/// <summary>
	/// Perform the swap.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnSwap (int channelID, uint otherID, string sid)
	{
		if (CC()) return;
		TNet.TNObject to = TNet.TNObject.Find(channelID, otherID);
		if (to == null) return;
		ControllableEntity other = to.GetComponent<ControllableEntity>();
		if (other == null) return;
		VehicleAttachmentPoint ap = other.GetAttachmentPoint(sid);
		if (ap == null || ap.CC()) return;

		// Swap the part holders
		InventoryItem rto = ap.hasDefaultPart ? null : ap.item;
		ap.item = hasDefaultPart ? null : item;
		item = rto;

		// Cooldown triggered on both ends
		var inv = other.inventory;
		if (inv != null) inv.PutOnCooldown();
	}

	/// <summary>
	/// Whether the specified item has been edited.
	/// </summary>

	bool CC()
	{
		var it = item;

		if (it != null)
		{
			if (it.CL(true)) return true;
		}

		if (mLastHash != (it != null ? it.CalculateHash() : 0) &&
			Game.MAC(TNManager.playerName + " has edited their vehicle's inventory in memory"))
		{
			mLastHash = (it != null ? it.CalculateHash() : 0);
			return false;
		}
		return false;
	}
}

using Drararix;
using System.Text;
using UnityEngine;
using UnityEngine.Serialization;
using TNet;

/// <summary>
/// Script used to affect inventory items that are thrown around the world.
/// </summary>

[RequireComponent(typeof(AffectedByFloatingOrigin))]
public class LootItem : MonoBehaviour
{
	[System.NonSerialized] static public List<LootItem> list = new List<LootItem>();
	[System.NonSerialized] static int mDropMask = -1;

	public enum Type
	{
		Private,
		WorldLoot,
		PlayerLoot,
	}

	const float pressure = 10f;

	[SerializeField]
	[FormerlySerializedAs("item")]
	InventoryItem mItem = null;

	public float containerMass = 0.1f;
	public bool starter = false;
	public string titleKey = "Loot";

	[System.NonSerialized] public Transform trans;
	[System.NonSerialized] public Rigidbody rb;
	[System.NonSerialized] TNObject mTNO;
	[System.NonSerialized] public UIResourceMarker marker;
	[System.NonSerialized] public bool discoveredByPlayer = false;
	[System.NonSerialized] public bool examinedByPlayer = false;

	[System.NonSerialized] protected Player mOwner;
	[System.NonSerialized] protected bool mIsOwned;
	[System.NonSerialized] int mHash;

	/// <summary>
	/// Item associated with this piece of loot.
	/// </summary>

	public InventoryItem item
	{
		get
		{
			return mItem;
		}
		set
		{
			mItem = value;
			mHash = CalculateHash();
			tno.Send("SetItem", Target.All, value);
		}
	}

	/// <summary>
	/// TNObject associated with this instance.
	/// </summary>

	public TNObject tno
	{
		get
		{
			if (mTNO == null) mTNO = GetComponent<TNObject>();
			return mTNO;
		}
	}

	/// <summary>
	/// Whether the item can be picket up.
	/// </summary>

	public bool canPickUp
	{
		get
		{
			if (mItem == null) return false;
			if (mItem.faction != 0 && mItem.faction != GameFaction.mineID) return false;
			return mIsOwned ? mOwner == TNManager.player : true;
		}
	}

	/// <summary>
	/// Loot item's mass is based on its volume.
	/// </summary>

	[DoNotObfuscate] public void UpdateMass ()
	{
		if (rb != null && mItem != null)
		{
			rb.mass = Mathf.Max(0.1f, containerMass + (float)(mItem.mass * 0.001));
		}
	}

	/// <summary>
	/// Cache references and register with a list.
	/// </summary>

	void Awake ()
	{
		rb = GetComponent<Rigidbody>();
		trans = transform;
		mHash = CalculateHash();
		Invoke("UpdateMass", 0.001f);
	}

	void OnEnable ()
	{
		list.Add(this);

		if (rb != null)
		{
			Vector3 pos = trans.position;

			if (rb != null) rb.isKinematic = UILoadingScreen.isVisible || (pos - FloatingOrigin.localPosition).sqrMagnitude > 40000f;
			Invoke("UpdateMass", 0.001f);
		}

		InvokeRepeating("PeriodicCheck", 1f, 1f);
	}

	void OnDisable ()
	{
		list.Remove(this);
		mItem = null;
		mHash = CalculateHash();
		CancelInvoke();
		discoveredByPlayer = false;
		examinedByPlayer = false;
	}

	/// <summary>
	/// Periodic check to ensure that loot doesn't fall out of the world.
	/// </summary>

	[DoNotObfuscate] void PeriodicCheck ()
	{
		Vector3 myPos = trans.position;
		float mySqrMag = (myPos - FloatingOrigin.localPosition).sqrMagnitude;

		// Enable physics processing up close
		if (rb != null) rb.isKinematic = UILoadingScreen.isVisible || mySqrMag > 40000f;

		if (tno == null || !tno.enabled)
		{
			if (myPos.y < -100f || mySqrMag > 1e6f)
			{
				DynamicRoot.Destroy(gameObject);
			}
		}
		else if (tno.isMine)
		{
			if (myPos.y < -100f)
			{
				tno.DestroySelf();
			}
			else
			{
				var time = TNManager.serverTime;
				if (tno != null && tno.Get<long>("exp", time) < time) Expire();
			}
		}
	}

	/// <summary>
	/// Player has clicked on the loot item.
	/// </summary>

	public void OnClick ()
	{
		if (mItem == null) return;
		var player = ControllableEntity.mine;

		if (player == null)
		{
			UIStatusBar.ShowLocalizedError("vehicleReq", 3f);
		}
		else if (player.GetSqrDistanceTo(trans.position) > 225f)
		{
			UIStatusBar.ShowLocalizedError("Too far", 2f);
		}
		else if (!canPickUp)
		{
			UIStatusBar.ShowError(Localization.Format("BelongsToX", mOwner != null ? mOwner.name : "??"), 2f);
		}
		else if (UICamera.currentTouchID == -1) // Left click - pick up
		{
			Pickup();
		}
		else if (UICamera.currentTouchID == -2) // Right click - popup list
		{
			var list = UIGenericPopupList.instance;

			if (list == null)
			{
				Debug.LogWarning("Need a popup list to work with");
			}
			else
			{
				list.onChange.Clear();
				list.Clear();
				list.isLocalized = false;
				list.AddItem(Localization.Get("PickUp", true), Pickup);
				list.AddItem(Localization.Get("Dissolve", true), Expire);
				list.Show();
			}
		}
	}

	/// <summary>
	/// Cheat check.
	/// </summary>

	bool CC () { return mHash != CalculateHash() && Game.MAC(TNManager.playerName + " has edited loot in memory"); }

	/// <summary>
	/// Calculate the item's hash value.
	/// </summary>

	int CalculateHash () { return (mItem != null) ? mItem.CalculateHash() : 0; }

	/// <summary>
	/// Send a request to collect the item to the remote host.
	/// </summary>

	public void Pickup ()
	{
		if (CC()) return;
		var pv = ControllableEntity.controlled;

		if (pv == null)
		{
			GameAudio.PlayError();
		}
		else PickupWith(pv);

		if (UITutorialManager.isEnabled && UITutorialManager.currentTutorial == "pickup loot")
			UITutorialManager.Complete("pickup loot");
	}

	/// <summary>
	/// Delete the item after some time has passed.
	/// </summary>

	public void Expire ()
	{
		if (!this) return;

		if (tno == null || !tno.enabled)
		{
			Dissolve();
		}
		else if (tno.isMine)
		{
			TimedOut();
		}
		else
		{
			tno.Send("TimedOut", tno.owner);
		}
	}

	/// <summary>
	/// The item has timed out -- ready to be deleted.
	/// </summary>

	[TNet.RFC] protected void TimedOut ()
	{
		if (tno.hasBeenDestroyed) return;

		// Dissolving items should not drop their contents
		if (mItem != null && tno != null)
		{
			// Only the host can drop the item
			if (!tno.isMine) return;

			// Not a dissolving item
			if (tno.Get("drop", false))
			{
				if (CC()) return;
				mItem.Dissolve(FloatingOrigin.positionOffset + trans.position);
				mItem = null;
				mHash = CalculateHash();
			}
		}
		Dissolve();
	}

	/// <summary>
	/// Pick up the loot item and start dissolving.
	/// </summary>

	public void PickupWith (ControllableEntity pv)
	{
		if (!this || pv == null || trans == null) return;
		var inv = pv.inventory;

		if (inv == null || inv.CC() || CC())
		{
			GameAudio.PlayError();
			return;
		}

		// Just in case, alert all nearby loot protectors that loot was picked up near them
		if (GetComponent<WorldLoot>() != null)
		{
			var pos = trans.position;

			for (int i = 0; i < LootProtectorAI.list.size; ++i)
			{
				var lp = LootProtectorAI.list.buffer[i];

				if (lp == null || !lp.aggroOnPlayerLooting) continue;

				var v = lp.vehicle;

				if (v != null && v.isActive && v.GetFlatDistanceTo(pos) < 20f)
					pv.Aggro(v);
			}
		}

		if (tno != null && tno.enabled)
		{
			if (tno.isMine) RequestCollect(pv.uid);
			else tno.Send("RequestCollect", tno.ownerID, pv.uid);
		}
		else RequestCollect(pv.uid);
	}

	/// <summary>
	/// Item has been collected by a vehicle. Apply inventory changes.
	/// </summary>

	[TNet.RFC] protected void RequestCollect (ulong vehicle)
	{
		if (mItem == null)
		{
			Dissolve();
			return;
		}
		if (CC()) return;

		// Find out who owns the vehicle
		var pv = ControllableEntity.Find(vehicle);
		if (pv == null) return;

		if (mItem.type == InventoryItem.Type.Currency)
		{
			// How much resource can the vehicle pick up?
			double adjustedResValue = mItem.value * pv.TestAdjustResource(mItem.name, mItem.value);
			double carriedRes = mItem.value - adjustedResValue;

			// How much resource can the colony pick up
			var outpost = (FactionOutpost)null;
			double dropAmount = 0.0;

			if (adjustedResValue != mItem.value && outpost != null)
			{
				dropAmount = carriedRes * outpost.TestAdjustResource(mItem.name, carriedRes);
				carriedRes -= dropAmount;
			}

			double totalCollected = adjustedResValue + dropAmount;

			if (totalCollected > 0.0)
			{
				if (adjustedResValue != 0.0)
					pv.AdjustResourceNotify(mItem.name, adjustedResValue, true);

				if (dropAmount != 0.0)
					outpost.AdjustResource(mItem.name, dropAmount, true, true);

				if (carriedRes > 0.0)
				{
					mItem.value = carriedRes;
					mHash = CalculateHash();

					if (tno != null && tno.enabled) tno.Send("SetItem", Target.Others, mItem);
				}
				else
				{
					mHash = CalculateHash();
					Dissolve();
				}
			}
			else if (pv.mainPlayer != null)
			{
				// The vehicle can't afford it?
				pv.SendHUDText("NoInv", 3f, true, pv.mainPlayer);
			}
		}
		else if (mItem != null)
		{
			var inventory = pv.inventory;

			if (inventory != null && inventory.availableCompartments > 0 &&
				inventory.availableVolume >= mItem.GetOccupipedVolume(293.15, 1.0))
			{
				inventory.AddItem(mItem, null, true, true);
				Dissolve();
			}
			else if (pv.mainPlayer != null)
			{
				// Not enough inventory space
				pv.SendHUDText("NoInv", 3f, true, pv.mainPlayer);
			}
		}
	}

	/// <summary>
	/// Destroy this loot item.
	/// </summary>

	protected void Dissolve ()
	{
		mItem = null;

		if (tno != null && tno.enabled && tno.canSend)
		{
			tno.Send("OnDissolve", Target.Others);
			OnDissolve();
			tno.DestroySelf();
		}
		else
		{
			DissolveExtension.DissolveOut(gameObject, 0.25f);
			if (!UILoadingScreen.isVisible) GameAudio.Play(GameAudio.instance.craft, transform.position);
		}
	}

	/// <summary>
	/// Loot item has dissolved -- TNObject will be destroyed.
	/// </summary>

	[TNet.RFC] protected void OnDissolve ()
	{
		mItem = null;
		mHash = CalculateHash();
		if (tno != null && tno.enabled) tno.ignoreDestroyCall = true;
		DissolveExtension.DissolveOut(gameObject, 0.25f);
		if (!UILoadingScreen.isVisible) GameAudio.Play(GameAudio.instance.craft, transform.position);
	}

	/// <summary>
	/// Loot item has been received -- change the item type.
	/// </summary>

	[TNet.RFC] protected void SetItem (InventoryItem item)
	{
		mItem = item;
		mHash = CalculateHash();
		if (!UILoadingScreen.isVisible) GameAudio.Play(GameAudio.instance.craft, transform.position);
	}

	/// <summary>
	/// Show a tooltip with info about the loot.
	/// </summary>

	void OnTooltip (bool show)
	{
		float temp = WorldGenerator.instance != null ? Weather.temperature + 273.15f : 293.15f;
		ShowTooltip(mItem, show, temp, pressure, mIsOwned ? mOwner : null);
	}

	/// <summary>
	/// Create a loot tooltip.
	/// </summary>

	static public void ShowTooltip (InventoryItem item, bool show, float temp, float pressure, Player owner = null)
	{
		if (!show)
		{
			UIGameTooltip.Hide();
		}
		else if (item != null && !string.IsNullOrEmpty(item.name))
		{
			var sb = new StringBuilder();

			item.FillTooltipText(sb, temp, pressure);

			if (owner != null)
			{
				GameTools.EndLine(sb);
				GameTools.EndLine(sb);
				if (TNManager.player == owner) GameTools.AppendLocalized(sb, "privateLoot");
				else GameTools.AppendLocalizedFormat(sb, "BelongsToX", owner.name);
			}

			UIGameTooltip.Show(null, Color.white, item.tooltipTitle.ToUpper(), null, sb.ToString(), null, false);
		}
		else UIGameTooltip.Show(Localization.Get("EmptyC", true).ToUpper(), Localization.Get("EmptyC Info", true));
	}

	/// <summary>
	/// Create new loot carrying the specified item.
	/// </summary>

	static public void Create (InventoryItem item, Vector3 pos, Type type, bool checkCollision = true, Player owner = null)
	{
		Create(item, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), Vector3.zero, Vector3.zero, type, checkCollision, null, -1, owner);
	}

	/// <summary>
	/// Create new loot carrying the specified item.
	/// </summary>

	static public void Create (InventoryItem item, Vector3 pos, Quaternion rot, Type type, bool checkCollision = true, Player owner = null)
	{
		Create(item, pos, rot, Vector3.zero, Vector3.zero, type, checkCollision, null, -1, owner);
	}

	/// <summary>
	/// Create new loot carrying the specified item.
	/// </summary>

	static public void Create (InventoryItem item, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel, Type type = Type.PlayerLoot, bool checkCollision = true, string prefab = "Loot", int expiration = -1, Player owner = null)
	{
		if (type == Type.PlayerLoot)
		{
			if (expiration < 0) expiration = 60 * 3;
			var node = new DataNode();
			node.SetChild("drop", true);
			node.SetChild("exp", TNet.TNManager.serverTime + expiration * 1000);
			CreateShared(item, pos, rot, vel, angVel, node, checkCollision, prefab, owner);
		}
		else if (type == Type.WorldLoot)
		{
			if (expiration < 0) expiration = 60 * 60;
			var node = new DataNode();
			node.SetChild("exp", TNet.TNManager.serverTime + expiration * 1000);
			CreateShared(item, pos, rot, vel, angVel, node, checkCollision, prefab, owner);
		}
		else
		{
			CreatePrivate(item, pos, rot, vel, angVel, checkCollision, prefab);
		}
	}

	/// <summary>
	/// Create a world loot item near me.
	/// </summary>

	static public bool CreateNearMe (InventoryItem item, Player owner = null, Type type = Type.PlayerLoot, float rangeFrom = 100, float rangeTo = 200f)
	{
		int mask = LayerMask.GetMask("Structural", "Platform", "Vehicle");

		for (int i = 0; i < 10; ++i)
		{
			Vector3 pos = FloatingOrigin.localPosition;
			pos += Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * (Vector3.forward * Random.Range(rangeFrom, rangeTo));
			pos.y = (float)MeshTerrain.SampleHeight(pos.x, pos.z) + 1f;

			if (Physics.CheckSphere(pos, 1f, mask)) continue;
			Create(item, pos, type, false, owner);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Create a temporary item with the specified duration.
	/// </summary>

	static public void Create (InventoryItem item, Vector3 pos, string prefab, int duration, DataNode data = null, bool checkCollision = true)
	{
		if (data == null) data = new DataNode();
		data.SetChild("exp", TNet.TNManager.serverTime + duration * 1000);
		CreateShared(item, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), Vector3.zero, Vector3.zero, data, checkCollision, prefab);
	}

	/// <summary>
	/// Create a private loot item.
	/// </summary>

	static void CreatePrivate (InventoryItem item, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel, bool checkCollision = true, string prefab = "Loot")
	{
		if (item == null || (item.type == InventoryItem.Type.Currency && item.value == 0.0)) return;
		if (GameOptions.creativeMode) TNet.TNManager.client.Validate("creative", true);
		if (string.IsNullOrEmpty(prefab)) prefab = "Loot";
		if (mDropMask == -1) mDropMask = LayerMask.GetMask("Default", "Terrain", "Structural", "Platform", "Vehicle");

		if (checkCollision && Physics.CheckSphere(pos, 0.25f, mDropMask, QueryTriggerInteraction.Ignore))
		{
			var sourcePos = pos;
			sourcePos.y = pos.y + 50f;
			RaycastHit hit;

			if (Physics.SphereCast(sourcePos, 0.5f, Vector3.down, out hit, 50f, mDropMask, QueryTriggerInteraction.Ignore))
			{
				pos.y = hit.point.y + Random.Range(0.5f, 2f);
			}
			else pos = sourcePos;
		}

		// Instantiate a new loot item
		var go = DynamicRoot.Create(prefab, pos, rot);

		// Loot object should no longer be networked
		var to = go.GetComponent<TNObject>();
		if (to != null) Destroy(to);

		// Add the loot item script with the correct item specified
		var loot = NGUITools.AddMissingComponent<LootItem>(go);
		loot.mItem = item;
		loot.mHash = loot.CalculateHash();

		// Set the position and rotation
		var t = go.transform;
		t.position = pos;
		t.rotation = rot;

		// Set the velocity and angular velocity if there is a rigidbody attached
		var body = go.GetComponent<Rigidbody>();
		if (body != null && !body.isKinematic)
		{
			body.velocity = vel;
			body.angularVelocity = angVel;
		}
	}

	/// <summary>
	/// Create a loot item in an instance that I am currently in.
	/// </summary>

	static void CreateShared (InventoryItem item, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel, DataNode data = null, bool checkCollision = true, string prefab = "Loot", Player owner = null)
	{
		if (item == null || (item.type == InventoryItem.Type.Currency && item.value == 0.0)) return;
		if (string.IsNullOrEmpty(prefab)) prefab = "Loot";
		pos.y += 0.5f;

		if (mDropMask == -1) mDropMask = LayerMask.GetMask("Default", "Terrain", "Structural", "Platform", "Vehicle");

		if (checkCollision && Physics.CheckSphere(pos, 0.25f, mDropMask, QueryTriggerInteraction.Ignore))
		{
			var sourcePos = pos;
			sourcePos.y = pos.y + 50f;
			RaycastHit hit;

			if (Physics.SphereCast(sourcePos, 0.5f, Vector3.down, out hit, 50f, mDropMask, QueryTriggerInteraction.Ignore))
			{
				pos.y = hit.point.y + Random.Range(0.5f, 2f);
			}
			else pos = sourcePos;
		}

		// Determine the instance that should be used
		var ch = (WorldGenerator.instanceID == 0) ? ProceduralTerrain.GetTileID(pos.x, pos.z) : WorldGenerator.instanceID;
		if (!TNManager.IsInChannel(ch) && TNManager.isConnected) return;

		if (owner != null)
		{
			if (data == null) data = new DataNode();
			data.SetChild("owner", Game.GetAccountID(owner));
		}

		if (GameOptions.creativeMode) TNet.TNManager.client.Validate("creative", true);

		// Set the correct positions based on floating origin
		var realPos = new Vector3D(FloatingOrigin.positionOffset.x + pos.x, pos.y, FloatingOrigin.positionOffset.z + pos.z);

		// Request an instantiation
		TNManager.Instantiate(ch, "OnCreateLoot", prefab, true, item, realPos, rot, vel, angVel, data);
	}

	/// <summary>
	/// Create new loot carrying the specified item. I am the one who asked for it to happen.
	/// </summary>

	[TNet.RCC] protected static GameObject OnCreateLoot (GameObject prefab, InventoryItem item, Vector3D pos,
		Quaternion rot, Vector3 vel, Vector3 angVel, DataNode data)
	{
		var go = TNet.UnityTools.Instantiate(prefab);
		var obj = NGUITools.AddMissingComponent<TNObject>(go);

		if (data == null)
		{
			data = new DataNode();
			data.SetChild("exp", TNManager.serverTime + 180000L);
		}

		obj.dataNode = data;

		// Used to make loot transferable between slots, such as being picked up by a vehicle
		NGUITools.AddMissingComponent<TransferableObject>(go);

		var t = go.transform;
		t.position = (Vector3)(pos - FloatingOrigin.positionOffset);
		t.rotation = rot;

		var body = go.GetComponent<Rigidbody>();

		if (body != null)
		{
			body.velocity = vel;
			body.angularVelocity = angVel;

			// Loot rarely gets updated -- save on bandwidth
			var sync = NGUITools.AddMissingComponent<TNSyncRigidbody>(go);
			sync.updatesPerSecond = 0.5f;
		}

		var loot = NGUITools.AddMissingComponent<LootItem>(go);
		loot.mItem = item;
		loot.mHash = loot.CalculateHash();

		var oid = (data != null) ? data.GetChild<ulong>("owner") : 0;

		if (oid != 0)
		{
			loot.mIsOwned = true;
			loot.mOwner = Game.GetPlayer(oid);
		}
		else loot.mIsOwned = false;

		NGUITools.AddMissingComponent<WorldLoot>(go);
		DissolveExtension.DissolveIn(go, 0.25f);
		return go;
	}
}

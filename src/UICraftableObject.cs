using UnityEngine;
using TNet;

/// <summary>
/// A prefab of the construction menu (UICraftableObjectList). A vehicle or a vehicle part dropped on the menu's inventory
/// target is crafted into the controlled vehicle's inventory, if it has the room and the resources it takes. An object
/// of the world dragged out of the menu becomes its placement ghost (DraggedObject), standing on the ground under the
/// pointer, red where its placement rules refuse it; let go there, it is built through PrefabManager.Create, paid for
/// with the resources it takes.
/// </summary>

public class UICraftableObject : UIPrefabListItem
{
	/// <summary>
	/// Greatest rise of the ground across a building's footprint, per unit from corner to corner, that it may stand on.
	/// </summary>

	const float maxSlope = 0.5f;

	[System.NonSerialized] static Material mGhostMat;
	[System.NonSerialized] Vector3 mGround;

	protected override void OnDragDropStart ()
	{
		base.OnDragDropStart();
		PrefabManager.Prefab pf = (item != null) ? item.prefab : null;
		GameObject prefab = (pf != null) ? pf.prefab : null;
		if (prefab == null || prefab.GetComponent<PlaceableObject>() == null || prefab.GetComponent<VehiclePart>() != null) return;

		// The ghost is the object itself, changing nothing in the world: it is no unit of a faction or building of an
		// outpost, and stamps no ground, until it is built
		GameObject go = UnityTools.Instantiate(prefab);
		foreach (FactionObject fo in go.GetComponents<FactionObject>()) fo.enabled = false;
		foreach (TerrainStampModifier s in go.GetComponentsInChildren<TerrainStampModifier>()) s.enabled = false;

		UIGameItemObject.draggedObject = go.AddComponent<DraggedObject>();
		UIGameItemObject.draggedPlaceable = go.GetComponent<PlaceableObject>();
		UIGameItemObject.draggedFactionObject = go.GetComponent<FactionObject>();
		UIGameItemObject.draggedProjector = go.GetComponent(typeof(IProjector)) as IProjector;
		UIGameItemObject.draggedRoad = go.GetComponent<RoadEndPoint>();
		if (mGhostMat == null) mGhostMat = new Material(Shader.Find("Standard"));
		UIGameItemObject.draggedObject.Activate(mGhostMat);
		MoveGhost();
	}

	protected override void OnDrag (Vector2 delta)
	{
		base.OnDrag(delta);
		if (UIGameItemObject.draggedObject != null) MoveGhost();
	}

	protected override void Update ()
	{
		base.Update();
		if (mDragging && UIGameItemObject.draggedObject != null) MoveGhost();
	}

	protected override void OnDragDropRelease (GameObject surface)
	{
		// Found before the drop, which takes a dragged copy out of the menu
		UICraftableObjectList list = GetComponentInParent<UICraftableObjectList>();
		base.OnDragDropRelease(surface);

		if (UIGameItemObject.draggedObject != null)
		{
			// Let go over the world rather than over a window
			if (surface == null || NGUITools.FindInParents<UIRoot>(surface) == null) Place();
			RemoveGhost();
		}
		else if (surface != null && list != null && list.inventoryTarget != null && surface == list.inventoryTarget.gameObject) Craft();
	}

	protected void OnDisable () { if (mDragging) RemoveGhost(); }

	/// <summary>
	/// Make the item in the controlled vehicle's inventory, taking the resources it takes.
	/// </summary>

	public bool Craft ()
	{
		ControllableEntity ent = ControllableEntity.controlled;
		Inventory inv = (ent != null) ? ent.inventory : null;
		if (item == null || inv == null || !inv.CanStore(item)) return false;

		CraftingRequirement req = item.GetComponent<CraftingRequirement>();
		if (req != null && !req.CheckRequiredResources(true)) return false;
		if (req != null) req.ConsumeResources();
		inv.AddItem(new InventoryItem(item.name), null, true, true);
		return true;
	}

	/// <summary>
	/// Stand the ghost on the ground under the pointer, turned and raised as the player chose, and colour it by whether
	/// it may be built there. False if the pointer is not over the ground.
	/// </summary>

	bool MoveGhost ()
	{
		PlaceableObject po = UIGameItemObject.draggedPlaceable;
		Camera cam = MainCamera.instance;
		int mask = LayerMask.GetMask("Terrain", "Structural", "Platform");
		RaycastHit hit;

		if (cam == null || !Physics.Raycast(cam.ScreenPointToRay(UICamera.lastEventPosition), out hit, 1000f, mask, QueryTriggerInteraction.Ignore))
			return false;

		Transform t = po.trans;
		t.rotation = Quaternion.Euler(0f, UIGameItemObject.targetRotation, 0f);
		mGround = po.SampleHeight(hit.point, t.rotation, mask, null);
		Vector3 pos = hit.point;
		pos.y = GroundHeight(po, mGround) + UIGameItemObject.targetHeightOffset;
		t.position = pos;
		UIGameItemObject.draggedObject.forceCollidingState = !CanPlace(po, false);
		if (po.fo != null) po.fo.OnPlacementUpdate();
		return true;
	}

	/// <summary>
	/// Ground height the object stands on by its placement rules, of the lowest, average and highest under its footprint.
	/// </summary>

	static float GroundHeight (PlaceableObject po, Vector3 h)
	{
		return (po.placementHeight == PlaceableObject.PlacementHeight.Lowest) ? h.x : (po.placementHeight == PlaceableObject.PlacementHeight.Average ? h.y : h.z);
	}

	/// <summary>
	/// Whether the ghost may be built where it stands, telling the player why not if asked: an outpost is founded outside
	/// the others' areas and within the player's number of outposts; other objects are refused in an outpost the player
	/// doesn't run, in one holding the server's most buildings, on ground too steep for them (or, rising with the ground,
	/// too high) and where something else stands in their way.
	/// </summary>

	bool CanPlace (PlaceableObject po, bool explain)
	{
		FactionOutpost op = FactionOutpost.Find(po.truePosition);
		string error = null;

		if (po.GetComponent<FactionOutpost>() != null)
		{
			if (op != null) error = "placeInOutpost";
			else if (HasHQ() && FactionOutpost.CountPlayerOutposts() >= GameServerConfig.playerOutposts) error = "placeOutpostCount";
		}
		else if (op != null && !op.canBeManagedByPlayer) error = "placeNotYours";
		else if (op != null && GameServerConfig.maxBuildings > 0 && op.CountBuildings() >= GameServerConfig.maxBuildings) error = "placeBuildingCount";

		if (error == null)
		{
			float rise = mGround.z - GroundHeight(po, mGround);
			if (po.canChangeHeight ? rise + po.baseHeight > po.maxHeight : mGround.z - mGround.x > maxSlope * new Vector2(po.boundsSize.x, po.boundsSize.z).magnitude)
				error = "placeSteep";
			else if (po.OverlapVolume(0f) != null) error = "placeBlocked";
		}

		if (error != null && explain) UIStatusBar.ShowLocalizedError(error, 3f);
		return error == null;
	}

	/// <summary>
	/// Whether the player owns their faction's headquarters, which doesn't count among their outposts.
	/// </summary>

	static bool HasHQ ()
	{
		for (int i = 0; i < FactionOutpost.list.size; ++i)
			if (FactionOutpost.list.buffer[i].ownerAccount == MyPlayer.accountID && FactionOutpost.list.buffer[i].isHQ) return true;
		return false;
	}

	/// <summary>
	/// Build the dragged object where its ghost stands, if its rules allow it there and the player has what it takes. A
	/// building joins the outpost it stands in, in that outpost's channel, with the outpost's faction; an outpost is
	/// founded in the world channel for the player's faction, the player's first being its headquarters; anything else
	/// goes in the channel of the ground it stands on.
	/// </summary>

	bool Place ()
	{
		PlaceableObject po = UIGameItemObject.draggedPlaceable;
		if (!MoveGhost()) return false;

		if (!CanPlace(po, true))
		{
			GameAudio.PlayError();
			return false;
		}

		Vector3D pos = po.truePosition;
		FactionOutpost op = FactionOutpost.Find(pos);
		if (op != null && !op.CheckBuildTimer()) return false;

		CraftingRequirement req = item.GetComponent<CraftingRequirement>();
		if (req != null && !req.CheckRequiredResources(true)) return false;
		if (req != null) req.ConsumeResources();

		DataNode data = new DataNode("data");
		data.SetChild("faction", (op != null) ? op.factionID : GameFaction.mineID);
		data.SetChild("creator", MyPlayer.accountID);
		int channelID = (op != null) ? op.tno.channelID : (WorldGenerator.instanceID != 0 ? WorldGenerator.instanceID : ProceduralTerrain.GetTileID(pos));

		if (po.GetComponent<FactionOutpost>() != null)
		{
			channelID = int.MaxValue;
			data.SetChild("owner", MyPlayer.accountID);
			data.SetChild("fAcc", MyPlayer.accountID);
			data.SetChild("founder", MyPlayer.name);
			if (!HasHQ()) data.SetChild("hq", true);
		}

		Transform t = po.trans;
		PrefabManager.Create(channelID, item.name, pos.x, t.position.y, pos.z, t.rotation, data);
		GameAudio.PlayCraft();
		return true;
	}

	/// <summary>
	/// Take the ghost away: nothing is being placed any more.
	/// </summary>

	static void RemoveGhost ()
	{
		if (UIGameItemObject.draggedObject != null)
		{
			UIGameItemObject.draggedObject.Deactivate();
			Destroy(UIGameItemObject.draggedObject.gameObject);
		}

		UIGameItemObject.draggedObject = null;
		UIGameItemObject.draggedPlaceable = null;
		UIGameItemObject.draggedFactionObject = null;
		UIGameItemObject.draggedProjector = null;
		UIGameItemObject.draggedRoad = null;
	}
}

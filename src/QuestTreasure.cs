/*
 * Treasure-map quest: CreateItem builds a map item pointing at a random spot near the player's
 * vehicle, and reading that item through the popup either reopens a saved quest for the same spot
 * or shows a new one. While active, OnInit hooks every attachment point so that mining beams on
 * turrets report extractions to OnExtract. An extraction within 2 units of the location completes
 * the quest, which drops generated loot there and removes the map. EvaluateCompletion fails the
 * quest once the map leaves the inventory, and ClearCallbacks unhooks the events on completion, on
 * Clear and on that failure.
 */
using System.Text;
using TNet;
using UnityEngine;

public class QuestTreasure : Quest
{
	public Vector2D location;
	public ulong itemUid;

	/// <summary>
	/// Compass keys in 22.5-degree steps, ordered clockwise from north; GetCardinalDirection
	/// returns an index into this array.
	/// </summary>
	string[] mCompassDir = new string[] { "cN", "cNNE", "cNE", "cENE", "cE", "cESE", "cSE", "cSSE", "cS", "cSSW", "cSW", "cWSW", "cW", "cWNW", "cNW", "cNNW" };

	/// <summary>
	/// Create a new treasure map item pointing to a nearby location
	/// </summary>
	public static InventoryItem CreateItem()
	{
		InventoryItem item = new InventoryItem("TreasureMap");
		item.type = InventoryItem.Type.Misc;

		item.Set("name", "TreasureMap");
		item.Set("info", "TreasureMapInfo");
		item.Set("sprite", "Icon - Transponder");
		item.Set("loc", true);
		// Tiers below 2 are raised to 2 and then one is added, so tier 0 or 1 prices the map as
		// tier 3.
		item.Set("price", InventoryItem.GetBasePrice(Mathf.Max(2, MyPlayer.lootTier) + 1, true));

		// calculate the location
		ControllableEntity e = ControllableEntity.mine;
		// Without a player vehicle no map is made, so callers must handle null.
		if (e == null) return null;
		// Only armed vehicles can get a pirate ambush, at even odds because the integer Range
		// excludes its upper bound.
		if (e.hasWeapons) item.Set("spawnPirate", UnityEngine.Random.Range(0, 2) == 1);

		Vector3D pos = e.truePosition;
		double targetHeight = 0;
		Vector2D targetLoc = Vector2D.zero;
		float dist = 400;

		Vector2 mapSize = WorldGenerator.instance.mapSize;
		// Halved so the clamps below treat the map as running from minus to plus half its size on
		// each axis.
		mapSize /= 2;

		// Up to 1000 tries, each picking a point in an 800 by 800 square around the vehicle's x
		// and z, clamped to the map.
		for (int i = 0; i < 1000; i++)
		{
			targetLoc = new Vector2D(pos.x + UnityEngine.Random.Range(-dist, dist), pos.z + UnityEngine.Random.Range(-dist, dist));
			targetLoc.x = MathD.Clamp(targetLoc.x, -mapSize.x, mapSize.x);
			targetLoc.y = MathD.Clamp(targetLoc.y, -mapSize.y, mapSize.y);

			targetHeight = Drararix.MeshTerrain.SampleHeight(targetLoc.x, targetLoc.y);
			if (targetHeight > 0.5 && targetHeight < 8.5) break;
		}

		// The loop can run out without a break, so the last sample is checked again and no map is
		// made if it is still outside the height band.
		if (targetHeight <= 0.5 || targetHeight >= 8.5) return null;

		item.Set("initiateQuest", "QuestTreasure");
		item.Set("location", targetLoc);
		return item;
	}

	public override void AddPopupOptions (UIGenericPopupList popup, InventoryItem item, ControllableEntity v)
	{
		Vector2D loc = item.Get<Vector2D>("location");
		// A saved quest whose location matches exactly is reused, so reading a second copy of a
		// map does not start a duplicate.
		QuestTreasure existingQuest = FindQuest(loc);
		
		popup.AddItem(Localization.Get(existingQuest == null ? "TreasureMapRead" : "TreasureMapReadExisting", true), () =>
		{
			if (existingQuest != null)
			{
				UIQuestWindow.Show(existingQuest, null, null);
			}
			else
			{
				// itemUid ties the new quest to this map item so that GetItem, OnAbandon and
				// OnComplete can find it later.
				UIQuestWindow.Show(new QuestTreasure
				{
					name = item.Get<string>("name"),
					text = item.Get<string>("info"),
					expiration = 0,
					localizable = true,
					location = item.Get<Vector2D>("location"),
					itemUid = item.uid
				}, null, null);        
			}
		});
	}

	QuestTreasure FindQuest (Vector2D loc)
	{
		DataNode node = TNManager.GetPlayerData("Quests");
		QuestTreasure quest = null;

		if (node != null)
		{
			for (int i = 0; i < node.children.size; ++i)
			{
				quest = node.children.buffer[i].Get<QuestTreasure>();
				// The first saved quest that reads back as a QuestTreasure at this exact location
				// wins.
				if (quest != null && quest.location == loc) return quest;
			}
		}

		return null;
	}

	public override void Clear ()
	{
		// Unhooking goes first so that the events stop calling OnAPChanged and OnExtract before
		// the state is reset.
		ClearCallbacks();
		base.Clear();
		location = Vector2D.zero;
		itemUid = 0;
	}

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		location = node.GetChild<Vector2D>("location");
		itemUid = node.GetChild<ulong>("itemUid");
	}

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		node.AddChild("location", location);
		node.AddChild("itemUid", itemUid);
	}

	InventoryItem GetItem (ulong uid, ControllableEntity v)
	{
		System.Collections.Generic.List<InventoryItem> l = v.inventory.items;
		for (int i = 0; i < l.Count; i++) if (l[i].uid == uid) return l[i];
		return null;
	}

	protected override void OnInit ()
	{
		base.OnInit();
		if (isValid)
		{
			ControllableEntity mine = ControllableEntity.mine;
			// Hooking data changes lets a weapon swap re-run OnAPChanged, and the direct call that
			// follows hooks beams already mounted.
			for (int i = 0; i < mine.attachmentPoints.Length; i++)
			{
				VehicleAttachmentPoint ap = mine.attachmentPoints[i];
				ap.onDataChanged += OnAPChanged;
			}
			OnAPChanged(null);
			InventoryItem item = GetItem(itemUid, mine);
			if (item != null)
			{
				// The map is flagged as quest-active and inventory listeners are told about it.
				item.questActive = true;
				mine.inventory.onChange(item);
			}
		}
	}

	protected override void OnComplete (ControllableEntity v)
	{
		base.OnComplete(v);
		ClearCallbacks();

		InventoryItem item = InventoryItem.Generate(Mathf.Max(2, MyPlayer.lootTier) + 1, 0u);
		double height = Drararix.MeshTerrain.SampleHeight(location.x, location.y);
		// The loot spawns one unit above the terrain at the target.
		Vector3D pos = new Vector3D(location.x, height + 1, location.y);
		// World coordinates are shifted by the floating origin into scene space, the opposite of
		// what OnExtract does.
		pos -= FloatingOrigin.positionOffset;
		LootItem.Create(item, (Vector3)pos, LootItem.Type.Private, true, null);
		GameTools.PlaySound(GameAudio.instance.craft, 1.0f, 1.0f, (Vector3)pos, false, 128);
		// The map is consumed once the reward has been placed.
		v.inventory.RemoveItem(itemUid);
	}

	public override int EvaluateCompletion (ControllableEntity v)
	{
		InventoryItem item = GetItem(itemUid, v);
		if (item != null && item.Get<bool>("spawnPirate"))
		{
			// The flag is cleared before spawning so that later evaluations never spawn a second
			// ambush.
			item.Set("spawnPirate", false);
			// The encounter's attachment list is edited so that one EncounterPirate entry is
			// replaced by EncounterTransponderPirate, which carries this map's uid.
			EncounterManager.SpawnEncounter("Pirate 1", delegate(DataNode data)
			{
				// Get the attach node
				DataNode attach = data.GetChild("Attach", false);

				if (attach.children.Count > 0)
				{
					// replace the pirate attachment with one of our choosing
					for (int i = attach.children.Count - 1; i >= 0; --i)
					{
						DataNode node = attach.children.buffer[i];
						if (node.name == "EncounterPirate")
						{
							attach.children.RemoveAt(i);
							break;
						}
					}
				}

				DataNode ap = attach.AddChild("EncounterTransponderPirate");
				ap.AddChild("itemUid", itemUid);

			});
		}
		// The quest fails with -1 once the map is no longer in the inventory, and its event hooks
		// are removed.
		if (itemUid > 0 && !v.inventory.Contains(itemUid))
		{
			ClearCallbacks(v);
			if (item != null)
			{
				item.questActive = false;
				v.inventory.onChange(item);
			}
			return -1;
		}
		// Otherwise the base class decides; success itself comes from OnExtract calling Complete.
		return base.EvaluateCompletion(v);
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		GameTools.EndLine(sb);
		if (!isTracker) sb.Append("(*) ");
		GameTools.AppendLocalized(sb, "TreasureMapMainGoal");

		ControllableEntity mine = ControllableEntity.mine;

		if (mine != null)
		{
			 Vector2D playerVec = new Vector2D(mine.truePosition.x, mine.truePosition.z);
			 int cardinalDir = GetCardinalDirection(playerVec, location);
			 // This is the squared distance, so the thresholds 100, 10000 and 100000 mean about
			 // 10, 100 and 316 units.
			 double distance = TNet.Vector2D.SqrDistance(playerVec, location);
			 string distString =string.Empty;
			 if (distance < 100) 
			 {
			 	distString = Localization.Get("TreasureMapVNear", true);
			 }
			 else if (distance <10000) 
			 {
			 	distString = Localization.Get("TreasureMapNear", true);
			 }  
			 else if (distance <100000) 
			 {
			 	distString = Localization.Get("TreasureMapMid", true);
			 }
			 else
			 {
			 	distString = Localization.Get("TreasureMapFar", true);
			 } 

			 GameTools.EndLine(sb);
			 if (!isTracker) sb.Append("(*) ");
			 GameTools.AppendLocalizedFormat(sb, "TreasureMapGoal", distString, Localization.Get(mCompassDir[cardinalDir], true));
		}
	}

	protected override void OnAbandon (ControllableEntity v)
	{
		InventoryItem item = GetItem(itemUid, v);
		if (item != null)
		{
			item.questActive = false;
			v.inventory.onChange(item);
		}
		else
		{
			// A map that is not in the inventory may lie on the ground as loot, so the first loot
			// item with the same uid is cleared.
			for (int i = 0; i < LootItem.list.Count; i++) if (LootItem.list.buffer[i].item.uid == itemUid)
			{
				LootItem.list.buffer[i].item.questActive = false;
				return;
			}
		}
	}

	void OnAPChanged (DataNode data)
	{
		ControllableEntity mine = ControllableEntity.mine;
		foreach (VehicleAttachmentPoint a in mine.attachmentPoints)
		{
			if (a.functionalPart != null)
			{
				VehicleWeaponTurret turret = a.functionalPart as VehicleWeaponTurret;
				if(turret == null)
					continue;		
				MiningBeamWeapon bw = turret.currentWeapon as MiningBeamWeapon;
				if (bw == null)
					continue;
				// Removing before adding keeps a single subscription when OnAPChanged runs many
				// times.
				bw.onExtract -= OnExtract;
				bw.onExtract += OnExtract;

			}
		}
	}
	
	void ClearCallbacks (ControllableEntity vehicle = null)
	{
		// With no vehicle given, the player's own vehicle is used.
		if (vehicle == null) vehicle = ControllableEntity.mine;
		if (vehicle != null)
		{
			for (int i = 0; i < vehicle.attachmentPoints.Length; i++)
			{
				VehicleAttachmentPoint ap = vehicle.attachmentPoints[i];
				ap.onDataChanged -= OnAPChanged;
				if (ap.functionalPart != null)
				{
					VehicleWeaponTurret turret = ap.functionalPart as VehicleWeaponTurret;
					if(turret == null)
						continue;		
					MiningBeamWeapon bw = turret.currentWeapon as MiningBeamWeapon;
					if (bw == null)
						continue;
					bw.onExtract -= OnExtract;
				}
			}
		}
	}
	
	/// <summary>
	/// The floating-origin offset is added to get map coordinates, and an extraction closer than 2
	/// units to the location completes the quest.
	/// </summary>
	void OnExtract (Vector3D position, int extractionType)
	{
		//Get the map position of the extraction
		TNet.Vector2D tempLoc = new TNet.Vector2D(FloatingOrigin.positionOffset.x + position.x, FloatingOrigin.positionOffset.z + position.z);
		
		//Check to see if the extraction occured at the objective location
		if (TNet.Vector2D.Distance(tempLoc, location) < 2)
			Complete();
		
	}
	
	/// <summary>
	/// The bearing runs from the target to pt1. For example, pt1 minus pt2 = (0,-5) gives an angle
	/// of 0, then 11.25, so index 0 "cN"; (5,0) gives 90, which is flipped to 270, then 281.25, so
	/// index 12 "cW".
	/// </summary>
	public int GetCardinalDirection (TNet.Vector2D pt1, TNet.Vector2D pt2)
	{
		TNet.Vector2D hVec = TNet.Vector2D.down;
		TNet.Vector2D directionVec = pt1-pt2;
		double iAngle = TNet.Vector2D.Angle(hVec, directionVec);
		// The angle is flipped for positive x so that both halves of the circle map onto a 0–360
		// bearing.
		iAngle = (directionVec.x > hVec.x)? 360-iAngle: iAngle;
		 
 		// Adding half a sector centres each 22.5-degree sector on its compass direction.
 		double preNorm = iAngle+11.25; 
 		double norm;
 		
 		if (preNorm >= 360f)
 		{
 			norm = preNorm -360 ;
 			preNorm = norm;
 		}
 		else
 			norm = preNorm;
 
 		preNorm = norm; 		
 		// 360 divided by 22.5 gives 16 sectors. The wrap also applies at exactly 360, so the
 		// index stays within mCompassDir.
 		int iDirection = (int) (preNorm/22.5);
 	
 		return iDirection;
	}
} 

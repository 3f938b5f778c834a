using TNet;
using UnityEngine;

/// <summary>
/// Encounter handler can be used to spawn AI encounters.
/// </summary>

public class EncounterManager : TNBehaviour
{
	/// <summary>
	/// Raid scale factor.
	/// </summary>

	const float raidHPmult = 1f;

	/// <summary>
	/// Encounter power multiplier.
	/// </summary>

	const float encHPmult = 1f;

	/// <summary>
	/// How often the periodic update runs, in seconds.
	/// </summary>

	const float interval = 5f;

	protected override void Awake ()
	{
		base.Awake();
		InvokeRepeating("PeriodicUpdate", 1f, interval);
	}

	public static bool SpawnEncounter (string name, GameTools.ExportCallback callback = null)
	{
		var player = ControllableEntity.mine;
		if (player == null) return false;
		
		// Verify that this encounter exists
		DataNode enc = Game.GetConfig("Encounters", false).GetChild(name, false);
		
		if (enc != null)
		{
			int lootTier = Mathf.RoundToInt(player.lootTier);

			string[] choices = enc.GetChild<string[]>("choices");

			DataNode raider = (choices == null) ? GetRandomRaiderTemplate(lootTier) :
				GetRaiderTemplate(choices[Random.Range(0, choices.Length)], lootTier);
			
			if (raider == null) return false;
			return SpawnEncounter(raider, enc, lootTier, lootTier, 1f, 1f, callback);
		}
		else return false;
	}

	public static float GetDamageScale (float tier, bool isEnemy = true)
	{
		// Splits the tier into bands: first 5 tiers, next 5, next 10, and everything above 20.
		float t5 = (tier < 5f ? tier : 5f);		tier -= t5;
		float t10 = (tier < 0f ? 0f : tier < 5f ? tier : 5f);	tier -= t10;
		float t20 = (tier < 0f ? 0f : tier < 10f ? tier : 10f);	tier -= t20;

		// Base 0.75 plus 0.05 per tier in the first band; tier 5 gives 1.0, and tier 10 gives 1.5
		// with default server values.
		float tc = 0.75f + t5 * 0.05f;
		tc += t10 * TNManager.GetServerData<float>("dps5", 0.1f);

		if (t20 > 0f)
			tc += t20 * TNManager.GetServerData<float>("dps10", 0.05f);

		if (tier > 0f)
			tc += tier * TNManager.GetServerData<float>("dps20", 0.15f);

		// Non-enemy (defending) units deal a reduced fraction of the damage, 0.65 by default.
		if (!isEnemy) tc *= TNManager.GetServerData<float>("defenseDmg", 0.65f);
		return tc;
	}

	public static float GetHealthScale (float tier, bool isEnemy = true)
	{
		float t5 = (tier < 5f ? tier : 5f);		tier -= t5;
		float t10 = (tier < 0f ? 0f : tier < 5f ? tier : 5f);	tier -= t10;
		float t20 = (tier < 0f ? 0f : tier < 10f ? tier : 10f);	tier -= t20;

		// Same banding as damage; tier 10 gives 1.25 health scale with default server values.
		float hp = 0.75f + t5 * 0.05f;
		hp += t10 * TNManager.GetServerData<float>("hps5", 0.05f);

		if (t20 > 0f)
			hp += t20 * TNManager.GetServerData<float>("hps10", 0.1f);

		if (tier > 0f)
			hp += tier * TNManager.GetServerData<float>("hps20", 0.2f);

		if (!isEnemy) hp *= TNManager.GetServerData<float>("defenseHP", 0.65f);
		return hp;
	}

	/// <summary>
	/// Spawn a random encounter.
	/// </summary>

	public static void Spawn (bool isFirst = false, GameTools.ExportCallback callback = null)
	{
		var player = ControllableEntity.mine;
		if (player == null) return;

		bool hasWeapons = player.hasWeaponsAndAmmo;
		bool inOutpost = FactionOutpost.closestToPlayer != null;

		int lootTier = Mathf.RoundToInt(player.lootTier);
		int origLootTier = lootTier;

		if (isFirst)
		{
			// Spawn a friendly cargo bag first to get the player initiated into their destructive habit
			if (SpawnEncounter("AirDrop", delegate(DataNode node)
			{
				node.SetChild("first", true);
			})) return;
		}

		DataNode enc = PickChoice(Game.GetConfig("Encounters", false), lootTier, false,
			delegate (DataNode _enc)
			{
				// If not an encounter, skip it entirely
				if (!_enc.GetChild<bool>("encounter", false)) return false;

				// If an outpost is nearby, only allow them
				if (inOutpost && !_enc.GetChild<bool>("outpost")) return false;

				// If player doesn't have weapons, allow only peaceful encounters
				if (!hasWeapons && !_enc.GetChild<bool>("peaceful", false)) return false;
				return true;
			}
		);

		if (enc == null) return;

		string[] choices = enc.GetChild<string[]>("choices");

		DataNode raider = (choices == null) ? GetRandomRaiderTemplate(lootTier) :
			GetRaiderTemplate(choices[Random.Range(0, choices.Length)], lootTier);
		
		if (raider == null) return;
		SpawnEncounter(raider, enc, lootTier, origLootTier, 1f, 1f, callback);
	}

	public static bool SpawnHostile (int tier, int lootTier = -1, float strength = 1f, float dropRate = -1f, bool boss = false, GameTools.ExportCallback callback = null, bool isEnemy = true, float distance = 120f)
	{
		if (tier < 0) tier = 0;

		if (lootTier == -1) lootTier = WorldGenerator.instanceDropLootTier;

		// Instances drop loot at a tenth of the open-world rate unless a rate is given.
		if (dropRate < 0f) dropRate = WorldGenerator.instanceID == 0 ? 1f : 0.1f;

		// Bosses above tier 14 prefer a fixed template and fall back to a random one if it fails
		// to load.
		var raider = (boss && tier > 14) ?
			(GetRaiderTemplate("Raider 8 C5e", tier) ?? GetRandomRaiderTemplate(tier)) :
			GetRandomRaiderTemplate(tier);

		if (raider == null) return false;

		var zone = GameFaction.Find("Hostile");

		DataNode node = new DataNode();
		node.AddChild("faction", (zone != null) ? zone.uid : 0);
		node.AddChild("attack", true);
		node.AddChild("ltr", dropRate);
		return SpawnEncounter(raider, node, tier, lootTier, strength, strength, callback, isEnemy, distance);
	}

	/// <summary>
	/// Pick a raider from the specified group.
	/// </summary>

	static public DataNode PickChoice (DataNode collection, float tier, bool goBelowThreshold = false, Validator val = null)
	{
		if (collection == null) return null;
		List<DataNode> choices = new List<DataNode>();
		float max = 0f;

		// Step 1: Add all valid choices to the list
		foreach (DataNode node in collection.children)
		{
			if (!node.GetChild<bool>("live", true)) continue;

			// Each choice stores x as min tier, y as max tier and z as weight; 0,0 means any tier.
			Vector3 rng = node.Get<Vector3>();

			if (rng.x == 0f && rng.y == 0f || (tier >= rng.x && tier <= rng.y))
			{
				if (val == null || val(node))
				{
					max += rng.z;
					choices.Add(node);
				}
			}
		}

		// No weighted choice in range: fall back to entries whose tier range is below the current
		// tier.
		if (max == 0f)
		{
			// Step 2: Look for a choice with the highest tier that's still below the threshold
			float highest = 0f;
			float lowest = float.MaxValue;

			foreach (DataNode node in collection.children)
			{
				Vector3 rng = node.Get<Vector3>();

				if (tier >= rng.x && highest < rng.y)
				{
					if (val == null || val(node))
					{
						highest = rng.y;
					}
				}
				else if (goBelowThreshold && tier < rng.x && lowest > rng.x)
				{
					if (val == null || val(node))
					{
						lowest = rng.x;
					}
				}
			}

			// Add all choices that have the sufficiently high threshold
			foreach (DataNode node in collection.children)
			{
				Vector3 rng = node.Get<Vector3>();

				if (tier >= rng.x && highest <= rng.y)
				{
					if (val == null || val(node))
					{
						max += rng.z;
						choices.Add(node);
					}
				}
			}

			// Still nothing and allowed: use the entries with the lowest starting tier above the
			// current one.
			if (max == 0f && goBelowThreshold)
			{
				// Add all choices that go below this tier
				foreach (DataNode node in collection.children)
				{
					Vector3 rng = node.Get<Vector3>();

					if (rng.x <= lowest)
					{
						if (val == null || val(node))
						{
							max += rng.z;
							choices.Add(node);
						}
					}
				}
			}
		}

		// If we have valid raiders, pick one
		if (max > 0f)
		{
			// Pick a random number that's somewhere in the sum
			float cutoff = Random.value;
			// Weights totalling 1 or less are treated as probabilities, so the pick can fail and
			// return null.
			if (max > 1f) cutoff *= max;

			// Subtract all probabilities from the sum, returning when the cutoff is reached
			foreach (DataNode choice in choices)
			{
				Vector3 rng = choice.Get<Vector3>();
				cutoff -= rng.z;
				if (cutoff > 0f) continue;
				return choice;
			}
		}
		return null;
	}

	static public DataNode GetRandomRaiderTemplate (int tier = -1)
	{
		if (tier < 0)
		{
			var player = ControllableEntity.mine;
			tier = (player != null) ? Mathf.RoundToInt(player.lootTier) : 0;
		}
		// Tiers above 20 are clamped so high-level players still find templates.
		if (tier > 20) tier = 20;

		DataNode raiders = Game.GetConfig("Raiders", false);
		if (raiders == null) { Debug.LogError("Raiders section is missing in the config file"); return null; }

		float choice = 0f;

		for (int rnd = 0; rnd < raiders.children.size; ++rnd)
		{
			var node = raiders.children.buffer[rnd];
			Vector3 rng = node.Get<Vector3>();

			if (tier < rng.x || tier > rng.y)
				continue;

			choice += rng.z;
		}

		if (choice == 0f)
		{
			Debug.LogError("No valid raider choice for tier " + tier);
			return null;
		}

		// Weighted pick: for weights 1 and 3, a cutoff of 2.0 passes the first and selects the
		// second.
		float cutoff = choice * Random.value;

		for (int rnd = 0; rnd < raiders.children.size; ++rnd)
		{
			var node = raiders.children.buffer[rnd];
			Vector3 rng = node.Get<Vector3>();

			if (tier < rng.x || tier > rng.y)
				continue;

			cutoff -= rng.z;

			if (cutoff <= 0f)
				return GetRaiderTemplate(node.name, tier);
		}
		return null;
	}

	static public DataNode GetRaiderTemplate (string name, int tier)
	{
		name = "Export/" + name;
		var t = UnityTools.LoadBinary(name);
		
		DataNode header = DataNode.Read(t);

		// Parse the specified template, decide on all dynamic parts, and return the template
		if (header == null || header.children.size < 1)
		{
			Debug.LogError("Unable to parse " + name);
			return null;
		}

		// Loading parts information enables us to decide what we need to use in the group,
		// such as models or turrets. Combine the result with a consistent seed.
		DataNode parts = Game.GetConfig("Parts", false);
		if (parts == null) { Debug.LogError("Parts section is missing in the config file"); return null; }

		// Pick a random seed
		int seed = Random.Range(0, 100000000);

		for (int b = 0; b < header.children.size; ++b)
		{
			var node = header.children.buffer[b];
			string partName = node.Get<string>();

			// Part doesn't exist
			DataNode part = parts.GetChild(partName, false);
			if (part == null) continue;

			// Consistent seed
			RandomGenerator rng = new RandomGenerator((uint)(seed + partName.GetHashCode()));

			// Update the value
			header.children.buffer[b].value = PrefabManager.ChoosePart(part, tier, rng.value);
		}

		// Return the updated template
		return header;
	}

	static public void SpawnEncounter (DataNode data, GameTools.ExportCallback callback = null, bool isEnemy = true)
	{
		var player = ControllableEntity.mine;
		int lootTier = (player != null) ? Mathf.RoundToInt(player.lootTier) : 0;
		SpawnEncounter(GetRandomRaiderTemplate(lootTier), data, lootTier, lootTier, 1f, 1f, callback, isEnemy);
	}

	static public void SpawnEncounter (DataNode template, DataNode data, GameTools.ExportCallback callback = null, bool isEnemy = true)
	{
		var player = ControllableEntity.mine;
		int lootTier = (player != null) ? Mathf.RoundToInt(player.lootTier) : 0;
		SpawnEncounter(template, data, lootTier, lootTier, 1f, 1f, callback, isEnemy);
	}

	static public bool SpawnEncounter (DataNode template, DataNode data, int tier, int lootTier, float hpScale = 1f, float dmgScale = 1f, GameTools.ExportCallback callback = null, bool isEnemy = true, float distance = 150f)
	{
		Vector3D pos = Vector3D.zero;
		Quaternion rot = Quaternion.identity;
		int channelID = 0;

		// 20 tries
		for (int i = 0; i < 20; ++i)
		{
			// Pick a destination point the specified distance away
			pos = FloatingOrigin.truePosition;
			Vector3 dir = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
			pos += dir * distance;
			pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z, false) + 20f;
			rot = Quaternion.LookRotation(-dir);

			// In the open world the channel is the terrain tile; instances use the instance ID as
			// channel.
			channelID = (WorldGenerator.instanceID == 0 ? ProceduralTerrain.GetTileID(pos.x, pos.z) : WorldGenerator.instanceID);

			// Only spawn the encounter if the tile is loaded
			if (TNManager.IsInChannel(channelID, false))
			{
				GameFaction zone = GameFaction.Find(data.GetChild("faction", false));
				// Faction 1 is used when the data names no known faction.
				uint factionID = (zone != null) ? zone.uid : 1;

				return GameTools.ImportGroup(template, pos, rot, factionID, channelID, false, false,
					delegate (DataNode node)
					{
						DataNode vData = node.GetHierarchy<DataNode>("Args/data");

						foreach (DataNode child in data.children)
						{
							// Skip the choices and raid flag, it would be weird for a friendly drop to be choosing raiders,
							// or for a raid to announce itself at the outpost that spawns it.
							if (child.name == "choices" || child.name == "raid" || child.name == "outpost")
								continue;

							DataNode clone = child.Clone();
							// Config values replace any same-named template values rather than
							// duplicating them.
							if (vData.GetChild(clone.name, false) != null)
								vData.RemoveChild(clone.name);
							vData.children.Add(clone);
						}

						// Encounter spawn time
						vData.SetChild("creatorID", MyPlayer.accountID);
						vData.SetChild("spawn", TNManager.serverTime / 1000);

						// Tile this encounter is spawned on
						vData.SetChild("tile", channelID);
						vData.SetChild("faction", factionID);

						// Pick a random seed value to use for part selection
						vData.SetChild("seed", Random.Range(10000, 10000000));

						// Loot multiplier
						vData.SetChild("tier", tier);
						vData.SetChild("lt", lootTier);

						// Raiders get their multipliers assigned separately
						vData.SetChild("hps", GetHealthScale(tier, isEnemy) * hpScale);
						vData.SetChild("dmg", GetDamageScale(tier, isEnemy) * dmgScale);

						// If the config doesn't specify the name, generate it
						if (data.GetChild("name", false) == null)
							vData.SetChild("name", Game.GenerateRandomName(null));

						// Delete it after some time
						DataNode attach = vData.GetChild("Attach", true);
						attach.SetChild("TimeLimitedObject", true);

						if (callback != null) callback(vData);
						return;
					}
				);
			}
		}
		return false;
	}

	/// <summary>
	/// Random timer based spawner. Ticks once every 5 seconds.
	/// </summary>

	void PeriodicUpdate ()
	{
		if (TNManager.GetServerData<bool>("tutorial")) return;

		int gef = GameServerConfig.encounterFrequency;

		if (gef > 0)
		{
			// Server time is in milliseconds; the encounter schedule is kept in seconds.
			long now = TNManager.serverTime / 1000;
			long pe = TNManager.GetPlayerData<long>("enc");

			if (pe < now)
			{
				var player = ControllableEntity.mine;
				// Next encounter in 80% to 120% of the configured frequency; this is saved even if
				// nothing spawns.
				long next = now + Mathf.RoundToInt(gef * Random.Range(0.8f, 1.2f));
				TNManager.SetPlayerData("enc", next);

				// Loading or idle players skip this slot instead of getting an encounter later.
				if (UILoadingScreen.isVisible || Drararix.InputManager.isIdle)
					return;

				if (player != null && player.isControlledByMe && player.tno.canSend && !player.isInCombat)
				{
					if (WorldGenerator.instanceID == 0)
					{
						TNManager.SetPlayerData("enc", next);

						if (!GameOptions.creativeMode)
						{
							bool firstTime = !TNManager.GetPlayerData<bool>("igr");

							if (firstTime)
							{
								TNManager.SetPlayerData("igr", true);
								Spawn(true);
							}
							else Spawn();
						}
					}
				}
			}
		}
	}

	public delegate bool Validator (DataNode d);
}

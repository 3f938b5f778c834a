using System.Collections.Generic;
using UnityEngine;
using TNet;

/// <summary>
/// Attach this script to the player to have it auto-spawn loot around the player and throughout the map.
/// </summary>

public class WorldLootSpawner : MonoBehaviour
{
	static int mSpawnMask = 0;

	/// <summary>
	/// Mask used to check for collision when placing loot.
	/// </summary>

	[Tooltip("Mask used to check for collision when placing loot")]
	public LayerMask collisionMask;


	/// <summary>
	/// How many seconds has to pass before shared loot will respawn in the region.
	/// </summary>

	[Tooltip("How many seconds has to pass before shared loot will respawn in the region")]
	public int sharedRespawn = 2 * 60 * 60;

	/// <summary>
	/// How often should private loot be spawned past the minimum travel distance.
	/// </summary>

	[Tooltip("Interval range in seconds when a random private loot item will be spawned somewhere near the player")]
	public Vector2 privateInterval = new Vector2(150f, 300f);

	/// <summary>
	/// X = minimum, Y = maximum, Z = despawn radius. Specifies a particular range from which to spawn the loot and how far the player has to travel before the object gets deleted.
	/// </summary>

	[Tooltip("X and Y specify min and max spawn range for private loot. Z specifies the maximum distance before it gets deleted.")]
	public Vector3 privateLootRange = new Vector3(100f, 200f, 300f);

	/// <summary>
	/// Private loot count specifies how many private loot objects can exist around the player at any moment.
	/// </summary>

	[Tooltip("How many private loot items will exist around the player at the same time")]
	public int privateLootCount = 4;

	/// <summary>
	/// List of private loot nodes.
	/// </summary>

	[DoNotObfuscate]
	[System.Serializable]
	public class Entry
	{
		[Tooltip("Prefab that will be instantiated")]
		public GameObject prefab0;

		[HideInInspector]
		[Tooltip("Prefab that will be instantiated")]
		public string prefab1;

		[System.NonSerialized]
		public WorldLoot loot;

		[Range(0f, 1f)]
		[Tooltip("Chance that this object will be spawned")]
		public float chance = 0.1f;
	}

	[DoNotObfuscate]
	[System.Serializable]
	public class Protector
	{
		public GameObject prefab0;

		[HideInInspector]
		public string prefab1;

		[Tooltip("How much HP the player needs to have in order to spawn this protector")]
		public Vector2 playerHP;

		[Range(0f, 1f)]
		public float chance = 0.2f;
	}

	[DoNotObfuscate]
	[Tooltip("List of built-in objects that will be spawned only for the player and directly in the player's vicinity.")]
	public System.Collections.Generic.List<Entry> privateLoot = new System.Collections.Generic.List<Entry>();

	[DoNotObfuscate]
	[Tooltip("List of possible loot protectors that can be spawned along with the loot, effectively guarding it")]
	public System.Collections.Generic.List<Protector> protectors = new System.Collections.Generic.List<Protector>();
	Vector3D mLastPlayerPos;

	/// <summary>
	/// Delegate used when the world loot spawner is initialized.
	/// Upon its request, more loot nodes can be added.
	/// </summary>

	public delegate void OnInit (WorldLootSpawner w);
	[DoNotObfuscate] static public OnInit onInit;

	/// <summary>
	/// Remember the player's position and schedule the first private loot spawn.
	/// </summary>

	protected void OnEnable ()
	{
		if (onInit != null) onInit(this);
		mLastPlayerPos = FloatingOrigin.truePosition;
		// First spawn is delayed by a random interval so it does not fire immediately on enable.
		Invoke("SpawnPrivateLoot", Random.Range(privateInterval.x, privateInterval.y));
	}

	/// <summary>
	/// Cancel the scheduled loot spawning.
	/// </summary>

	protected void OnDisable () { CancelInvoke(); }

	[DoNotObfuscate]
	protected void SpawnPrivateLoot () { SpawnPrivateLoot(null); }

	/// <summary>
	/// Private loot is such loot that is spawned for the sole player.
	/// </summary>

	[DoNotObfuscate]
	protected void SpawnPrivateLoot (InventoryItem item)
	{
		// While loading, or inside a non-zero world instance, spawning is skipped but rescheduled
		// so the cycle keeps running.
		if (UILoadingScreen.isVisible || WorldGenerator.instanceID != 0)
		{
			Invoke("SpawnPrivateLoot", Random.Range(privateInterval.x, privateInterval.y));
			return;
		}

		Vector3D pos = FloatingOrigin.truePosition;
		// Loot spawns only after the player has moved more than the minimum range (100 by default)
		// since the last successful spawn.
		if (Vector3D.Distance(pos, mLastPlayerPos) > privateLootRange.x)
		{
			float chanceSum = 0f;

			for (int i = 0, imax = privateLoot.Count; i < imax; ++i)
				chanceSum += privateLoot[i].chance;

			if (chanceSum > 0f)
			{
				// A weighted pick: val is walked down through the chances, e.g. chances 0.1 and
				// 0.3 with val 0.25 skip the first (val becomes 0.15) and select the second.
				float val = Random.value * chanceSum;

				// Ensure that there isn't too much loot in the area
				if (WorldLoot.list.size < privateLootCount)
				{
					// Cache these values as we'll be using them during the loop
					int maxUFOs = GameServerConfig.ufoCount;
					float ufoChance = GameServerConfig.ufoChance;

					for (int i = 0, imax = privateLoot.Count; i < imax; ++i)
					{
						Entry ent = privateLoot[i];

						// IsValid also fills in ent.loot, so it must run before ent.loot is read.
						if (!IsValid(ent)) continue;

						if (ent.loot != null)
						{
							// Do we want to spawn this loot this time around?
							if (val < ent.chance)
							{
								bool placed = false;

								Vector3 ePos;
								Quaternion eRot;
								DataNode data;

								// Try to find a suitable spawn location
								if (ent.loot.ChooseSpawnPosition(collisionMask, privateLootRange.x, privateLootRange.y, out ePos, out eRot, out data))
								{
									if (ent.loot.placement == WorldLoot.Placement.Land)
									{
										// Land loot needs terrain height above about zero and
										// water loot below it; a rejected entry skips to the next
										// entry instead of retrying.
										if (ePos.y < -0.01f) continue;
									}
									else if (ent.loot.placement == WorldLoot.Placement.Water)
									{
										if (ePos.y > 0.01f) continue;
									}

									// Create the loot item with a short lifetime
									Vector3D aPos = FloatingOrigin.positionOffset + ePos;

									// Don't spawn loot close to outposts or villages
									FactionOutpost outpost = FactionOutpost.Find(aPos);
									if (outpost != null) continue;

									WorldLoot.CreatePrivate(ent.prefab1, ePos, eRot, item, data);
									// The travel reference is updated only on success, so failed
									// attempts keep trying on every interval.
									mLastPlayerPos = pos;
									placed = true;

									if (LootProtectorAI.list.size < maxUFOs && Random.value < ufoChance)
									{
										SpawnProtector(aPos);
									}
								}
								else
								{
									Debug.Log("Failed to spawn " + ent.loot.name, ent.loot);
								}

								// Either we've found a position for this object, or we gave up trying
								if (placed) break;
							}
							else // The value is now smaller than the chance for this entry
							{
								val -= ent.chance;
							}
						}
					}
				}
			}
		}

		// More loot, anywhere around the player (after a random amount of time)
		Invoke("SpawnPrivateLoot", Random.Range(privateInterval.x, privateInterval.y));
	}

	/// <summary>
	/// Spawn the loot protector.
	/// </summary>

	public void SpawnProtector (Vector3D pos, string prefab = null, ControllableEntity.OnSetCreateData callback = null, bool force = false)
	{
		// In the open world the channel is the terrain tile; inside an instance it is the instance
		// ID, and nothing spawns unless the player is in that channel.
		int channelID = (WorldGenerator.instanceID == 0) ? ProceduralTerrain.GetTileID(pos.x, pos.z) : WorldGenerator.instanceID;
		if (!TNManager.IsInChannel(channelID, false)) return;

		// Don't spawn a guard if one already exists, unless forced
		if (force || LootProtectorAI.list.size == 0)
		{
			// If no prefab is provided, use whichever one gets randomly selected
			if (string.IsNullOrEmpty(prefab))
			{
				Protector p = GetRandomProtector();
				if (p == null || !IsValid(p)) return;
				prefab = p.prefab1;
			}

			// Find the patch
			double minX, maxX, minZ, maxZ;
			var tile = (WorldGenerator.instanceID == 0) ?
				Drararix.MeshTerrain.GetPatch(channelID) :
				Drararix.MeshTerrain.GetPatch(pos.x, pos.z);

			if (tile == null) return;

			minX = tile.minX;
			maxX = tile.maxX;
			minZ = tile.minZ;
			maxZ = tile.maxZ;

			// Try to find an appropriate position
			for (int b = 0; b < 20; ++b)
			{
				// Pick a random spot in the tile
				pos.x = minX + (maxX - minX) * (0.1f + 0.8f * Random.value);
				pos.z = minZ + (maxZ - minZ) * (0.1f + 0.8f * Random.value);

				// Don't spawn the guard in areas with outposts -- it's too annoying
				if (!force)
				{
					FactionOutpost outpost = FactionOutpost.Find(pos);
					if (outpost != null) continue;
				}

				// Spawned 10 units above the terrain and rejected if a 3 unit sphere hits anything
				// on the spawn layers.
				pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z, false) + 10f;

				if (mSpawnMask == 0)
				{
					mSpawnMask = LayerMask.GetMask("Terrain", "Default", "Vehicle", "Structural", "Platform");
				}

				// Pick a different spot if we are about to spawn something into an obstacle
				if (Physics.CheckSphere(pos - FloatingOrigin.positionOffset, 3f, mSpawnMask)) continue;

				Vector2 rand = Random.insideUnitCircle;
				Vector3 dir = new Vector3(rand.x, 0f, rand.y);

				ControllableEntity.Create(prefab, pos, Quaternion.LookRotation(dir), (DataNode data) =>
				{
					// Server time is divided by 1000, storing spawn time in seconds if serverTime
					// is milliseconds.
					data.SetChild("spawn", TNManager.serverTime / 1000);
					data.SetChild("tile", channelID);
					data.SetChild("origin", pos);
					data.SetChild("faction", 1);

					if (callback != null) callback(data);
				});
				break;
			}
		}
	}

	/// <summary>
	/// Randomly select a protector based on the player's current HP.
	/// </summary>

	Protector GetRandomProtector ()
	{
		ControllableEntity player = ControllableEntity.mine;
		// Player strength is max HP plus shields divided by hpScale; with no player it is 0 and
		// only protectors whose range includes 0 are eligible.
		double playerHP = (player != null) ? player.maxHP + player.maxShields: 0.0;
		playerHP /= GameServerConfig.hpScale;
		float chance = 0f;

		foreach (var p in protectors)
		{
			if (playerHP < p.playerHP.x || playerHP > p.playerHP.y) continue;
			chance += p.chance;
		}

		if (chance == 0f) return null;
		// Second pass subtracts the same weights in the same order, so the filter in both loops
		// must stay identical.
		chance *= Random.value;

		foreach (var p in protectors)
		{
			if (playerHP < p.playerHP.x || playerHP > p.playerHP.y) continue;
			chance -= p.chance;
			if (chance < 0f) return p;
		}
		return null;
	}

	/// <summary>
	/// Check to see if there is a valid prefab in the entry.
	/// </summary>

	bool IsValid (Entry ent, bool addWorldLoot = true)
	{
		if (ent.prefab0 == null)
		{
			// Either the object reference or the name may be set; each is resolved from the other
			// through PrefabManager and cached in the entry.
			if (string.IsNullOrEmpty(ent.prefab1)) return false;
			PrefabManager.Prefab p = PrefabManager.Get(ent.prefab1);
			if (p == null)
			{
				Debug.LogWarning("Unable to load " + ent.prefab1);
				return false;
			}
			GameObject go = p.prefab;
			ent.prefab0 = go;
		}

		if (string.IsNullOrEmpty(ent.prefab1))
		{
			if (ent.prefab0 == null) return false;
			PrefabManager.Prefab p = PrefabManager.Get(ent.prefab0.name);
			if (p == null)
			{
				Debug.LogWarning("Unable to load " + ent.prefab0.name);
				return false;
			}
			ent.prefab1 = p.name;
		}

		if (addWorldLoot && ent.loot == null)
		{
			ent.loot = ent.prefab0.GetComponent<WorldLoot>();
			// A plain WorldLoot is added to the prefab asset itself when missing, so later calls
			// reuse it.
			if (ent.loot == null) ent.loot = ent.prefab0.AddComponent<WorldLoot>();
		}
		return true;
	}

	/// <summary>
	/// Check to see if there is a valid prefab in the entry.
	/// </summary>

	bool IsValid (Protector ent)
	{
		if (ent.prefab0 == null)
		{
			if (string.IsNullOrEmpty(ent.prefab1)) return false;
			PrefabManager.Prefab p = PrefabManager.Get(ent.prefab1);
			if (p == null)
			{
				Debug.LogWarning("Unable to load " + ent.prefab1);
				return false;
			}
			GameObject go = p.prefab;
			ent.prefab0 = go;
		}

		if (string.IsNullOrEmpty(ent.prefab1))
		{
			if (ent.prefab0 == null) return false;
			PrefabManager.Prefab p = PrefabManager.Get(ent.prefab0.name);
			if (p == null)
			{
				Debug.LogWarning("Unable to load " + ent.prefab0.name);
				return false;
			}
			ent.prefab1 = p.name;
		}
		return true;
	}
}

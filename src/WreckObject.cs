/*
 * A wreck entity that, once healed to full HP, is replaced by the vehicle prefab named in
 * vehicleName. That prefab's FactionObject is resolved lazily in OnStart or CalculateBaseMass and
 * reused for mass, tooltip text and a fallback repair cost. Physics stays kinematic until the
 * wreck is within a horizontal radius of the floating origin. Leaving that radius can destroy the
 * wreck through its TransferableObject. InfrequentUpdate stamps an expiry time on the owner's side
 * and removes expired wrecks with no player-controlled entity nearby. When techName is set,
 * healing is ignored unless the healer's faction has that tech.
 */
using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// Object that can be repaired with resources to turn it into a different object.
/// </summary>

[RequireComponent(typeof(TNObject), typeof(TNBehaviour))]
public class WreckObject : ControllableEntity
{
	[Header("Wreck Object")]
	[Tooltip("Name of the vehicle that will be spawned once this one is fully repaired")]
	public string vehicleName;
	[Tooltip("If set, this value will be used to override the object's mass instead of calculating it. This value is in tons, matching the rigidbody's mass.")]
	public float massOverride = 0f;
	[Tooltip("Additional vertical offset to apply to the spawned object when it's repaired")]
	public float verticalOffset = 0f;
	[Tooltip("Technology that must be unlocked before this vehicle can be repaired")]
	public string techName;

	/// <summary>
	/// Filled in OnStart and emptied in OnDestroy, so a wreck is listed only after it has started.
	/// </summary>
	[System.NonSerialized] static public List<WreckObject> list = new List<WreckObject>();

	[System.NonSerialized] protected PrefabManager.Prefab mPrefab;
	[System.NonSerialized] protected FactionObject mFO;
	/// <summary>
	/// Mirrors whether the rigidbody is currently non-kinematic; Update compares against it to
	/// react only on changes.
	/// </summary>
	[System.NonSerialized] protected bool mUsePhysics;

	/// <summary>
	/// Relies on mFO having been resolved by OnStart or CalculateBaseMass.
	/// </summary>
	public override string visibleName { get { return Localization.Format("WreckedX", mFO.visibleName); } }

	public override GameFaction faction { get { return null; } }

	public override uint factionID { get { return 0; } }

	/// <summary>
	/// Adds the tech requirement, checked against the local player's faction; with no faction,
	/// repair is refused.
	/// </summary>
	public override bool canCurrentlyRepair
	{
		get
		{
			if (!base.canCurrentlyRepair) return false;

			if (!string.IsNullOrEmpty(techName))
			{
				GameFaction faction = GameFaction.mine;
				return faction != null && faction.HasTech(techName);
			}
			return true;
		}
	}

	/// <summary>
	/// The override is in tons, so 2.5 gives 2500. Otherwise the repaired vehicle's base mass is
	/// used. Without a FactionObject, the rigidbody mass ×1000 applies only while the current base
	/// mass is under 101, so a larger value is kept.
	/// </summary>
	protected override void CalculateBaseMass()
	{
		if (massOverride > 0f)
		{
			mBaseMass = massOverride * 1000.0;
		}
		else
		{
			if (mFO == null && mPrefab == null)
			{
				mPrefab = PrefabManager.Get(vehicleName);

				if (mPrefab != null)
				{
					mFO = mPrefab.prefab.GetComponent<FactionObject>();
				}
			}

			if (mFO != null)
			{
				mBaseMass = mFO.baseMass;
			}
			else if (mBaseMass < 101.0)
			{
				mBaseMass = mRb.mass * 1000.0;
			}
		}
	}

	protected override void Awake ()
	{
		base.Awake();
		mPercentHP = 0.0001;
		mUsePhysics = false;
		// Kinematic until Update finds the wreck close enough to simulate.
		rb.isKinematic = true;
	}

	/// <summary>
	/// Ideally we would stop all updates, but since there is a delay between the server and the proxies, some Y-axis offset is considered allowed.
	/// </summary>

	protected override void Update ()
	{
		if (UILoadingScreen.isVisible)
		{
			// Disable physics, it will be re-evaluated later on
			if (mUsePhysics)
			{
				// Clearing the flag makes the next frame after loading re-enable physics if the
				// wreck is in range.
				mUsePhysics = false;
				rb.isKinematic = true;
			}
		}
		else if (!tno.hasBeenDestroyed)
		{
			Vector3 localPos = trans.position - FloatingOrigin.localPosition;
			float sqrDist = localPos.x * localPos.x + localPos.z * localPos.z;
			// Squared horizontal distances are compared. An offset of (150, 170) gives 51400,
			// beyond 220² = 48400 in the main world but within 300² = 90000 in an instance.
			float threshold = (WorldGenerator.instanceID == 0) ? 220 : 300;
			bool enable = sqrDist < threshold * threshold;

			if (mUsePhysics != enable)
			{
				mUsePhysics = enable;
				rb.isKinematic = !enable;

				// Only the owner that can send, and only on the switch to kinematic, may destroy
				// the wreck for going out of bounds.
				if (!enable && tno.isMine && tno.canSend)
				{
					var tob = GetComponent<TransferableObject>();

					if (tob.oobAction == TransferableObject.OutOfBoundsAction.Destroy && tob.CanDestroy())
					{
						tno.DestroySelf();
					}
				}
			}

			if (mUsePhysics) DoFrequentUpdate();
		}
	}

	public override void OnStart ()
	{
		base.OnStart();
		list.Add(this);

		if (mFO == null)
		{
			mPrefab = PrefabManager.Get(vehicleName);

			if (mPrefab == null || mPrefab.prefab == null)
			{
				Debug.LogError("Prefab not found: " + vehicleName, this);
				return;
			}

			mFO = mPrefab.prefab.GetComponent<FactionObject>();
		}

		if (mFO == null)
		{
			Debug.LogError("Faction object is missing", mPrefab.prefab);
			return;
		}

		// When the wreck has no repair resources of its own, it copies the vehicle's into a new
		// array, so its array is not the prefab's.
		CraftingRequirement obj = cr;

		if (obj != null && (obj.resources == null || obj.resources.Length == 0))
		{
			CraftingRequirement other = mFO.cr;

			if (other != null && other.resources != null && other.resources.Length != 0)
			{
				int len = other.resources.Length;
				obj.resources = new CompoundRecord[len];
				System.Array.Copy(other.resources, obj.resources, len);
			}
			else
			{
				Debug.LogWarning("No resources specified that would repair " + localizedName, this);
			}
		}
	}

	protected override void OnDestroy ()
	{
		base.OnDestroy();
		list.Remove(this);
	}

	public override void InfrequentUpdate ()
	{
		base.InfrequentUpdate();

		if (!tno.canSend) return;
		// Pulls an exactly full HP value back to 0.999.
		if (mPercentHP == 1.0) mPercentHP = 0.999;

		// If this wreck doesn't expire, there is nothing left to do
		if (!tno.Get("expires", true)) return;

		// Wrecks automatically expire
		long exp = Get("exp", -1L);

		// -1 means unset; 18,000,000 ms of server time is the five hours.
		if (exp == -1L)
		{
			// No expiration time has been set yet, so give this wreck 5 hours
			if(tno.isMine) Set("exp", TNManager.serverTime + 18000000L);
		}
		else if (exp < TNManager.serverTime && tno.isMine)
		{
			Vector3 loc = trans.position;
			float dist = 100.0f;

			foreach (var w in ControllableEntity.list)
			{
				// We have found a player owned object within the area, so the wreck has a longer lifetime now
				Player player = w.mainPlayer;
				// Any vehicle or wreck with a main player within 100 units keeps this expired wreck
				// alive until the next check.
				if (player != null && w.GetSqrDistanceTo(loc) < dist * dist) return;
			}

			// If we don't see any player-owned objects within 100 meters, then this object should go away as well
			DestroySelf();
		}
	}

	/// <summary>
	/// Only Healing is gated; every other damage type passes straight to the base.
	/// </summary>
	public override void ApplyDamage (double amount, DamageResistance.DamageType type, FactionObject source = null, bool crit = false, bool force = false)
	{
		// Some wreck objects can't be repaired until a specific tech is unlocked
		if (!string.IsNullOrEmpty(techName) && type == DamageResistance.DamageType.Healing)
		{
			if (source == null) return;
			GameFaction faction = source.faction;
			if (faction == null || !faction.HasTech(techName)) return;
		}

		base.ApplyDamage(amount, type, source, crit, force);
	}

	public override void OnTooltip (bool show)
	{
		if (show)
		{
			var sb = new StringBuilder();

			// The flag and wreckMass are set only while mFO appends its text, and are cleared
			// right after.
			examiningWreck = true;
			wreckMass = mRb.mass * 1000.0;

			if (mFO) mFO.AppendTooltipText(sb);

			examiningWreck = false;

			if (!string.IsNullOrEmpty(tooltipKey))
			{
				if (sb.Length != 0) sb.Append("\n\n");
				GameTools.AppendFootnote(sb, tooltipKey);
			}

			OnFillTooltipText(sb);
			UIGameTooltip.Show(null, Color.white, visibleName, null, sb.ToString(), null, false);
		}
		else
		{
			UIGameTooltip.Hide();
		}
	}

	public void OnFillTooltipText (StringBuilder sb)
	{
		// NeedsPreReq appends a missing-technology line naming the prerequisite or Unknown;
		// Researchable or Researched appends the repair cost; other states add nothing.
		Technology.TechState state = Technology.GetTechState(GameFaction.mine, techName);

		if (state == Technology.TechState.NeedsPreReq)
		{
			string pre = Technology.GetPrerequisite(GameFaction.mine, techName);
			sb.Append("\n\n[i][c][ffcc00]* ");
			sb.Append(Localization.Format("Technology missing", Localization.Get(string.IsNullOrEmpty(pre) ? "Unknown" : pre, true)));
			sb.Append(" *[-][/c][/i]");
		}
		else if (state == Technology.TechState.Researchable || state == Technology.TechState.Researched)
		{
			CraftingRequirement req = cr;

			if (req == null) req = mFO.cr;

			if (req != null)
			{
				if (sb.Length > 0) sb.Append("\n\n");
				sb.Append("[c][i]");
				GameTools.AppendLocalized(sb, "repairCost");
				sb.Append("[/i][/c]\n");
				// The missing share of condition is passed, so a condition of 0.3 gives 0.7.
				sb.Append(CraftingRequirement.ToString(CalculateRepairCost(false), 1f - condition, 1.0, 1.0, 0.0));
			}
		}
	}

	protected override void OnReachedMaxHP (ulong srcID)
	{
		// srcID identifies the repairing entity. The achievement goes to the local player on any
		// client, but only the owner destroys the wreck and spawns the vehicle.
		ControllableEntity vehicle = ControllableEntity.Find(srcID);

		if (vehicle != null)
		{
			if (vehicle == ControllableEntity.mine) Game.UnlockAchievement("ac9", false);
			if (!tno.isMine) return;
			tno.DestroySelf();

			Vector3D pos = truePosition;

			if (verticalOffset > 0f)
			{
				// The offset is applied only when positive, along the game's up direction.
				pos += Game.upDirection * verticalOffset;
			}

			ControllableEntity.Create(vehicleName, pos, trans.rotation,
				delegate (DataNode data)
				{
					data.SetChild("faction", vehicle.factionID);
					// The new vehicle takes the repairer's faction and a random value in [0,
					// int.MaxValue) under "wreck".
					data.SetChild("wreck", (uint)Random.Range(0, int.MaxValue));
				});
		}
	}
}

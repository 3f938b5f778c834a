using UnityEngine;
using TNet;

/// <summary>
/// Radar script that looks for faction objects is possible vicinity and adds them to the list of hostiles it finds.
/// </summary>

public class Radar : MonoBehaviour
{
	// Static detection range
	const float detectionRange = 30f;

	[Tooltip("If true, unit range is going to be based on the turret's range if there is a turret present. Falls back to the specified unitRange otherwise.")]
	public bool basedOnTurret = false;

	[Tooltip("Range of detection for vehicles")]
	public float unitRange = 100f;

	[Tooltip("Range of detection for resources")]
	public float resourceRange;

	[Tooltip("Range at which the resources get identified")]
	public float identifyRange;

	[Tooltip("Optional sensor point transform")]
	public Transform sensorPoint;

	[Tooltip("Passive scanners have a short range, but they don't immediately light up enemies' radars in turn")]
	public bool isPassive = true;

	[System.NonSerialized] public List<FactionObject> hostileList;
	[System.NonSerialized] public List<FactionObject> alliedList;
	[System.NonSerialized] public List<FactionObject> neutralList;
	[System.NonSerialized] public System.Collections.Generic.HashSet<FactionObject> visibleHash;
	[System.NonSerialized] public int hostileVehicles;
	[System.NonSerialized] public int alliedVehicles;
	[System.NonSerialized] public int neutralVehicles;

	// List of all radars
	static public List<Radar> list = new List<Radar>();
	static LayerMask mDefaultMask = (LayerMask)0;

	// Cached value
	protected Transform mTrans;
	protected FactionObject mObj;
	protected VehiclePart mPart;
	protected VehicleAttachmentPoint mAP;

	/// <summary>
	/// Final composite unit range, factoring in the attached turret range and weather.
	/// </summary>

	public float effectiveUnitRange
	{
		get
		{
			if (basedOnTurret)
			{
				VehiclePart part = (mAP != null) ? mAP.functionalPart : mPart;
				VehicleWeaponTurret tur = (part as VehicleWeaponTurret);
				// Turret-based range is never below 100 times weather visibility, and it adds 10
				// beyond the turret's own range.
				return (tur != null) ? Mathf.Max(100f * Weather.visibility, tur.finalRange + 10f) : unitRange;
			}
			return unitRange;
		}
	}

	/// <summary>
	/// Location of the scan effect and other important logic.
	/// </summary>

	public Vector3 scanPosition { get { return (sensorPoint != null) ? sensorPoint.position : transform.position + new Vector3(0f, 2f, 0f); } }

	/// <summary>
	/// Locked on faction object.
	/// </summary>

	public FactionObject fo
	{
		get
		{
			VehiclePart part = (mAP != null) ? mAP.functionalPart : mPart;
			return (part != null) ? part.entity : mObj;
		}
	}

	/// <summary>
	/// Locked on controllable entity.
	/// </summary>

	public ControllableEntity vehicle
	{
		get
		{
			VehiclePart part = (mAP != null) ? mAP.functionalPart : mPart;
			return (part != null) ? part.entity : mObj as ControllableEntity;
		}
	}

	/// <summary>
	/// Vehicle part this radar belongs to, if any.
	/// </summary>

	public VehiclePart part { get { return (mAP != null) ? mAP.functionalPart : mPart; } }

	/// <summary>
	/// Whether the radar is currently operational.
	/// </summary>

	[TNet.DoNotObfuscate]
	public virtual bool isActive
	{
		get
		{
			VehiclePart part = (mAP != null) ? mAP.functionalPart : mPart;

			if (part != null)
			{
				// A passive radar needs no power or activation. It must still be functional, and
				// only turrets and RadarPart count.
				return (isPassive || (part.isActive && part.hasPower)) && part.isFunctional &&
					(part is VehicleWeaponTurret || part is RadarPart);
			}
			else if (mObj != null) return mObj.isActiveAndPowered;
			return false;
		}
	}

	/// <summary>
	/// Visibility check.
	/// </summary>

	static public bool VisibilityCheck (FactionObject source, FactionObject target)
	{
		if (source == null || target == null) return false;

		// Ignore range checks entirely when dealing with vehicles
		var v = source as ControllableEntity;
		var t = target as ControllableEntity;

		// Bit 1 of jammedStatus marks a jammed unit.
		bool jammed = (v != null && (v.jammedStatus & 1) != 0);

		// Always return 'visible' if the vehicle is already attacking this target
		if (v != null && t != null)
		{
			// A target already on the threat list counts as visible even when jammed.
			if (v.ThreatListContains(t, jammed ? 1.0 : 0.0)) return true;
		}

		// Always invisible if this is a vehicle and it's jammed
		if (jammed && source is Vehicle) return false;

		for (int i = 0; i < list.size; ++i)
		{
			Radar r = list.buffer[i];
			if (!r.isActive) continue;

			FactionObject otherFO = r.fo;

			// A target counts as seen if any active friendly, unjammed radar, or this source's own
			// radar, saw it in its last scan.
			if (otherFO == source || otherFO.GetReaction(source) == GameFaction.Reaction.Friendly)
			{
				ControllableEntity ce = otherFO as Vehicle;
				if (ce != null && (ce.jammedStatus & 1) != 0) continue;
				if (r.visibleHash != null && r.visibleHash.Contains(target)) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Start the periodic scan.
	/// </summary>

	protected void Awake ()
	{
		// The random start delay spreads the one-second scans of many radars across frames.
		InvokeRepeating("PeriodicScan", Random.Range(0.1f, 1.1f), 1f);
	}

	/// <summary>
	/// Add this radar to the list on start.
	/// </summary>

	protected virtual void OnEnable () { list.Add(this); }

	/// <summary>
	/// Remove this radar from the list.
	/// </summary>

	protected virtual void OnDisable () { list.Remove(this); }

	/// <summary>
	/// Periodic scan, run on repeat. It's not kept in Update simply because it can be heavy on performance.
	/// </summary>

	protected virtual void PeriodicScan ()
	{
		// Don't scan during loading screens
		if (UILoadingScreen.isVisible) return;

		// This code should not run when inactive to save performance
		if (mTrans == null)
		{
			mTrans = transform;
			// With no sensor point set, the radar's own transform is used, and the 2 m default
			// offset in scanPosition no longer applies.
			if (sensorPoint == null) sensorPoint = mTrans;
			mAP = GetComponentInParent<VehicleAttachmentPoint>();

			if (mAP != null)
			{
				mObj = mAP.entity;
			}
			else
			{
				mPart = GetComponentInParent<VehiclePart>();
				mObj = GetComponentInParent<FactionObject>();
			}
			
			// Radars with no owner turn themselves off. While mTrans is set, this lookup never
			// runs again.
			if (mObj == null && mAP == null)
			{
				enabled = false;
				return;
			}
		}

		if (hostileList != null) hostileList.Clear();
		if (alliedList != null) alliedList.Clear();
		if (neutralList != null) neutralList.Clear();
		if (visibleHash != null) visibleHash.Clear();
		hostileVehicles = 0;
		alliedVehicles = 0;
		neutralVehicles = 0;
		// Results are cleared before the active check, so an inactive radar reports nothing.
		if (!isActive) return;

		// Range that gets modified by weather
		float range = effectiveUnitRange;
		if (range <= 0f) return;

		int stat = 0;
		var ve = vehicle;

		if (ve != null)
		{
			stat = ve.jammedStatus;
		}
		else
		{
			stat = SensorJammer.GetJammedStatus(mObj, 0);
		}

		// A passive scan always tells us about the closest random vehicle
		Vector3 sPos = scanPosition;
		float visibility = Weather.visibility;
		// Scan range is never below detectionRange. For example, range 100 with visibility 0.2
		// gives 30, not 20.
		float baseRange = MathD.Max(detectionRange, range * visibility);
		float bestRangeSq = baseRange * baseRange;

		// This is detectionRange squared. Keep it in step with that constant.
		float staticSq = 900f; // 30.0f ^ 2

		FactionObject mine = fo;

		// Find the closest unit
		for (int i = 0; i < list.size; ++i)
		{
			Radar rad = list.buffer[i];
			// Only active, non-passive radars can be sensed from afar. A passive radar doesn't
			// give itself away.
			if (rad == this || !rad.isActive || rad.isPassive) continue;
			if (rad.fo == null || !rad.fo.isActiveAndPowered) continue;

			Vector3 dir = rad.scanPosition - sPos;
			float dSqr = dir.sqrMagnitude;

			// Can't detect what's too far away
			float far = rad.effectiveUnitRange * visibility;
			// An active radar is found when it is within its own weather-scaled range, capped by
			// this radar's range.
			if (dSqr > Mathf.Min(far * far, bestRangeSq)) continue;

			// Unit is within range
			dSqr = Mathf.Sqrt(dSqr);
			dir /= dSqr;
			var reaction = mine.GetReaction(rad.fo);
			Add(mine, rad.fo, reaction, sPos, dir, dSqr);
		}

		bool jammed = (stat & 1) != 0;

		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			var ce = ControllableEntity.list.buffer[i];

			if (ce == null || ce == mine || !ce.affectsSensors) continue;
			if ((ce is OutpostTurret) && (mine is OutpostTurret)) continue;

			// Ignore inactive and non-powered units
			if (!ce.isActiveAndPowered) continue;

			Vector3 dir = ce.trans.position - sPos;
			// The distance is flat (ignores height) and squared. dir still holds the full 3D
			// offset.
			float sqrDist = ce.GetFlatSqrDistanceTo(sPos);
			float mod = ce.moddedThreatMult;
			bool combat = ce.isInCombat;

			// Units in combat are never stealthier than the normal threat multiplier of 1.
			if (combat && mod < 1f) mod = 1f;
			var reaction = mine.GetReaction(ce);

			// Hostile units that are at least as close as they're supposed to be
			if (mod < 1f)
			{
				// Despite the name, this is a distance, not a square. A multiplier under 1 shrinks
				// the range it can be sensed at.
				float sqrRange = baseRange * mod;

				// If the unit is far away, ignore it
				if (reaction != GameFaction.Reaction.Friendly && sqrDist > sqrRange * sqrRange) continue;

				float d = Mathf.Sqrt(sqrDist);
				
				// Detection chance
				if (isPassive && (reaction != GameFaction.Reaction.Friendly) && d > detectionRange)
				{
					// Don't detect stealthed vehicles or invisible units (or jammed ones)
					if (jammed || (!combat && SensorJammer.MatchStatus(ce, SensorJammer.Status.Stealthed))) continue;
				}

				dir /= d;
				Add(mine, ce, reaction, sPos, dir, d);
			}
			else if (sqrDist <= bestRangeSq) // Closest vehicle. Ignore range though, as that's visually odd
			{
				// Detection chance
				if (isPassive && (reaction != GameFaction.Reaction.Friendly) && sqrDist > staticSq)
				{
					// Don't detect stealthed vehicles or invisible units (or jammed ones)
					if (jammed || (!combat && SensorJammer.MatchStatus(ce, SensorJammer.Status.Stealthed))) continue;
				}

				// If jammed, jammed units can't detect anything but other vehicles that are close enough
				if (isPassive && (stat & 1) != 0 && sqrDist > staticSq) continue;

				// It's a match
				float d = Mathf.Sqrt(sqrDist);
				dir /= d;
				Add(mine, ce, reaction, sPos, dir, d);
			}
		}
	}

	/// <summary>
	/// Add a new target to the radar contacts list.
	/// </summary>

	protected void Add (FactionObject mine, FactionObject target, GameFaction.Reaction reaction, Vector3 pos, Vector3 dir, float distance)
	{
		// Each target is added only once per scan.
		if (visibleHash != null && visibleHash.Contains(target)) return;

		// Range that gets modified by weather
		float mod = effectiveUnitRange;

		if (mod < distance) return;
		// Within detectionRange a unit is always seen. Beyond it, a line-of-sight check or raycast
		// decides.
		bool detected = (distance < detectionRange);

		if (!detected)
		{
			if (mDefaultMask == (LayerMask)0) mDefaultMask = LayerMask.GetMask("Terrain", "Structural", "Platform");
			var v = target as ControllableEntity;

			// Vehicles have a more precise visibility check
			if (v != null)
			{
				// Can't see this exact vehicle, even if it's close: it's behind an obstacle
				detected = v.CheckLOSFrom(pos, mDefaultMask);
			}
			else
			{
				// Sanity check: does a raycast actually match the detection?
				detected = !Physics.Raycast(pos, dir, distance, mDefaultMask, QueryTriggerInteraction.Ignore);
			}
		}

		// Target detected!
		if (detected)
		{
			// Allow for the possibility that the radar spots two things at once
			if (visibleHash == null) visibleHash = new System.Collections.Generic.HashSet<FactionObject>();
			visibleHash.Add(target);

			if (reaction == GameFaction.Reaction.Friendly)
			{
				if (alliedList == null) alliedList = new List<FactionObject>();
				alliedList.Add(target);
				if (target is Vehicle) ++alliedVehicles;
			}
			else if (reaction == GameFaction.Reaction.Hostile)
			{
				var mv = mine as ControllableEntity;
				var tv = target as ControllableEntity;

				// NOTE: All checks below are disabled if this is a resource, not a vehicle
				if (tv != null && !tv.isInCombat)
				{
					float m = tv.moddedThreatMult;

					// If the unit is not considered a threat at the moment, skip it
					if (m == 0f || (m < 1f && mod * m < distance)) return;
				}

				if (hostileList == null) hostileList = new List<FactionObject>();
				hostileList.Add(target);

				if (tv != null && tv.isAThreat && mv != null && mv.isAThreat &&
					mv.combatRole != ControllableEntity.CombatRole.Passive &&
					tv.combatRole != ControllableEntity.CombatRole.Passive)
				{
					if (target is Vehicle) ++hostileVehicles;

					// Append this vehicle to the attack list, prioritizing it a little more
					if (mv.isAIControlled || tv.GetThreat(mv) != 0.0)
						mv.AddThreat(tv, 0.0, 5f);
				}
			}
			else
			{
				if (neutralList == null) neutralList = new List<FactionObject>();
				neutralList.Add(target);
				if (target is Vehicle) ++neutralVehicles;
			}
		}
	}

	/// <summary>
	/// Whether the radar will scan for resources regardless of their size.
	/// </summary>

	static public bool scanResources
	{
		get
		{
			// -1 means the setting has not been read yet. The stored preference defaults to on.
			if (mScanResources == -1) mScanResources = PlayerPrefs.GetInt("scanRes", 1);
			return mScanResources == 1;
		}
		set
		{
			int val = value ? 1 : 0;

			if (mScanResources != val)
			{
				mScanResources = val;
				PlayerPrefs.SetInt("scanRes", val);
			}
		}
	}

	/// <summary>
	/// Whether the radar will scan for containers.
	/// </summary>

	static public bool scanContainers
	{
		get
		{
			if (mScanContainers == -1) mScanContainers = PlayerPrefs.GetInt("scanCon", 1);
			return mScanContainers == 1;
		}
		set
		{
			int val = value ? 1 : 0;
			
			if (mScanContainers != val)
			{
				mScanContainers = val;
				PlayerPrefs.SetInt("scanCon", val);
			}
		}
	}

	/// <summary>
	/// Whether the radar will scan for resources regardless of their size.
	/// </summary>

	static public bool scanFarResources
	{
		get
		{
			if (mScanFar == -1) mScanFar = PlayerPrefs.GetInt("scanFar", 1);
			return mScanFar == 1;
		}
		set
		{
			int val = value ? 1 : 0;

			if (mScanFar != val)
			{
				mScanFar = val;
				PlayerPrefs.SetInt("scanFar", val);
			}
		}
	}

	// Cached values to save on PlayePrefs.GetInt calls
	[System.NonSerialized] static int mScanResources = -1;
	[System.NonSerialized] static int mScanContainers = -1;
	[System.NonSerialized] static int mScanFar = -1;
}

using UnityEngine;
using TNet;

/// <summary>
/// Placing an object into the scene makes it lootable.
/// </summary>

[RequireComponent(typeof(Rigidbody))]
public class WorldLoot : TNBehaviour
{
	public enum Placement
	{
		Any,
		Land,
		Water,
	}

	[Tooltip("Basic placement type. Will check to see if the terrain's min-max height is within the expected value")]
	public Placement placement;
	[Tooltip("Height offset for loot placement, if desired")]
	public float placementHeight = 0f;
	[Tooltip("Whether the rotation will be on all 3 axes, or just the Y")]
	public bool freeRotation = false;

	static int placementMask = 0;
	static List<Rigidbody> mHitRBs = new List<Rigidbody>();

	protected Transform mTrans;

	public Transform trans { get { if (mTrans == null) mTrans = transform; return mTrans; } }

	/// <summary>
	/// World loot is tracked in a list.
	/// </summary>

	static public List<WorldLoot> list = new List<WorldLoot>();

	/// <summary>
	/// Add itself to the list.
	/// </summary>

	void OnEnable () { list.Add(this); }

	/// <summary>
	/// Remove itself from the list.
	/// </summary>

	void OnDisable () { list.Remove(this); }

	/// <summary>
	/// Find some unoccupied space within the boundaries specified.
	/// </summary>

	public virtual bool ChooseSpawnPosition (LayerMask collisionMask, float minRadius, float maxRadius, out Vector3 pos, out Quaternion rot, out DataNode data)
	{
		PlaceableObject po = GetComponent<PlaceableObject>();

		// The mask is resolved lazily and cached in a static, so the lookup by layer name happens
		// once for all loot types.
		if (placementMask == 0) placementMask = LayerMask.GetMask("Terrain");

		// Find a good position, trying up to 10 times
		for (int attempt = 0; attempt < 10; ++attempt)
		{
			// Direction is a yaw only, so the candidate always lies on a horizontal ring around
			// the player, e.g. 100 to 200 units away for the default private range.
			Quaternion direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
			Vector3 dir = direction * Vector3.forward;
			float offset = Random.Range(minRadius, maxRadius);

			// The position is in local (floating-origin) space; callers add
			// FloatingOrigin.positionOffset to get a world position.
			pos = FloatingOrigin.localPosition + dir*offset;
			pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z);

			// Random rotation
			rot = freeRotation ? Quaternion.Euler(Random.value * 360f, Random.value * 360f, Random.value * 360f) :
				Quaternion.Euler(0f, Random.value * 360f, 0f);

			data = null;

			// A 1 unit sphere against collisionMask rejects spots already occupied; triggers are
			// ignored so trigger volumes never block loot.
			if (!Physics.CheckSphere(pos, 1f, collisionMask, QueryTriggerInteraction.Ignore))
			{
				if (po != null)
				{
					// mHitRBs is a shared static list filled by SampleHeight, so this method is
					// not reentrant and the list is only valid until the next call.
					Vector3 heights = po.SampleHeight(pos, rot, placementMask, mHitRBs);

					// Skip positions that obstruct something
					if (mHitRBs.size != 0) continue;

					// Adjust the height
					if (po.placementHeight == PlaceableObject.PlacementHeight.Lowest) pos.y = heights.x;
					else if (po.placementHeight == PlaceableObject.PlacementHeight.Average) pos.y = heights.y;
					else if (po.placementHeight == PlaceableObject.PlacementHeight.Highest) pos.y = heights.z;
				}
				// Without a PlaceableObject the terrain-sampled height is kept as is and
				// placementHeight is not applied in this overload.
				return true;
			}
		}
		// After 10 failed attempts the outputs are still assigned because out parameters must be
		// set on every path.
		pos = Vector3.zero;
		rot = Quaternion.identity;
		data = null;
		return false;
	}

	/// <summary>
	/// Find some unoccupied space within the boundaries specified.
	/// </summary>

	public virtual bool ChooseSpawnPosition (LayerMask collisionMask, double minX, double minZ, double maxX, double maxZ,
		out Vector3D pos, out Quaternion rot, out DataNode data)
	{
		PlaceableObject po = GetComponent<PlaceableObject>();

		if (placementMask == 0) placementMask = LayerMask.GetMask("Terrain");

		// Find a good position, trying up to 10 times
		for (int attempt = 0; attempt < 10; ++attempt)
		{
			// Picks a uniform point in the rectangle, e.g. minX 0, maxX 1000 and Random.value 0.25
			// give x = 250.
			pos = new Vector3D(minX + Random.value * (maxX - minX), 0.0, minZ + Random.value * (maxZ - minZ));
			pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z, false) + placementHeight;

			// Random rotation
			rot = freeRotation ? Quaternion.Euler(Random.value * 360f, Random.value * 360f, Random.value * 360f) :
				Quaternion.Euler(0f, Random.value * 360f, 0f);

			data = null;

			// The candidate is in true (double) coordinates, so the offset is subtracted before
			// the physics query, which works in local space.
			if (!Physics.CheckSphere(pos - FloatingOrigin.positionOffset, 1f, collisionMask, QueryTriggerInteraction.Ignore))
			{
				if (po != null)
				{
					Vector3 heights = po.SampleHeight(pos, rot, placementMask, mHitRBs);

					// Skip positions that obstruct something
					if (mHitRBs.size != 0) continue;

					// Adjust the height
					if (po.placementHeight == PlaceableObject.PlacementHeight.Lowest) pos.y = heights.x;
					else if (po.placementHeight == PlaceableObject.PlacementHeight.Average) pos.y = heights.y;
					else if (po.placementHeight == PlaceableObject.PlacementHeight.Highest) pos.y = heights.z;
				}
				return true;
			}
		}
		pos = Vector3.zero;
		rot = Quaternion.identity;
		data = null;
		return false;
	}

	/// <summary>
	/// Different type of loot can be created by changing this function. This default implementation is fine for rocket pieces.
	/// </summary>

	[DoNotObfuscate]
	static public void CreatePrivate (string prefab, Vector3 pos, Quaternion rot, InventoryItem item = null, DataNode data = null)
	{
		PrefabManager.Prefab p = PrefabManager.Get(prefab);

		if (p == null || p.prefab == null) return;

		// If we have an object, try to spawn it as wreck
		WreckObject wo = p.prefab.GetComponent<WreckObject>();

		// Wrecks become controllable entities at world position rather than loot items, and ignore
		// item and data.
		if (wo != null)
		{
			ControllableEntity.Create(prefab, FloatingOrigin.positionOffset + pos, rot);
			return;
		}

		if (item == null)
		{
			WorldLoot wl = p.prefab.GetComponent<WorldLoot>();
			if (wl == null) return;

			// The seed is random per call, so the same prefab can produce different contents each
			// time.
			item = wl.GetItem((uint)Random.Range(0, 100000000));
		}

		if (item == null) return;

		if (item.type == InventoryItem.Type.Object)
		{
			PrefabManager.Prefab vehiclePrefab = PrefabManager.Get(item.name);

			if (vehiclePrefab != null && vehiclePrefab.prefab != null)
			{
				VehiclePart vp = vehiclePrefab.prefab.GetComponent<VehiclePart>();

				if (vp != null)
				{
					// Cloned before modifiers are added so the shared item passed in or owned by
					// the prefab is not changed.
					item = item.Clone(false);
					item.AddRandomModifiers(0, 0.15f);
				}
			}
		}

		// Loot is created with a lifetime of 3600, one hour if the unit is seconds.
		LootItem.Create(item, pos, prefab, 3600, data, true);
	}

	/// <summary>
	/// Default implementation returns the item of the attached loot item, if any.
	/// </summary>

	public virtual InventoryItem GetItem (uint seed)
	{
		LootItem li = GetComponent<LootItem>();
		return (li != null) ? li.item : null;
	}
}

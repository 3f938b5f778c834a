using UnityEngine;
using TNet;

/// <summary>
/// Helper script that spawns a prefab next to this object when the player comes within a certain distance of it,
/// unless that item is already lying around, in the player's inventory or equipped.
/// </summary>

public class ProximitySpawnPrefab : TNet.TNBehaviour
{
	public string prefab;
	public float distance;
	public string inventoryName;

	PlaceableObject mPo;

	protected override void Awake ()
	{
		base.Awake();
		mPo = GetComponent<PlaceableObject>();
	}

	void OnEnable () { InvokeRepeating("InfrequentUpdate", 1f, 8f); }
	void OnDestroy () { CancelInvoke("InfrequentUpdate"); }

	void InfrequentUpdate ()
	{
		// Compared against the squared distance so no square root is needed; a distance of 10
		// becomes 100.
		float dist = distance * distance;

		if (Vector3D.FlatSqrDistance(FloatingOrigin.truePosition, mPo.truePosition) < dist)
		{
			var ce = ControllableEntity.mine;
			// With no local controllable entity there is nobody to hand the item to, so the check
			// waits for the next run.
			if (ce == null) return;

			for (int i = 0; i < WorldLoot.list.Count; ++i)
				if (WorldLoot.list.buffer[i].name == prefab)
					return;

			for (int i = 0; i < LootItem.list.Count; ++i)
				if (LootItem.list.buffer[i].item.name == inventoryName)
					return;

			if (!ce.InventoryContains(inventoryName) && !ce.IsPartEquipped(inventoryName))
			{
				// Spawned two units to the right of the object so it does not appear inside it.
				Vector3 pos = mPo.truePosition + Vector3.right * 2f;
				WorldLoot.CreatePrivate(prefab, pos, Quaternion.identity, null, null);
			}
		}
	}
}

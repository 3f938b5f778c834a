using UnityEngine;


/// <summary>
/// Random loot drop settings. The quality is based on tier.
/// </summary>

public class DropRandomLoot : MonoBehaviour
{
	[Tooltip("Transform where the loot should be created")]
	public Transform lootTransform;

	/// <summary>
	/// Tier and count are only read by other components.
	/// </summary>
	[Tooltip("Loot quality. Quality of '0' means no drop by default, but 1 in 4 chance of a +1 or better drop.")]
	public int tier = 0;

	[Tooltip("How many items to drop")]
	public int count = 1;
}

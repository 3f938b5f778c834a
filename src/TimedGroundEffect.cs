using UnityEngine;
using TNet;

/// <summary>
/// Ground effect (an acid pool, a fire field...) that appears under a vehicle, leaves it a moment to get away,
/// then damages the vehicles inside it for a while before it goes away. Every player creates a local copy,
/// and each copy damages only the vehicles its player owns.
/// </summary>

public class TimedGroundEffect : MonoBehaviour
{
	[Tooltip("Seconds between the effect's appearance and its first damage")]
	public float delay = 3f;

	[Tooltip("Seconds the effect deals damage for")]
	public float duration = 10f;

	[Tooltip("Radius of the affected area")]
	public float radius = 8f;

	[Tooltip("Damage per second dealt to each vehicle inside the area")]
	public float damagePerSecond = 20f;

	[Tooltip("Type of the damage")]
	public DamageResistance.DamageType damageType = DamageResistance.DamageType.Thermal;

	[Tooltip("Seconds between damage ticks")]
	public float interval = 0.5f;

	[System.NonSerialized] ControllableEntity mOwner;
	[System.NonSerialized] float mMultiplier = 1f;
	[System.NonSerialized] float mEndTime = 0f;

	/// <summary>
	/// Create the effect from the named resource (its prefab's component given) at the specified absolute position.
	/// The owner's allies are spared; the multiplier scales the damage.
	/// </summary>

	static public TimedGroundEffect Create (string name, TimedGroundEffect prefab, Vector3D pos, ControllableEntity owner, float multiplier)
	{
		GameObject go = DynamicRoot.Create(name, (Vector3)(pos - FloatingOrigin.positionOffset), prefab.transform.rotation);
		TimedGroundEffect tge = go.GetComponent<TimedGroundEffect>();
		tge.mOwner = owner;
		tge.mMultiplier = multiplier;
		tge.mEndTime = Time.time + tge.delay + tge.duration;
		tge.InvokeRepeating("ApplyDamage", tge.delay, tge.interval);
		return tge;
	}

	/// <summary>
	/// Damage the vehicles inside the area, and go away once the time is up.
	/// </summary>

	[DoNotObfuscate]
	protected void ApplyDamage ()
	{
		if (Time.time > mEndTime)
		{
			CancelInvoke("ApplyDamage");
			DynamicRoot.Destroy(gameObject);
			return;
		}

		Vector3 center = transform.position;
		float damage = damagePerSecond * interval * mMultiplier;

		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			ControllableEntity e = ControllableEntity.list.buffer[i];
			if (e == null || !e.isMine || !e.isActive || e.GetFlatDistanceTo(center) > radius) continue;
			if (mOwner != null && (e == mOwner || mOwner.GetReaction(e) != GameFaction.Reaction.Hostile)) continue;
			e.ApplyDamage(damage, damageType, mOwner, false, false);
		}
	}
}

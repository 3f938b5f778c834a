using UnityEngine;
using TNet;

/// <summary>
/// Projectile launched by a weapon. On its own it flies straight at its launch velocity, checking the path it
/// covered each frame for hits, until it hits something or reaches the weapon's range; derived projectiles
/// fly on their rigidbody instead. Every player sees a copy, but only the copy of the player who fired it deals
/// damage. Projectiles are re-used, so Launch puts one back to work.
/// </summary>

public class Projectile : MonoBehaviour
{
	[Tooltip("Layers the projectile can hit")]
	public LayerMask layerMask = -1;

	[Tooltip("Effect created where the projectile explodes")]
	public GameObject explosionPrefab;

	[Tooltip("Light travelling with the projectile. It fades out after the explosion.")]
	public Light lightSource;

	[Tooltip("Seconds the projectile's object stays after the explosion, letting its trail and light fade, before it's put away")]
	public float lingerTime = 1f;

	/// <summary>
	/// Unique ID of this shot, the same on every player's copy. 0 if it has none.
	/// </summary>

	[System.NonSerialized] public ulong projectileID = 0;

	/// <summary>
	/// Turret that fired the projectile.
	/// </summary>

	[System.NonSerialized] public VehicleWeaponTurret turret;

	/// <summary>
	/// Entity that fired the projectile.
	/// </summary>

	[System.NonSerialized] public FactionEntity entity;

	/// <summary>
	/// Faction of the entity that fired the projectile.
	/// </summary>

	[System.NonSerialized] public GameFaction faction;

	/// <summary>
	/// Whether the projectile was fired by the local player, whose copy deals the damage.
	/// </summary>

	[System.NonSerialized] public bool isMine = false;

	/// <summary>
	/// Position the projectile was fired from. Damage loss grows with the distance from it.
	/// </summary>

	[System.NonSerialized] public Vector3 origin;

	/// <summary>
	/// Random deviation of the shot, used by projectiles that wobble in flight.
	/// </summary>

	[System.NonSerialized] public Vector3 randVector;

	[System.NonSerialized] public float damage = 0f;
	[System.NonSerialized] public DamageResistance.DamageType damageType = DamageResistance.DamageType.Kinetic;

	/// <summary>
	/// Fraction of the damage (and critical chance) lost at maximum range.
	/// </summary>

	[System.NonSerialized] public float damageLoss = 0f;
	[System.NonSerialized] public float maxRange = 100f;

	/// <summary>
	/// Radius within which the explosion damages everything but the shooter's allies, less with the distance.
	/// </summary>

	[System.NonSerialized] public float splashRadius = 0f;

	/// <summary>
	/// Whether the hit applies the weapon's effects (buffs of the shooter's weapon skills).
	/// </summary>

	[System.NonSerialized] public bool applyEffect = true;

	/// <summary>
	/// A hyper-velocity projectile covers its whole range in the first frame.
	/// </summary>

	[System.NonSerialized] public bool hyperVelocity = false;

	/// <summary>
	/// Whether the projectile goes through point-defence clouds instead of being drawn in and blown up.
	/// </summary>

	[System.NonSerialized] public bool avoidPDC = false;

	[System.NonSerialized] protected Transform mTrans;
	[System.NonSerialized] protected bool mIsActive = false;
	[System.NonSerialized] protected Vector3 mVelocity;
	[System.NonSerialized] protected Vector3 mLastPos;
	[System.NonSerialized] protected float mExplodeTime = 0f;
	[System.NonSerialized] float mBaseIntensity = 1f;
	[System.NonSerialized] static RaycastHit mHit;
	[System.NonSerialized] static List<Projectile> mList = new List<Projectile>();

	/// <summary>
	/// Find a flying projectile by its unique ID.
	/// </summary>

	static public Projectile Find (ulong id)
	{
		if (id != 0)
		{
			for (int i = 0; i < mList.size; ++i)
			{
				Projectile p = mList.buffer[i];
				if (p.projectileID == id && p.mIsActive) return p;
			}
		}
		return null;
	}

	/// <summary>
	/// Cached transform.
	/// </summary>

	public Transform trans { get { return mTrans; } }

	/// <summary>
	/// Whether the projectile is flying: launched and not yet exploded.
	/// </summary>

	public bool isActive { get { return mIsActive; } }

	protected virtual void Awake ()
	{
		mTrans = transform;
		if (lightSource != null) mBaseIntensity = lightSource.intensity;
	}

	protected virtual void OnEnable () { mList.Add(this); }

	protected virtual void OnDisable ()
	{
		mIsActive = false;
		mList.Remove(this);
	}

	/// <summary>
	/// Put the projectile to use: it sets off from where it is, along its forward direction at the specified
	/// speed, added to the velocity it inherits.
	/// </summary>

	public virtual void Launch (Vector3 vel, float velocity)
	{
		mIsActive = true;
		mLastPos = mTrans.position;
		mVelocity = vel + mTrans.forward * velocity;
		if (lightSource != null) lightSource.intensity = mBaseIntensity;
	}

	/// <summary>
	/// Straight flight: move along the velocity, exploding on what the covered path hit, or at the end of the range.
	/// </summary>

	protected virtual void Update ()
	{
		if (lightSource != null) UpdateLight();
		if (!mIsActive) return;

		Vector3 pos = hyperVelocity ? origin + mVelocity.normalized * maxRange : mTrans.position + mVelocity * Time.deltaTime;
		mTrans.position = pos;

		if (!ExplodeFromRaycast(pos) && (hyperVelocity || (pos - origin).sqrMagnitude > maxRange * maxRange))
			Explode(null, null, pos, mTrans.forward, null, false);
	}

	/// <summary>
	/// The light shines while the projectile flies and fades out over the linger time after the explosion.
	/// </summary>

	protected void UpdateLight ()
	{
		float alpha = mIsActive ? 1f : (lingerTime > 0f ? 1f - (Time.time - mExplodeTime) / lingerTime : 0f);
		lightSource.intensity = mBaseIntensity * Mathf.Clamp01(alpha);
	}

	/// <summary>
	/// Check the path covered since the last check, ending at the specified position, and explode on the first thing
	/// it hits (a shield facing the projectile included). Returns whether it did.
	/// </summary>

	protected bool ExplodeFromRaycast (Vector3 pos)
	{
		Vector3 from = mLastPos;
		Vector3 dir = pos - from;
		float dist = dir.magnitude;
		mLastPos = pos;
		if (dist == 0f) return false;

		Rigidbody rb = (entity != null) ? entity.rb : null;
		// The path ends where the projectile is, so its own collider is on the path too
		if (!Weapon.DualRaycast(rb, from, dir / dist, ref mHit, dist, layerMask) || mHit.collider.transform.IsChildOf(mTrans)) return false;

		Collider col = mHit.collider;
		Explode(col.gameObject, mHit.rigidbody, mHit.point, mHit.normal, col.isTrigger ? col.GetComponentInParent<VehicleShieldTurret>() : null);
		return true;
	}

	/// <summary>
	/// Explode where the projectile is now: shot down, or told so by the copy that hit something.
	/// </summary>

	public void Detonate (bool informOthers) { Explode(null, null, mTrans.position, -mTrans.forward, null, informOthers); }

	/// <summary>
	/// Explode at the specified position, dealing the damage if this is the shooter's copy, and tell the other
	/// players' copies to explode too if asked.
	/// </summary>

	protected virtual void Explode (GameObject targetGO, Rigidbody targetRB, Vector3 pos, Vector3 normal, VehicleShieldTurret shield = null, bool informOthers = true)
	{
		if (!mIsActive) return;
		mIsActive = false;
		mExplodeTime = Time.time;
		mTrans.position = pos;

		if (explosionPrefab != null)
		{
			GameObject fx = DynamicRoot.Create(explosionPrefab, pos, Quaternion.LookRotation(normal));
			ExplosionPD pd = fx.GetComponent<ExplosionPD>();
			if (pd != null) pd.faction = faction;
		}

		if (isMine)
		{
			// Shield colliders are triggers on the shield layer
			if (shield == null && targetGO != null && targetGO.layer == LayerMask.NameToLayer("Shield"))
				shield = targetGO.GetComponentInParent<VehicleShieldTurret>();

			float dmg = damage;
			float crit = (turret != null) ? turret.finalCritChance : 0f;

			if (damageLoss > 0f)
			{
				float f = Mathf.Clamp01(Vector3.Distance(origin, pos) / maxRange);
				dmg = Mathf.Lerp(dmg, dmg * (1f - damageLoss), f);
				crit = Mathf.Lerp(crit, crit * (1f - damageLoss), f);
			}

			FactionObject target = (targetRB != null) ? targetRB.GetComponentInParent<FactionObject>() : null;
			if (target == null && targetGO != null) target = targetGO.GetComponentInParent<FactionObject>();

			// Shooting down a missile
			MissileProjectile missile = (targetRB != null) ? targetRB.GetComponent<MissileProjectile>() : null;
			if (missile != null) missile.Detonate(true);

			if (target != null) ApplyDamage(target, targetGO, shield, dmg, Random.value < crit);

			if (splashRadius > 0f)
			{
				Rigidbody[] rbs = GameTools.OverlapSphere(pos, splashRadius).ToArray();

				for (int i = 0; i < rbs.Length; ++i)
				{
					FactionObject fo = rbs[i].GetComponentInParent<FactionObject>();
					if (fo == null || fo == target || fo == entity) continue;
					if (GameFaction.GetReaction(faction, fo.faction) == GameFaction.Reaction.Friendly) continue;

					// Splash damage falls off with the distance, and the shield on the target's vehicle takes it first
					float falloff = 1f - Mathf.Clamp01(Vector3.Distance(rbs[i].worldCenterOfMass, pos) / splashRadius);
					ControllableEntity ce = fo as ControllableEntity;
					ApplyDamage(fo, null, (ce != null) ? ce.GetPart<VehicleShieldTurret>(true) : null, dmg * falloff, false);
				}
			}
		}

		if (informOthers && projectileID != 0 && turret != null && turret.tno.canSend)
			turret.Send("OnExplode", Target.Others, projectileID);

		DynamicRoot.Destroy(gameObject, lingerTime);
	}

	/// <summary>
	/// Deal damage to the specified object: to the shield that was hit if any, else to the object, with a critical
	/// hit disabling the part whose collider was hit.
	/// </summary>

	void ApplyDamage (FactionObject obj, GameObject hitGO, VehicleShieldTurret shield, float dmg, bool crit)
	{
		bool isHealOrEnergy = (damageType == DamageResistance.DamageType.Healing || damageType == DamageResistance.DamageType.Power);
		if (isHealOrEnergy && (obj.isDestroyed || obj is WreckObject)) return;

		// Players hitting players use the PvP multiplier, NPCs hitting players the NPC one
		bool selfNPC = (entity == null || entity.isNPCFaction);

		if (!obj.isNPCFaction)
		{
			if (!selfNPC) { if (!isHealOrEnergy) dmg *= GameServerConfig.pvpDamage; }
			else dmg *= GameServerConfig.npcDamage;
		}

		FactionObject source = entity;

		if (shield != null)
		{
			shield.ApplyDamage(dmg, damageType, source, crit);
			return;
		}

		ControllableEntity v = obj as ControllableEntity;

		if (v != null && crit && !isHealOrEnergy && hitGO != null && v.CanEnterCombat(source))
		{
			VehiclePart part = v.FindPartByColliderObject(hitGO);
			if (part != null) part.CriticalHit();
		}

		obj.ApplyDamage(dmg, damageType, source, crit);

		if (v != null && applyEffect && turret != null && turret.currentWeapon != null)
			turret.currentWeapon.ApplyEffect(v);
	}
}

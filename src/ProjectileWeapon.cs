/*
 * Spawns and launches projectiles from a turret-mounted weapon. EmitProjectile picks a target
 * point, shifted according to turret accuracy, and a launch velocity taken from the carrier. It
 * passes both to FireAt, which runs the base firing logic and then CreateProjectile to spawn,
 * configure and launch the projectile. The prefab comes from a direct reference or, failing that,
 * a resource path, and the gravity flag and Projectile component are looked up lazily and cached.
 * The two raycast methods refresh lastHit and the hit rigidbody and collider, and they call
 * MakeActive while firing whenever hit validity flips.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Generic projectile-based weapon. Launches a projectile in the direction the gun is facing.
/// </summary>

public class ProjectileWeapon : PeriodicDamageWeapon
{
    [Header("Projectile Weapon")]
    [Tooltip("Projectile launched when this weapon is fired")]
    public GameObject projectilePrefab0;
    /// <summary>
    /// Resource path used when projectilePrefab0 is not set; the gravity check also falls through
    /// to it when the direct prefab has no gravity.
    /// </summary>
    [HideInInspector]
    [Tooltip("Projectile launched when this weapon is fired")]
    public string projectilePrefab1;

    [Tooltip("Velocity at which the projectiles will be launched")]
    public float velocity = 200f;
    [Tooltip("Most weapons require a line of sight check. Seeking missiles and ballistic trajectory weapons may not need it.")]
    public bool lineOfSightCheck = true;
    [Tooltip("If spheric ray checks are required, specify the radius here")]
    public float collisionRadius = 0f;
    /// <summary>
    /// Scales launch speed for MissileProjectile instances only; with velocity 200, weapon speed 1
    /// and 0.5 here, a missile launches at 100.
    /// </summary>
    [Range(0f, 1f)] public float guidedVelocity = 1f;

    /// <summary>
    /// Cache for affectedByGravity: 0 means not yet computed, 1 means gravity, 2 means no gravity.
    /// </summary>
    [System.NonSerialized] protected byte mGravity = 0;
    [System.NonSerialized] protected Vector3 mDir;
    [System.NonSerialized] protected int mGuided = 0;
    [System.NonSerialized] protected Projectile mProjectile;

    /// <summary>
    /// Whether the projectile will be affected by gravity, based on its rigidbody settings.
    /// </summary>

    public bool affectedByGravity
    {
        get
        {
            // Early exit
            if (mGravity != 0) return (mGravity == 1);

            // Assume no gravity up front so every path that doesn't find gravity leaves the cache
            // at false; later changes to the prefab fields are never re-evaluated.
            mGravity = 2;

            if (projectilePrefab0 != null)
            {
                var rb = projectilePrefab0.GetComponent<Rigidbody>();

                // Gravity counts only for a non-kinematic rigidbody with useGravity enabled.
                if (rb != null && !rb.isKinematic && rb.useGravity)
                {
                    mGravity = 1;
                    return true;
                }
            }
            
            if (!string.IsNullOrEmpty(projectilePrefab1))
            {
                var obj = UnityTools.LoadResource(projectilePrefab1, typeof(GameObject));

                if (obj == null)
                {
                    mGravity = 2;
                    return false;
                }

                var rb = ((GameObject)obj).GetComponent<Rigidbody>();

                if (rb != null && !rb.isKinematic && rb.useGravity)
                {
                    mGravity = 1;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Projectile script associated with the projectile's prefab.
    /// </summary>

    public Projectile projectile
    {
        get
        {
            // Only a null cache triggers a lookup, so if neither prefab carries a Projectile the
            // search repeats on every access.
            if (mProjectile == null)
            {
                if (projectilePrefab0 != null)
                {
                    mProjectile = projectilePrefab0.GetComponent<Projectile>();
                }
                else if (!string.IsNullOrEmpty(projectilePrefab1))
                {
                    var obj = UnityTools.LoadResource(projectilePrefab1, typeof(GameObject)) as GameObject;
                    if (obj != null) mProjectile = obj.GetComponent<Projectile>();
                }
            }
            return mProjectile;
        }
    }

    public bool isGuided { get { return projectile is MissileProjectile; } }

    /// <summary>
    /// Perform a raycast and return the as-far-ahead-in-a-straight-line-as-possible hit point.
    /// </summary>

    override public bool UpdateForwardHit (Vector3 target, float maxRange)
    {
        mPoint0 = root.position;
        mAimDir = root.forward;

        // If a turret is present and the component is capable of changing the aim, "snap" the aim before everything else.
        if (turret != null && turret.snapAngle > 0f)
        {
            var diff = target - mPoint0;
            float mag = diff.magnitude;

            if (mag > 0f)
            {
                diff /= mag;

                if (Vector3.Angle(mAimDir, diff) < turret.snapAngle)
                {
                    mAimDir = diff;
                }
            }
        }

        var v = vehicle;
        var rb = (v != null) ? v.rb : null;

        if (DualRaycast(rb, mPoint0, mAimDir, ref lastHit, maxRange, layerMask))
        {
            mHitRB = lastHit.rigidbody;
            mHitCol = lastHit.collider;

            // MakeActive fires only on a change of hit validity, and only while the weapon is
            // firing.
            if (!isHitValid)
            {
                isHitValid = true;
                if (mFiring) MakeActive(true);
            }
            return true;
        }
        else
        {
            // On a miss, a synthetic hit at full range, facing back along the aim, keeps lastHit
            // usable by later code.
            lastHit.point = mPoint0 + mAimDir * maxRange;
            lastHit.normal = -mAimDir;
            
            if (isHitValid)
            {
                isHitValid = false;
                if (mFiring) MakeActive(false);
            }
        }
        return false;
    }

    /// <summary>
    /// Perform a raycast and return the hit point (which may be forward if nothing overlaps it).
    /// </summary>

    public Rigidbody UpdateProjectileHit (Vector3 to, float maxRange)
    {
        // The forward ray sets lastHit as a fallback. A second ray toward the requested point then
        // overrides lastHit.point and the hit body only when it connects.
        mPoint0 = root.position;
        Vector3 forward = root.forward;

        var v = vehicle;
        var rb = (v != null) ? v.rb : null;

        if (!DualRaycast(rb, mPoint0, forward, ref lastHit, maxRange, layerMask))
        {
            lastHit.point = mPoint0 + forward * maxRange;
            lastHit.normal = -forward;
        }

        forward = to - mPoint0;
        float mag = forward.magnitude;
        
        // A target at the origin returns null without touching hit validity.
        if (mag == 0f) return null;
        forward /= mag;

        // mTemp is used here so the forward result in lastHit survives if this ray misses.
        if (DualRaycast(rb, mPoint0, forward, ref mTemp, maxRange, layerMask))
        {
            mHitRB = mTemp.rigidbody;
            mHitCol = mTemp.collider;
            lastHit.point = mTemp.point;

            if (!isHitValid)
            {
                isHitValid = true;
                if (mFiring) MakeActive(true);
            }
            return mHitRB;
        }
        else if (isHitValid)
        {
            isHitValid = false;
            if (mFiring) MakeActive(false);
        }
        return null;
    }

    public override void FireAt (Vector3 from, Vector3 to, Vector3 vel, Vector3 dir, Vector3 rand, ulong projectileID, float damageMult, bool applyEffect)
    {
        // Base firing runs before the projectile is created.
        base.FireAt(from, to, vel, dir, rand, projectileID, damageMult, applyEffect);
        CreateProjectile(from, to, vel, dir, rand, projectileID, damageMult, applyEffect);
    }

    [DoNotObfuscate]
    protected override void EmitProjectile ()
    {
        Vector3 rand = Vector3.zero;
        Vector3 to = turret.firingTarget;
        float accuracy = turret.finalAccuracy;

        // Example: accuracy 0.8 and a target 100 units away give rand a length of at most 0.2, so
        // the target moves at most 0.2 * 0.1 * 100 = 2 units.
        if (accuracy < 1f)
        {
            rand = Random.insideUnitSphere * ((1f - accuracy) * Random.value);
            to += rand * 0.1f * (to - mPoint0).magnitude;
        }

        var rb = vehicle.rb;
        // Launch velocity always includes FloatingOrigin.velocityOffset and adds the vehicle's
        // velocity only when its rigidbody is dynamic.
        var vel = (rb != null && !rb.isKinematic) ? FloatingOrigin.velocityOffset + rb.velocity : FloatingOrigin.velocityOffset;
        var hasAmmo = turret.hasAmmo;

        // Locally emitted shots use projectile ID 0. Without ammo, the damage multiplier becomes
        // outOfAmmoDamage and applyEffect is false.
        FireAt(mPoint0, to, (Vector3)vel, root.forward, rand, 0, hasAmmo ? 1f : turret.outOfAmmoDamage, hasAmmo);
    }

    /// <summary>
    /// Static scratch hit, shared by every instance, for the second raycast in UpdateProjectileHit.
    /// </summary>
    [System.NonSerialized] static RaycastHit mTemp;

    /// <summary>
    /// Create and launch a projectile in the specified direction.
    /// </summary>

    public void CreateProjectile (Vector3 from, Vector3 to, Vector3 vel, Vector3 dir,
        Vector3 rand, ulong projectileID, float damageMult, bool applyEffect)
    {
        // Play the firing sound
        if (audio != null && !audio.loop)
        {
            audio.volume = mBaseVolume * NGUITools.soundVolume;
            // The pitch varies randomly between 85% and 115% of its base value on each shot.
            audio.pitch = mBasePitch * Random.Range(0.85f, 1.15f);
            audio.enabled = true;
            audio.Play();
        }

        // Create the projectile
        var proj = CreateProjectile(from, dir, damageMult, applyEffect);

        // When the turret deals damage on an interval, the projectile itself carries none.
        if (turret.damageInterval > 0f)
        {
            proj.damage = 0f;
        }

        proj.randVector = rand;
        proj.projectileID = projectileID;

        // Add a missile controller script
        var mp = proj as MissileProjectile;
        // Velocity is clamped to at least 1 before scaling; for example, 200 with finalWeaponSpeed
        // 1.5 gives 300.
        float idealVelocity = Mathf.Max(1f, velocity) * turret.finalWeaponSpeed;

        if (mp != null)
        {
            var ent = turret.entity;
            // Guidance comes from either the turret's built-in computer or the owning entity's
            // combat computer.
            mp.isGuided = turret.builtInComputer || ent.combatComputer;
            mp.idealVelocity = idealVelocity;
            mp.targetPos = to;
            mp.avoidPDC = false;

            if (vehicle.statModifiers != null)
            {
                float guidance = turret.finalMissileGuidance;

                if (guidance > 0)
                {
                    // Seeded from the low 32 bits of projectileID; avoidPDC is set when the draw
                    // falls below finalMissileGuidance.
                    var rv = new RandomGenerator((uint)(projectileID & uint.MaxValue));
                    mp.avoidPDC = (rv.value < guidance);
                }
            }
            proj.Launch(vel, (idealVelocity * guidedVelocity));
        }
        else proj.Launch(vel, idealVelocity);

        // If there is kick force involved, apply it
        if (turret.kickForce > 0f)
        {
            var rb = entity.rb;
            // Recoil pushes the owning entity's dynamic rigidbody opposite the firing direction,
            // at the muzzle point.
            if (rb != null && !rb.isKinematic) rb.AddForceAtPosition(-dir * turret.kickForce, from);
        }
    }

    /// <summary>
    /// Create a projectile of the correct type.
    /// </summary>

    protected virtual Projectile CreateProjectile (Vector3 pos, Vector3 dir, float damageMult, bool applyEffect = true)
    {
        var ent = vehicle;
        GameObject go;
        // The projectile is spawned already facing the firing direction.
        Quaternion rot = Quaternion.LookRotation(dir);

        if (projectilePrefab0 != null)
        {
            go = DynamicRoot.Create(projectilePrefab0, pos, rot, false);
        }
        else if (!string.IsNullOrEmpty(projectilePrefab1))
        {
            go = DynamicRoot.Create(projectilePrefab1, pos, rot);
        }
        else
        {
            Debug.LogError("No projectile prefab specified", this);
            return null;
        }

        var damage = turret.finalDamage;
        var proj = NGUITools.AddMissingComponent<Projectile>(go);
        proj.origin = pos;
        // Example: damage range (10, 20), rechargeTime 2 and damageMult 0.5 give a value between
        // 10 and 20.
        proj.damage = Random.Range(damage.x, damage.y) * turret.rechargeTime * damageMult;
        proj.applyEffect = applyEffect;
        proj.damageType = turret.damageType;
        proj.damageLoss = turret.finalDamageLoss;
        proj.maxRange = turret.finalRange;
        proj.splashRadius = turret.splashRadius;
        proj.hyperVelocity = turret.hyperVelocity;
        // With no vehicle, the projectile has no faction.
        proj.faction = (ent != null) ? ent.faction : null;
        proj.isMine = isMine;
        proj.entity = entity;
        proj.turret = turret;
        return proj;
    }
}

using System;
using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// Turret that fires weapons: one on each of its barrels, created from the weapon prefab. A shot charges, fires
/// from the next barrel in turn and recharges; a beam (a weapon with a damage interval) fires from every barrel for
/// as long as the trigger is held, its weapons dealing the damage every interval. Each shot, or each second of a
/// beam, uses the turret's resources: without power it doesn't fire, without ammunition it deals reduced damage.
/// The AI pulls the trigger when it's lined up on a target the weapon is meant for; a player, with the left mouse
/// button. The owner's shots and stages are sent to the other players' copies.
/// </summary>

public class VehicleWeaponTurret : VehicleTurret
{
	/// <summary>
	/// Stage of firing: ready to fire, charging up, firing (a beam), or recharging before the next shot.
	/// </summary>

	[DoNotObfuscate]
	public enum Stage
	{
		Ready,
		Charging,
		Firing,
		Recharging,
	}

	public delegate void OnFire (Weapon w);

	[Header("Weapon")]
	[Tooltip("Type of the weapon, matched by the skills that affect weapons of a type")]
	public string type;

	[Tooltip("Weapon created on each barrel")]
	public GameObject weaponPrefab;

	[Tooltip("Barrels of the turret, each holding a weapon. Shots come from them in turn.")]
	public Transform[] barrels;

	[Tooltip("Optional point whose position and forward direction the weapons aim along instead of their own")]
	public Transform aimPoint;

	[Tooltip("Resources used by each shot, or by each second of a beam")]
	public CompoundRecord[] resources;

	[Tooltip("Damage per second (minimum, maximum)")]
	public Vector2 damage = new Vector2(10f, 15f);

	[Tooltip("Type of the damage")]
	public DamageResistance.DamageType damageType = DamageResistance.DamageType.Kinetic;

	[Range(0f, 1f)]
	[Tooltip("Fraction of the damage lost at the weapon's maximum range")]
	public float damageLoss = 0f;

	[Range(0f, 1f)]
	[Tooltip("Accuracy of the shots: 1 means every shot goes exactly where it's aimed")]
	public float accuracy = 1f;

	[Range(0f, 1f)]
	[Tooltip("Chance of a critical hit (per shot, or per second of a beam), which disables the part that was hit")]
	public float critChance = 0f;

	[Tooltip("Seconds the weapon charges before it fires")]
	public float chargeTime = 0f;

	[Tooltip("Seconds between shots. Beams emit their projectiles, if any, at this interval.")]
	public float rechargeTime = 1f;

	[Tooltip("Seconds between damage ticks of a beam held on its target. 0 for weapons whose projectiles deal the damage.")]
	public float damageInterval = 0f;

	[Range(0f, 1f)]
	[Tooltip("Damage multiplier while the vehicle is out of the weapon's ammunition")]
	public float outOfAmmoDamage = 0.25f;

	[Tooltip("Recoil force each shot applies to the vehicle")]
	public float kickForce = 0f;

	[Tooltip("Radius of the projectiles' splash damage")]
	public float splashRadius = 0f;

	[Tooltip("Whether the projectiles are so fast that they hit as soon as they're fired")]
	public bool hyperVelocity = false;

	[Tooltip("Mining beams: whether they also extract a mining node's abundant resources")]
	public bool extractAbundantResources = false;

	/// <summary>
	/// Notification of every shot, with the weapon that fired it.
	/// </summary>

	[System.NonSerialized] public OnFire onFire;

	/// <summary>
	/// Guided missiles take the shortest path to the target if set, else they're launched upward and come down on it.
	/// </summary>

	[System.NonSerialized] public bool shortestPath = true;

	[System.NonSerialized] Weapon[] mWeapons;
	[System.NonSerialized] int mBarrel = 0;
	[System.NonSerialized] Stage mStage = Stage.Ready;
	[System.NonSerialized] float mStageEnd = 0f;
	[System.NonSerialized] float mNextCost = 0f;
	[System.NonSerialized] static uint mLastID = 0;

	/// <summary>
	/// Stat modifiers that apply to the part: its vehicle's, or its own while it's not on one.
	/// </summary>

	static public StatModifiers GetModifiers (VehiclePart part)
	{
		ControllableEntity ent = part.entity;

		if (ent != null)
		{
			StatModifiers? sm = ent.statModifiers;
			if (sm.HasValue) return sm.Value;
		}
		VehicleModification mod = part.mod;
		return (mod != null) ? mod.data : new StatModifiers();
	}

	/// <summary>
	/// Stat modifiers of the weapon: the part's, plus those of the vehicle's active skills that affect it.
	/// </summary>

	StatModifiers stats
	{
		get
		{
			StatModifiers sm = GetModifiers(this);
			ControllableEntity ent = entity;
			var skills = (ent != null) ? ent.skills : null;

			if (skills != null)
			{
				for (int i = 0; i < skills.size; ++i)
				{
					SkillWeaponModifier skill = skills.buffer[i] as SkillWeaponModifier;
					if (skill != null && skill.isActive && skill.Affects(this)) sm = sm + skill.stats;
				}
			}
			return sm;
		}
	}

	/// <summary>
	/// Damage per second after the damage modifiers, the vehicle's damage scale and the player's effectiveness.
	/// </summary>

	public Vector2 finalDamage
	{
		get
		{
			StatModifiers sm = stats;
			float mult = StatModifiers.ModToMultiplier(sm.weaponDamage) * StatModifiers.ModToMultiplier(sm.baseDamage) * playerEffectivenessBoost;
			ControllableEntity ent = entity;
			if (ent != null) mult *= ent.damageScale;
			return damage * mult;
		}
	}

	/// <summary>
	/// Damage loss at maximum range after focus: 0.1 focus on an 80% loss takes 8% off it.
	/// </summary>

	public float finalDamageLoss { get { return Mathf.Clamp01(damageLoss * (1f - stats.weaponFocus)); } }

	/// <summary>
	/// Accuracy after precision: 0.1 precision on a 70% accuracy adds (1 - 0.7) * 0.1 = 3%.
	/// </summary>

	public float finalAccuracy { get { return Mathf.Clamp01(accuracy + (1f - accuracy) * stats.weaponAccuracy); } }

	/// <summary>
	/// Critical chance after the critical modifier, which multiplies it: 20% with +50% gives 30%.
	/// </summary>

	public float finalCritChance { get { return critChance * StatModifiers.ModToMultiplier(stats.weaponCrit); } }

	/// <summary>
	/// Weapon speed multiplier: charging and recharging go this much faster, and projectiles fly this much faster.
	/// </summary>

	public float finalWeaponSpeed { get { return StatModifiers.ModToMultiplier(stats.weaponSpeed); } }

	/// <summary>
	/// Chance that a missile goes through point defence.
	/// </summary>

	public float finalMissileGuidance { get { return Mathf.Clamp01(stats.missileGuidance); } }

	/// <summary>
	/// Current stage of firing.
	/// </summary>

	public Stage firingStage { get { return mStage; } }

	/// <summary>
	/// Weapons on the turret's barrels, created from the weapon prefab the first time they're needed.
	/// </summary>

	Weapon[] weapons
	{
		get
		{
			if (mWeapons == null)
			{
				if (weaponPrefab != null && GetComponentInChildren<Weapon>() == null)
				{
					if (barrels != null && barrels.Length != 0)
					{
						for (int i = 0; i < barrels.Length; ++i) NGUITools.AddChild(barrels[i], weaponPrefab);
					}
					else NGUITools.AddChild((firingTransform != null) ? firingTransform : trans, weaponPrefab);
				}

				mWeapons = GetComponentsInChildren<Weapon>();
				for (int i = 0; i < mWeapons.Length; ++i) mWeapons[i].turret = this;
			}
			return mWeapons;
		}
	}

	/// <summary>
	/// Number of barrels (weapons) of the turret.
	/// </summary>

	public int barrelCount { get { return weapons.Length; } }

	/// <summary>
	/// Index of the barrel whose weapon fires the next shot (the one firing during a shot's notification).
	/// </summary>

	public int barrelIndex { get { return mBarrel; } }

	/// <summary>
	/// Weapon that fires the next shot.
	/// </summary>

	public Weapon currentWeapon
	{
		get
		{
			Weapon[] ws = weapons;
			return (ws.Length != 0) ? ws[mBarrel] : null;
		}
	}

	/// <summary>
	/// Amount of a resource one shot uses (negative), after the resource cost modifier for everything but power.
	/// </summary>

	double GetCost (CompoundRecord r) { return -Math.Abs(r.value) * (r.isPower ? 1f : StatModifiers.ModToMultiplier(stats.resCost)); }

	/// <summary>
	/// Whether the vehicle holds the ammunition (every resource but power) for a shot.
	/// </summary>

	public bool hasAmmo
	{
		get
		{
			ControllableEntity ent = entity;
			if (ent == null || resources == null) return true;

			for (int i = 0; i < resources.Length; ++i)
			{
				CompoundRecord r = resources[i];
				if (!r.isPower && ent.TestAdjustResource(r.name, GetCost(r)) < 1.0) return false;
			}
			return true;
		}
	}

	/// <summary>
	/// The AI keeps the weapon on if it can fire it with effect: with ammunition, or without if that still deals damage.
	/// </summary>

	public override bool hasRequiredResources { get { return outOfAmmoDamage > 0f || hasAmmo; } }

	/// <summary>
	/// Number of shots the specified resources are enough for, or -1 if the weapon uses no ammunition.
	/// </summary>

	public int CountAmmo (List<CompoundRecord> available)
	{
		int shots = -1;

		if (resources != null)
		{
			for (int i = 0; i < resources.Length; ++i)
			{
				CompoundRecord r = resources[i];
				if (r.isPower || r.value == 0.0) continue;
				int count = (int)(CompoundRecord.GetAmount(available, r.name) / -GetCost(r));
				if (shots == -1 || count < shots) shots = count;
			}
		}
		return shots;
	}

	/// <summary>
	/// Use the resources of a shot, or of a second of a beam. Returns the damage multiplier: 1 with ammunition,
	/// the out-of-ammo multiplier without, and 0 if the vehicle lacks the power to fire.
	/// </summary>

	float UseResources (ControllableEntity ent)
	{
		if (resources == null) return 1f;
		bool ammo = hasAmmo;

		for (int i = 0; i < resources.Length; ++i)
		{
			CompoundRecord r = resources[i];
			if (r.isPower && ent.TestAdjustPower(GetCost(r)) < 1.0) return 0f;
		}

		// Ammunition isn't used up in creative mode or in instanced worlds
		bool consume = (WorldGenerator.instanceID == 0 && !GameOptions.creativeMode);

		for (int i = 0; i < resources.Length; ++i)
		{
			CompoundRecord r = resources[i];
			if (r.isPower) ent.AdjustPower(GetCost(r));
			else if (ammo && consume) ent.AdjustResource(r.name, GetCost(r));
		}
		return ammo ? 1f : outOfAmmoDamage;
	}

	/// <summary>
	/// Point the barrels aim at. Guided missiles taking the vertical path go up; with a combat computer, shots lead
	/// their target by their flight time and aim above it by their drop.
	/// </summary>

	public override Vector3 firingTarget
	{
		get
		{
			Vector3 target = aimTarget;
			Vector3 from = firingPoint;

			if (isGuided) return shortestPath ? target : from + Game.upDirection * Vector3.Distance(from, target);

			ControllableEntity ent = entity;
			ProjectileWeapon pw = currentWeapon as ProjectileWeapon;
			if (pw == null || ent == null || (!builtInComputer && !ent.combatComputer)) return target;

			float time = Vector3.Distance(from, target) / (Mathf.Max(1f, pw.velocity) * finalWeaponSpeed);
			FactionObject obj = aimObject;
			if (obj != null && obj.rb != null) target += obj.rb.velocity * time;
			if (ent.rb != null) target -= ent.rb.velocity * time;
			if (pw.affectedByGravity) target -= Physics.gravity * (0.5f * time * time);
			return target;
		}
	}

	/// <summary>
	/// A weapon that heals or restores power aims at allies; any other weapon, at enemies.
	/// </summary>

	public override void OnStart ()
	{
		if (targetType == TargetType.BasedOnWeapon)
		{
			bool ally = (damageType == DamageResistance.DamageType.Healing || damageType == DamageResistance.DamageType.Power);
			targetType = ally ? TargetType.Ally : TargetType.Enemy;
		}
		base.OnStart();
	}

	/// <summary>
	/// Aim, update what the weapons would hit, and go through the stages of firing.
	/// </summary>

	public override void OnUpdate (ControllableEntity vehicle, float delta, bool isActiveAndPowered)
	{
		base.OnUpdate(vehicle, delta, isActiveAndPowered);

		Weapon[] ws = weapons;
		bool active = isActiveAndPowered && isFunctional && vehicle.isActive;

		if (active)
		{
			Vector3 target = firingTarget;
			float range = finalRange;
			for (int i = 0; i < ws.Length; ++i) ws[i].UpdateForwardHit(target, range);
			Weapon w = ws.Length != 0 ? ws[mBarrel] : null;
			mTargetLock = (w != null && w.isHitValid) ? w.hitRigidbody : null;
		}
		else mTargetLock = null;

		float time = Time.time;
		if (mStage == Stage.Recharging && time >= mStageEnd) SetStage(Stage.Ready, 0f, false);

		// The other players' copies follow the owner's shots and stages
		var source = controlSource;
		if (source == VehicleAttachmentPoint.Control.OtherPlayer) return;

		bool trigger = active && ws.Length != 0 && !UILoadingScreen.isVisible &&
			((source == VehicleAttachmentPoint.Control.MyInput) ? (Input.GetKey(KeyCode.Mouse0) && !UICamera.uiHasFocus) : ShouldFire(vehicle));

		if (mStage == Stage.Ready)
		{
			if (!trigger) return;
			if (chargeTime > 0f) SetStage(Stage.Charging, chargeTime / finalWeaponSpeed, true);
			else Fire(vehicle);
		}
		else if (mStage == Stage.Charging)
		{
			if (!trigger) SetStage(Stage.Ready, 0f, true);
			else if (time >= mStageEnd) Fire(vehicle);
		}
		else if (mStage == Stage.Firing)
		{
			// A beam keeps firing while the trigger is held and the power for each second of it lasts
			if (!trigger || (time >= mNextCost && UseResources(vehicle) == 0f)) SetStage(Stage.Ready, 0f, true);
			else if (time >= mNextCost) mNextCost = time + 1f;
		}
	}

	/// <summary>
	/// Whether the AI should fire: its target is one the weapon is meant for and within range, and the weapon is lined
	/// up on it without an ally in the way. Guided weapons only need the target.
	/// </summary>

	bool ShouldFire (ControllableEntity ent)
	{
		if (mAimProjectile != null)
		{
			if (!mAimProjectile.isActive) return false;
		}
		else
		{
			FactionObject obj = aimObject;
			if (obj == null || obj.isDestroyed) return false;
			GameFaction.Reaction reaction = ent.GetReaction(obj);
			if (reaction != ((targetType == TargetType.Ally) ? GameFaction.Reaction.Friendly : GameFaction.Reaction.Hostile)) return false;
		}

		float range = finalRange;
		if ((aimTarget - firingPoint).sqrMagnitude > range * range) return false;
		if (isGuided || willHitTarget) return true;
		if (mCurrentAngle > 2f) return false;

		FactionObject hit = (mTargetLock != null) ? mTargetLock.GetComponentInParent<FactionObject>() : null;
		return hit == null || targetType == TargetType.Ally || ent.GetReaction(hit) != GameFaction.Reaction.Friendly;
	}

	/// <summary>
	/// Fire: start a beam, or fire a shot from the current barrel and start recharging.
	/// </summary>

	void Fire (ControllableEntity ent)
	{
		float mult = UseResources(ent);

		if (mult == 0f)
		{
			SetStage(Stage.Ready, 0f, mStage != Stage.Ready);
			return;
		}

		if (damageInterval > 0f)
		{
			mNextCost = Time.time + 1f;
			SetStage(Stage.Firing, 0f, true);
			return;
		}

		Weapon w = currentWeapon;
		Vector3 from = w.root.position;
		Vector3 dir = w.root.forward;
		Vector3 to = firingTarget;
		Vector3 rand = Vector3.zero;

		// Within the snap angle the shot goes straight at the target
		if (snapAngle > 0f && to != from && Vector3.Angle(dir, to - from) < snapAngle) dir = (to - from).normalized;

		// Inaccurate shots stray: at most 0.1 of the inaccuracy per unit of distance
		float acc = finalAccuracy;

		if (acc < 1f)
		{
			rand = UnityEngine.Random.insideUnitSphere * ((1f - acc) * UnityEngine.Random.value);
			to += rand * 0.1f * (to - from).magnitude;
			dir = (dir + rand * 0.1f).normalized;
		}

		Rigidbody rb = ent.rb;
		Vector3 vel = (rb != null && !rb.isKinematic) ? (Vector3)(FloatingOrigin.velocityOffset + rb.velocity) : (Vector3)FloatingOrigin.velocityOffset;
		ulong id = ((ulong)(uint)TNManager.playerID << 32) | ++mLastID;
		bool ammo = (mult == 1f);
		int barrel = mBarrel;

		FireWeapon(barrel, from, to, vel, dir, rand, id, mult, ammo);
		if (tno.canSend) Send("OnShot", Target.Others, barrel, FloatingOrigin.positionOffset + from, FloatingOrigin.positionOffset + to, vel, dir, rand, id, mult, ammo);
	}

	/// <summary>
	/// Fire a shot from the specified barrel, notify the listeners and move on to the next barrel to recharge.
	/// </summary>

	void FireWeapon (int barrel, Vector3 from, Vector3 to, Vector3 vel, Vector3 dir, Vector3 rand, ulong id, float mult, bool applyEffect)
	{
		Weapon[] ws = weapons;
		Weapon w = ws[barrel];
		mBarrel = barrel;
		w.FireAt(from, to, vel, dir, rand, id, mult, applyEffect);
		if (onFire != null) onFire(w);
		mBarrel = (barrel + 1) % ws.Length;
		SetStage(Stage.Recharging, rechargeTime / finalWeaponSpeed, false);
	}

	/// <summary>
	/// A shot fired by the owner's copy.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnShot (int barrel, Vector3D from, Vector3D to, Vector3 vel, Vector3 dir, Vector3 rand, ulong id, float mult, bool applyEffect)
	{
		Vector3D offset = FloatingOrigin.positionOffset;
		FireWeapon(barrel, (Vector3)(from - offset), (Vector3)(to - offset), vel, dir, rand, id, mult, applyEffect);
	}

	/// <summary>
	/// Move on to the specified stage, starting or stopping the weapons' charging and beams, and tell the other
	/// players' copies if asked.
	/// </summary>

	void SetStage (Stage stage, float duration, bool send)
	{
		mStage = stage;
		mStageEnd = Time.time + duration;
		Weapon[] ws = weapons;

		if (stage == Stage.Charging)
		{
			for (int i = 0; i < ws.Length; ++i) ws[i].StartCharging();
		}
		else if (stage == Stage.Firing)
		{
			// Beams fire from every barrel at once
			for (int i = 0; i < ws.Length; ++i)
			{
				Transform root = ws[i].root;
				ws[i].FireAt(root.position, firingTarget, Vector3.zero, root.forward, Vector3.zero, 0, 1f, true);
			}
		}
		else
		{
			for (int i = 0; i < ws.Length; ++i) ws[i].StopFiring();
		}

		if (send && tno.canSend) Send("OnStage", Target.Others, (int)stage, duration);
	}

	/// <summary>
	/// Stage set by the owner's copy.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnStage (int stage, float duration) { SetStage((Stage)stage, duration, false); }

	/// <summary>
	/// Blow up a missile that this turret's beam has hit, on every player's screen.
	/// </summary>

	public void ExplodeMissile (Projectile missile) { missile.Detonate(true); }

	/// <summary>
	/// A projectile fired by this turret exploded on another player's screen.
	/// </summary>

	[RFC("uniqueID")]
	protected void OnExplode (ulong projectileID)
	{
		Projectile p = Projectile.Find(projectileID);
		if (p != null) p.Detonate(false);
	}

	/// <summary>
	/// Damage and range, then what the weapon itself adds.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		Vector2 dmg = finalDamage;
		GameTools.EndLine(sb);
		GameTools.AppendLocalizedFormat(sb, "damageStat", GameTools.HighlightText(dmg.x.ToString("N0") + "-" + dmg.y.ToString("N0")), Localization.Get("dmg" + damageType));
		GameTools.EndLine(sb);
		GameTools.AppendLocalizedFormat(sb, "rangeStat", GameTools.HighlightText(Game.UnitsToMeters(finalRange).ToString("N0")));

		// A part that isn't out yet (in a shop or an inventory) describes its prefab's weapon
		Weapon w = (mWeapons != null) ? currentWeapon : ((weaponPrefab != null) ? weaponPrefab.GetComponent<Weapon>() : null);
		if (w != null) w.FillTooltipText(sb);
		base.AppendTooltipText(sb);
	}
}

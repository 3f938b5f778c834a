/*
 * A weapon that chains lightning from the struck body to nearby entities and damages each link in
 * turn. While firing, each forward-hit update calls Rebuild, which lists the targets in chain
 * order in mActive and gives each link a LaserBeam. Beams move between mActive and the mInactive
 * pool, so they are reused rather than recreated. ApplyDamage walks mActive in that order and
 * scales the damage down at each step. Update fades the fire sound in and out with the firing
 * state.
 */
using UnityEngine;

/// <summary>
/// Instant-hit version of the Laser Beam weapon.
/// </summary>

public class ChainLightningWeapon : PeriodicDamageWeapon
{
	[TooltipAttribute("Maximum range between targets for the chain lightning effect to occur")]
	public float range = 30f;
	
	[TooltipAttribute("Maximum number of jumps after the first target (only works when hitting a controllable entity)")]
	public int jumps = -1;

	[HeaderAttribute("Chain Lightning")]
	[TooltipAttribute("Prefab for the beam effect. Multiples of this object will be instantiated.")]
	public GameObject beamPrefab;

	[TooltipAttribute("If the chain lightning is stopped by hitting a shield")]
	public bool stoppedByShield;

	[RangeAttribute(0f, 1f)]
	[TooltipAttribute("Amount of damage reduced every jump. '0.1' means -10% per jump, for example.")]
	public float damageReduction;
	
	[TooltipAttribute("Light source that gets turned on while the weapon is firing")]
	public LightCurve fireLight;
	
	[TooltipAttribute("Scorch mark used by the weapon, if any")]
	public string scorchMarkPrefab;
	
	[TooltipAttribute("Scorch mark fade in multiplier")]
	public float scorchMarkFade = 1f;
	
	[RangeAttribute(0f, 1f)]
	[TooltipAttribute("By default, Particle Root is positioned to face back along the beam. Set this to '1' to face along the hit normal instead.")]
	public float faceAlongNormal;
	
	[TooltipAttribute("Line of sight mask for the chain lightning effect")]
	public LayerMask losMask;

	[System.NonSerialized] protected AutoAdjustableEmitter[] mAuto;
	[System.NonSerialized] protected float mVolume;
	[System.NonSerialized] protected Transform mBeamTrans;
	[System.NonSerialized] protected float mStartTime;
	[System.NonSerialized] protected Vector4 mST;
	[System.NonSerialized] protected float[] mEmissionRate;
	[System.NonSerialized] protected int mFieldName = -1;

	struct Target
	{
		public ControllableEntity entity;
		public Vector3 hit;
		public Vector3 normal;
		public LaserBeam beam;
		/// <summary>
		/// Set when Rebuild claims the slot; slots left false after a rebuild have their beams
		/// returned to the pool.
		/// </summary>
		public bool used;
	}

	/// <summary>
	/// Order matters: the index is the hop count, which ApplyDamage uses for falloff and
	/// AddScorchMark uses to find the last link.
	/// </summary>
	TNet.List<Target> mActive = new TNet.List<Target>();
	TNet.List<LaserBeam> mInactive = new TNet.List<LaserBeam>();
	/// <summary>
	/// Scratch list of chain candidates; it is filled and emptied within a single Rebuild.
	/// </summary>
	TNet.List<ControllableEntity> mTemp = new TNet.List<ControllableEntity>();

	/// <summary>
	/// Starts active emission.
	/// </summary>

	protected void OnEnable () { MakeActive(false); }

	/// <summary>
	/// Update the volume of the fire sound.
	/// </summary>

	protected virtual void Update ()
	{
		if (audio == null) return;
		// A rate of 10 per second takes the volume from 0 to 1 in about 0.1 seconds.
		float delta = Time.deltaTime * 10f;
		float target = isFiring ? 1f : 0f;
		float newVol = Mathf.MoveTowards(mVolume, target, delta);

		if (newVol > 0.001f) audio.transform.position = GameAudio.GetClosestPosition(mPoint0, hitPoint);

		if (mVolume != newVol)
		{
			mVolume = newVol;
			float finalVol = mBaseVolume * mVolume * NGUITools.soundVolume;
			audio.volume = finalVol;

			if (finalVol > 0.001f)
			{
				audio.enabled = true;
				// Pitch is re-randomized only when playback restarts, not on every volume change.
				if (!audio.isPlaying)
				{
					audio.pitch = mBasePitch * Random.Range(0.9f, 1.1f);
					audio.Play();
				}
			}
			else
			{
				audio.enabled = false;
			}
		}
	}

	/// <summary>
	/// Add a new target to the beam.
	/// </summary>

	ChainLightningWeapon.Target AddTarget (ControllableEntity entity, Vector3 v0, Vector3 v1, Vector3 normal)
	{
		// The first slot not yet claimed in this rebuild is reused, and its existing beam is
		// re-aimed.
		for (int i = 0; i < mActive.size; ++i)
		{
			if (!mActive.buffer[i].used)
			{
				Target t = mActive.buffer[i];
				t.entity = entity;
				t.hit = v1;
				t.normal = normal;
				t.used = true;
				t.beam.UpdateBeam(v0, v1, normal, faceAlongNormal);
				t.beam.MakeActive(true);
				// Target is a struct, so the edited copy must be stored back, or the used flag and
				// the new hit are lost.
				mActive.buffer[i] = t;
				return t;
			}
		}

		Target rv = new Target();
		rv.entity = entity;
		rv.hit = v1;
		rv.normal = normal;
		rv.used = true;
		rv.beam = AddBeam(v0, v1, normal);
		mActive.Add(rv);
		return rv;
	}

	/// <summary>
	/// Update the weapon's logic.
	/// </summary>

	public override bool UpdateForwardHit (Vector3 target, float maxRange)
	{
		if (base.UpdateForwardHit(target, maxRange))
		{
			if (isFiring)
			{
				// Rebuilding on every hit update lets the chain follow moving entities and drop
				// dead ones.
				Rebuild();
				OnAddScorchMark();
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Get the next closest entity.
	/// </summary>

	ControllableEntity PopClosest (Vector3 pos)
	{
		ControllableEntity best = null;
		// Squared distances are compared against the squared range; for example, range 30 accepts
		// only entities with a squared distance under 900.
		float min = range * range;
		int bestIndex = -1;

		for (int i = 0; i < mTemp.size; ++i)
		{
			ControllableEntity e = mTemp.buffer[i];
			if (!e || !e.isActive) continue;
			float dist = e.GetSqrDistanceTo(pos);

			if (dist < min)
			{
				best = e;
				min = dist;
				bestIndex = i;
			}
		}

		// Removing the winner means each entity is chosen at most once per rebuild.
		if (best != null) mTemp.RemoveAt(bestIndex);
		return best;
	}

	/// <summary>
	/// Find all possible targets.
	/// </summary>

	protected void Rebuild ()
	{
		for (int i = 0; i < mActive.size; ++i) mActive.buffer[i].used = false;

		Rigidbody rb = hitRigidbody;

		if (rb != null)
		{
			FactionEntity fe = this.entity;
			ControllableEntity ce = rb.GetComponent<ControllableEntity>();
			AddTarget(ce, mPoint0, hitPoint, hitNormal);

			// Chaining needs a struck ControllableEntity of another faction than the owner. When
			// stoppedByShield is set, a trigger collider blocks it.
			if (jumps != 0 && ce != null && (!stoppedByShield || !mHitCol.isTrigger) && ce.faction != fe.faction)
			{
				for (int i = 0; i < ControllableEntity.list.size; ++i)
				{
					ControllableEntity ent = ControllableEntity.list.buffer[i];
					if (!ent || ent == ce || ent == fe || !ent.isActive || ent.isInvulnerable || ent.aimTargets.size == 0) continue;
					// Only entities with an aim target qualify, because the hop position is read
					// from aimTargets[0].
					if (ent.faction == ce.faction || ent.GetReaction(fe) == GameFaction.Reaction.Hostile) mTemp.Add(ent);
				}

				Vector3 p = hitPoint;
				int count = 1;

				for (;;)
				{
					ControllableEntity next = PopClosest(p);
					if (!next) break;

					Vector3 v = next.aimTargets[0].position;
					Vector3 dir = (v - p);
					float mag = dir.magnitude;
					// A zero distance would divide by zero in the normalisation below.
					if (mag == 0f) break;

					dir /= mag;
					// A blocked candidate stays popped, and the search continues from the same
					// point p.
					if (Physics.Raycast(p, dir, mag, losMask, QueryTriggerInteraction.Ignore)) continue;

					// The normal points back toward the previous hop.
					AddTarget(next, p, v, -dir);
					++count;
					p = v;

					// count includes the first target, so with jumps = 2 the loop stops once it
					// reaches 3 targets.
					if (jumps > 0 && count > jumps) break;
				}

				mTemp.Clear();
			}
		}

		// The walk runs backwards, so RemoveAt does not shift entries that have not been checked
		// yet.
		int i0 = mActive.size;

		while (i0 > 0)
		{
			Target te = mActive.buffer[--i0];

			if (!te.used)
			{
				te.beam.MakeActive(false);
				mActive.RemoveAt(i0);
				mInactive.Add(te.beam);
			}
		}
	}

	/// <summary>
	/// Activate the emitters.
	/// </summary>

	protected override void MakeActive (bool active)
	{
		base.MakeActive(active);
		if (fireLight) fireLight.isActive = active;

		if (active)
		{
			mStartTime = Time.time;
			Rebuild();
		}
		else
		{
			// Inactivate all beams and move them to the inactive list for future use
			foreach (Target t in mActive)
			{
				t.beam.MakeActive(active);
				mInactive.Add(t.beam);
			}
			mActive.Clear();
		}
	}

	/// <summary>
	/// Add a new beam emitter.
	/// </summary>

	LaserBeam AddBeam (Vector3 v0, Vector3 v1, Vector3 normal)
	{
		// First try to reuse the existing one
		LaserBeam target = mInactive.Pop();

		// If we were not able to reuse an existing one, create a new one
		if (target == null)
		{
			// When the pool is empty, a new beam is created as a child of this weapon.
			GameObject go = NGUITools.AddChild(gameObject, beamPrefab);
			target = go.GetComponent<LaserBeam>();
		}

		// Update the beam's visuals
		target.UpdateBeam(v0, v1, normal, faceAlongNormal);
		target.MakeActive(true);
		return target;
	}

	/// <summary>
	/// Create a scorch mark on impact.
	/// </summary>

	protected virtual void OnAddScorchMark()
	{
		ScorchMark mark = AddScorchMark();
		// The alpha grows by the frame time on each hit update, so the mark darkens the longer the
		// beam is held.
		if (mark != null) mark.targetAlpha += Time.deltaTime * scorchMarkFade;
	}

	/// <summary>
	/// Add a scorch mark behind the projectile.
	/// </summary>

	protected ScorchMark AddScorchMark ()
	{
		if (!string.IsNullOrEmpty(scorchMarkPrefab))
		{
			Rigidbody rb = mHitRB;

			if (rb == null || rb.isKinematic)
			{
				// The mark goes at the end of the chain when there is one; otherwise it goes at
				// the primary hit.
				if (mActive.size > 0)
				{
					Target t = mActive.buffer[mActive.size - 1];
					return ScorchMark.Create(scorchMarkPrefab, t.hit, t.normal, 0.2f);
				}
				return ScorchMark.Create(scorchMarkPrefab, hitPoint, hitNormal, 0.2f);
			}
		}
		return null;
	}

	/// <summary>
	/// Apply damage to the object.
	/// </summary>

	[TNet.DoNotObfuscate]
	protected override void ApplyDamage ()
	{
		// Only the owning instance applies damage, and only for a valid hit on a rigidbody.
		if (isHitValid && isMine && mHitRB && turret != null)
		{
			Vector2 damage = turret.finalDamage;

			for (int i = 0; i < mActive.size; ++i)
			{
				Target t = mActive.buffer[i];
				if (t.entity) ApplyDamage(t.entity, mHitCol, damage);
				// Falloff compounds per link, and it also applies after a target with no entity.
				// For example, with a reduction of 0.1, damage of 100 becomes 100, then 90, then
				// 81.
				damage *= (1f - damageReduction);
			}
		}
	}
}

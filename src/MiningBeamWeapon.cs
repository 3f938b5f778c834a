using UnityEngine;
using TNet;
using System.Text;
using System;

/// <summary>
/// Mining beam weapon.
/// </summary>

public class MiningBeamWeapon : LaserWeapon
{
	/// <summary>
	/// Resource extraction rate.
	/// </summary>

	[Header("Mining Beam")]
	[Tooltip("Resource extraction rate")]
	public float extractionRate = 1f;

	/// <summary>
	/// Final mining beam weapon extraction rate is adjusted in accordance to the vehicle's mining multiplier.
	/// </summary>

	public float finalExtractionRate
	{
		get
		{
			// Example: extractionRate 1, moddedMiningMult 1.5 gives 1.5 before skill modifiers.
			float val = extractionRate;

			ControllableEntity v = vehicle;

			if (v != null)
			{
				val *= v.moddedMiningMult;
				float mod = 0f;

				if (v.skills != null)
				{
					// Only active skills that affect this turret contribute; their extractionSpeed
					// values are summed and converted to a multiplier once.
					for (int i = 0; i < v.skills.size; ++i)
					{
						var w = v.skills.buffer[i] as SkillWeaponModifier;
						if (w != null && w.shouldBeActive && w.Affects(turret))
							mod += w.stats.extractionSpeed;
					}
					if (mod != 0f)
						val *= StatModifiers.ModToMultiplier(mod);
				}
			}
			return val;
		}
	}

	/// <summary>
	/// Debris particle effect.
	/// </summary>

	[Tooltip("Particle system for rock debris used when mining successfully")]
	public ParticleSystem debris;

	const float extractionInterval = 1f;

	protected bool mCanExtract = false;
	protected Vector3 mLastPos = Vector3.zero;

	public delegate void OnExtract (Vector3D position, int extractionType);

	/// <summary>
	/// Notification sent to all who care when the ore extraction happens at a specific position.
	/// </summary>

	public OnExtract onExtract;

	/// <summary>
	/// Ensure that the debris is off.
	/// </summary>

	protected override void Awake ()
	{
		base.Awake();
		if (debris != null) GameTools.SetEmission(debris, false);
	}

	/// <summary>
	/// Periodic extraction is triggered here.
	/// </summary>

	public override void FireAt (Vector3 from, Vector3 to, Vector3 vel,
		Vector3 dir, Vector3 rand, ulong projectileID, float damageMult, bool applyEffect)
	{
		base.FireAt(from, to, vel, dir, rand, projectileID, damageMult, applyEffect);
		// The first extraction happens one interval after firing starts, then once per interval
		// until StopFiring cancels it.
		InvokeRepeating("PeriodicExtract", extractionInterval, extractionInterval);
	}

	/// <summary>
	/// Cancel periodic extraction.
	/// </summary>

	public override void StopFiring ()
	{
		base.StopFiring();
		CancelInvoke("PeriodicExtract");
	}

	/// <summary>
	/// Add a new scorch mark every time the hit location moves by more than a certain amount.
	/// </summary>

	protected override void OnAddScorchMark ()
	{
		var a = hitPoint;

		// The debris colour is resampled only on the first hit or after the hit point moves more
		// than 1 unit (squared distance above 1).
		if (mLastPos == Vector3.zero || Vector3.SqrMagnitude(a - mLastPos) > 1f)
		{
			Vector4 c = ProceduralTerrain.SampleBiomes(a.x, a.z).GetControl0();

			// We want the value to be in the [0.5 to 1] range
			var color = new Color(0.5f + c.w * 0.5f, 0f, 0f, 1f);
			GameTools.SetStartColor(debris, color);
		}

		var sm = AddScorchMark();
		if (sm != null) sm.targetAlpha += scorchMarkFade * Time.deltaTime;
	}

	/// <summary>
	/// Toggle the debris effect depending on whether extraction is possible.
	/// </summary>

	protected override void Update ()
	{
		base.Update();

		if (isFiring)
		{
			float rate;
			int type = IsExtractable(out rate);
			bool canExtract = (type != 0);

			// Emission is toggled only when extractability changes, not every frame; type 1 counts
			// as extractable but emits no debris.
			if (mCanExtract != canExtract)
			{
				mCanExtract = canExtract;

				if (debris != null)
					GameTools.SetEmission(debris, (type == 2 || type == 3));
			}
		}
		else if (mCanExtract)
		{
			mCanExtract = false;
			if (debris != null) GameTools.SetEmission(debris, false);
		}
	}

	/// <summary>
	/// Append the beam's extraction rate to the tooltip's end.
	/// </summary>

	public override void FillTooltipText (StringBuilder sb)
	{
		base.FillTooltipText(sb);
		if (sb.Length != 0) sb.Append("\n");

		var v = vehicle;
		GameTools.AppendLocalizedFormat(sb, "miningExtraction", GameTools.HighlightText(finalExtractionRate.ToString("N1")));

		if (v != null)
		{
			// The suffix shows the vehicle's mining multiplier as a bonus percentage, e.g. 1.25 becomes
			// "(+25%)", and is omitted when it is 1.
			float mod = v.moddedMiningMult - 1f;

			if (mod != 0f)
			{
				sb.Append(" (");
				if (mod > 0f) sb.Append("+");
				sb.Append((mod * 100f).ToString("N0"));
				sb.Append("%)");
			}
		}
	}

	/// <summary>
	/// Determine what kind of extraction is possible at the current hit point.
	/// 0 = cannot extract, 1 = can extract ore from a flat rock surface below the sand line,
	/// 2 = can extract ore from a steep rock wall, 3 = can extract ore from a minable collider
	/// </summary>
	
	protected int IsExtractable (out float multiplier, bool notify = false)
	{
		multiplier = 1f;

		var e = vehicle;
		if (e == null) return 0;
		// Extraction works only in the world whose instanceID is 0.
		if (WorldGenerator.instanceID != 0) return 0;

		var col = hitCollider;
		if (col == null) return 0;

		AirVehicle a = vehicle as AirVehicle;
		
		// A flying air vehicle that must land first can never extract and falls through to return
		// 0.
		if (a != null && a.isFlying && a.mustLandFirst)
		{
			if (notify) e.AddHUDText(Localization.Get("landFirst"), 1f, false);
		}
		else
		{
			var go = col.gameObject;

			// Minable colliders are checked before the Terrain tag and always use multiplier 1.3.
			if (go.CompareTag("Minable"))
			{
				multiplier = 1.3f;
				return 3;
			}

			if (!go.CompareTag("Terrain"))
			{
				if (notify) e.AddHUDText(Localization.Get("Mining0"), 1f, false);
				return 0;
			}

			float angle = Vector3.Angle(Game.upDirection, hitNormal);
			// Slope angle maps linearly onto 0.7..1.3: 30 degrees or less gives 0.7, 45 gives 1.0,
			// 60 or more gives 1.3.
			multiplier = Mathf.InverseLerp(30f, 60f, angle);
			multiplier = Mathf.Lerp(0.7f, 1.3f, multiplier);

			// Uses the absolute position so height checks are independent of the floating origin
			// shift.
			var abs = (Vector3D)hitPoint + FloatingOrigin.positionOffset;
			
			if (angle > 30f)
			{
				// Steep walls count only above absolute height 1.
				if (abs.y > 1.0)
					return 2;

				if (notify)
				{
					e.AddHUDText(Localization.Get("Mining0"), 1f, false);
					UIDialogWindow.ShowTutorial("TooltipMining0");
				}
				return 0;
			}

			float sandline = ProceduralTerrain.SampleBiomes(abs.x, abs.z).GetSandHeight();

			// Flat ground is extractable only below the biome's sand height.
			if (abs.y < sandline) return 1;

			if (notify)
			{
				e.AddHUDText(Localization.Get("Mining0"), 1f, false);
				UIDialogWindow.ShowTutorial("TooltipMining0");
			}
		}
		return 0;
	}

	/// <summary>
	/// Extract mineral resources if the entity's inventory can accept it.
	/// </summary>

	[TNet.DoNotObfuscate]
	protected void PeriodicExtract ()
	{
		// Only the owning client extracts, and only while still firing.
		if (!isMine || !isFiring) return;

		float multiplier;
		var e = vehicle;
		// HUD warnings are shown only when the vehicle contains the local player.
		int type = IsExtractable(out multiplier, e.containsMe);

		if (type == 0)
		{
			// Listeners are notified of failed attempts too, with type 0.
			if (onExtract != null) onExtract(hitPoint, type);
			return;
		}

		// 1 = easily accessible natural rock surface
		// 2 = hard access ore on a vertical wall
		// 3 = metallic canister

		double rate = finalExtractionRate * extractionInterval * multiplier;

		Inventory inv = e.inventory;
		if (inv == null) return;
		Vector3 hp = hitPoint;

		var node = MiningNode.Get(hp, Compound.State.Solid);

		if (node != null)
		{
			if (type == 3)
			{
				// Abundant resources are extracted at 10x the rate from canisters and 50x from
				// walls, and only when the turret allows it.
				node.Extract(e, rate, (turret.extractAbundantResources ? rate * 10f : 0f), 0f);
			}
			else if (type == 2)
			{
				node.Extract(e, rate, (turret.extractAbundantResources ? rate * 50f : 0f), 0f);
			}
			else if (type == 1)
			{
				// Flat rock clears the node's entries and yields only the last extract amount,
				// scaled by a random factor between 25 and 50.
				node.nodes.Clear();
				node.Extract(e, 0f, 0f, rate * UnityEngine.Random.Range(50f, 25f));
			}

			if (onExtract != null) onExtract(hp, type);
		}
	}
}

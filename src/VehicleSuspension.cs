/*
 * Applies hydraulic jump impulses to a land vehicle's rigidbody using the suspension parts
 * attached to it. ActivateHydraulics first checks canUseHydraulics, which looks at ownership,
 * power, physics state and whether the vehicle can afford the summed jump cost of every
 * suspension. It then deducts that power once and either flips the vehicle upright or calls Jump
 * with a direction key. For the local controller the key comes from held keys, and the Jump RFC is
 * also sent to other clients. Otherwise it comes from the vehicle's synced input. Jump averages
 * hydraulic strength over suspension slots and caps the mass used, so heavier vehicles gain no
 * extra impulse.
 */
using System.Text;
using UnityEngine;
using TNet;
using Drararix;

/// <summary>
/// Script used on wheels to help with suspension. Also allows the vehicle to do a hydraulic jump.
/// </summary>

public class VehicleSuspension : VehiclePart
{
	[Tooltip("Sound to play when jumping")]
	public GameSound sound;
	[Tooltip("Suspension's ideal vehicle mass, assuming 4 wheels. Gets multiplied by 1.5 if there are 6 wheels, etc.")]
	public float idealMass = 3f;
	[Tooltip("Suspension's hydraulic boost strength")]
	public float hydraulic = 3f;
	[Tooltip("Suspension's hydraulic torque for turning around")]
	public float torque = 3f;
	[Tooltip("Power it takes to perform the jump")]
	public double jumpCost = 100.0;
	[Tooltip("How long the cooldown lasts after the jump")]
	public float cooldown = 2f;

	[TNet.DoNotObfuscate]
	protected bool isControlledByMe { get { var c = entity; return c != null && c.isControlledByMe; } }

	[GameOption, Clamp(0f, 1f), GameTooltip("stiffTool", true)]
	public float compression
	{
		get
		{
			var v = entity as LandVehicle;
			// Any entity that is not a LandVehicle reports full compression.
			if (v == null) return 1f;
			return v.currentSuspensionCompression;
		}
	}

	public override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		// A null data node skips the center-of-mass update.
		if (data != null)
		{
			var e = entity;
			if (e != null) e.RecalculateCenterOfMass();
		}
	}

	public override void AppendTooltipText (StringBuilder sb)
	{
		double jmp = jumpCost;
		var mine = entity as LandVehicle;
		if (mine == null) mine = ControllableEntity.mine as LandVehicle;
		if (jmp > 0f && mine != null) jmp *= mine.moddedPowerMult;

		float idl = idealMass;
		// Shows the same ideal mass that Jump caps against, using the owning vehicle or the
		// player's own vehicle when the part is unattached.
		if (mine != null) idl *= mine.idealMassMultiplier * mine.moddedIdealMassMult;

		float hyd = hydraulic;
		if (mine != null) hyd *= mine.moddedHydraulicMult;

		StatModifiers.AppendValue(sb, "idealMass", Compound.MassToString(idl * 1000.0, Compound.State.Solid), "(M)", null, StatModifiers.HighlightType.White);
		StatModifiers.AppendValue(sb, "hydraulicStat", hyd.ToString("N1"), null, null, StatModifiers.HighlightType.White);
		StatModifiers.AppendValue(sb, "consumeStat3", Compound.GetPowerText(-jmp, false, false, true), null, null, StatModifiers.HighlightType.Inverted);
		StatModifiers.AppendValue(sb, "cooldownStat", cooldown.ToString("N1"), "(T)", null, StatModifiers.HighlightType.White);
		base.AppendTooltipText(sb);
	}

	/// <summary>
	/// Sums jumpCost over every suspension on the vehicle, this one included, so one activation
	/// pays for all of them.
	/// </summary>
	double totalJumpCost
	{
		get
		{
			var ap = entity.attachmentPoints;
			double total = 0.0;

			for (int i = 0; i < ap.Length; ++i)
			{
				var suspension = ap[i].functionalPart as VehicleSuspension;
				if (suspension == null) continue;
				total += suspension.jumpCost;
			}
			return total;
		}
	}

	public bool canUseHydraulics
	{
		get
		{
			LandVehicle lv = entity as LandVehicle;

			if (lv == null || !lv.isMine || tno.hasBeenDestroyed || !lv.isActiveAndPowered)
				return false;

			if (UILoadingScreen.isVisible || lv.rb.isKinematic)
				return false;

			// A moving, airborne vehicle cannot jump unless it is in a state where it can be
			// flipped upright.
			if (!lv.canFlipUpright && lv.velocity > 0.1f && !lv.isGrounded)
				return false;

			double jmp = totalJumpCost * entity.moddedPowerMult;
			// The cost is always tested as a draw, and the test must report exactly 1.0, or the
			// jump is refused.
			if (lv.TestAdjustPower((jmp < 0.0) ? jmp : -jmp) != 1.0)
				return false;

			return true;
		}
	}

	public void ActivateHydraulics ()
	{
		if (!canUseHydraulics) return;

		var lv = entity as LandVehicle;
		// The absolute value makes this a deduction even if the configured costs are negative.
		double jmp = -MathD.Abs(totalJumpCost) * lv.moddedPowerMult;
		if (jmp < 0f) lv.AdjustPower(jmp, true);
		lv.SyncInput(true);

		// Only the controlling client broadcasts the Jump RFC; other owners pick a direction from
		// lv.input and apply it locally only.
		if (lv.isControlledByMe)
		{
			if (lv.canFlipUpright)
			{
				lv.FlipMe();
				UITutorialManager.Complete("flip");
			}
			else if (InputManager.leftKey.isHeld)
			{
				Jump(KeyCode.A);
				Send("Jump", Target.Others, KeyCode.A);
				UITutorialManager.Complete("jumpA");
			}
			else if (InputManager.rightKey.isHeld)
			{
				Jump(KeyCode.D);
				Send("Jump", Target.Others, KeyCode.D);
				UITutorialManager.Complete("jumpD");
			}
			else if (InputManager.forwardKey.isHeld)
			{
				Jump(KeyCode.W);
				Send("Jump", Target.Others, KeyCode.W);
				UITutorialManager.Complete("jump");
			}
			else
			{
				Jump(KeyCode.Space);
				Send("Jump", Target.Others, KeyCode.Space);
				UITutorialManager.Complete("jump");
			}
		}
		else if (lv.canFlipUpright)
		{
			lv.FlipMe();
		}
		else if (lv.input.x < 0f)
		{
			Jump(KeyCode.A);
		}
		else if (lv.input.x > 0f)
		{
			Jump(KeyCode.D);
		}
		else if (lv.input.y > 0f)
		{
			Jump(KeyCode.W);
		}
		else
		{
			Jump(KeyCode.Space);
		}
	}

	[TNet.RFC("uniqueID")]
	protected void Jump (KeyCode key)
	{
		var v = entity as LandVehicle;
		if (v == null) return;

		v.CancelAntiDrift();

		var rb = v.rb;
		if (rb == null || rb.isKinematic) return;

		// Play the jumping sound
		if (sound != null && sound.clip != null && v.GetPart<VehicleSuspension>(true) == this)
			v.PlaySound(sound.clip, sound.volume);

		// Determine the vehicle mass
		float ideal = idealMass * v.idealMassMultiplier * v.moddedIdealMassMult;
		// With ideal 3 and selfMass 5, the result is 3, so mass beyond the ideal adds no force.
		float actualMass = Mathf.Min(ideal, v.selfMass);
		float totalActualMass = Mathf.Min(ideal, v.totalMass);

		// Retrieve all suspension components
		var ap = entity.attachmentPoints;
		float power = 0f;
		float torq = 0f;
		int count = 0;

		for (int i = 0; i < ap.Length; ++i)
		{
			var suspension = ap[i].functionalPart as VehicleSuspension;

			if (suspension == null)
			{
				// Empty slots that accept suspension still raise the divisor. Two suspensions with
				// hydraulic 3 on four slots give power 6/4 = 1.5.
				if (ap[i].CanAttach("suspension")) ++count;
				continue;
			}

			power += suspension.hydraulic;
			torq += suspension.torque;
			++count;
		}
		// Guards the division below when the vehicle has no suspension slots.
		if (count == 0) return;

		power *= v.moddedHydraulicMult;
		power /= count;
		// Torque is summed rather than averaged, so each extra suspension adds turning strength.
		torq *= v.moddedTorqueMult;

		// Vertical jump
		if (key == KeyCode.Space || key == KeyCode.W)
		{
			rb.AddRelativeForce(Vector3.up * (power * totalActualMass), ForceMode.Impulse);
		}
		// Strafe to the left
		else if (key == KeyCode.A)
		{
			// Sideways jumps use two thirds of the vertical impulse plus a yaw torque, negative
			// for left and positive for right.
			rb.AddRelativeForce(Vector3.up * (power * totalActualMass * 0.66667f), ForceMode.Impulse);
			rb.AddRelativeTorque(new Vector3(0f, -torq * actualMass, 0f), ForceMode.Impulse);
		}
		// Strafe to the right
		else if (key == KeyCode.D)
		{
			rb.AddRelativeForce(Vector3.up * (power * totalActualMass * 0.66667f), ForceMode.Impulse);
			rb.AddRelativeTorque(new Vector3(0f, torq * actualMass, 0f), ForceMode.Impulse);
		}
	}
}

/*
 * Drives a land vehicle from one of two power trains, fueled or electric, and describes both in a
 * tooltip. The vehicle calls CustomUpdate each step with the driver's input. It picks a train from
 * fuelSource, pays fuel or power for that step, steers the engine sound and returns the torque and
 * top speed to apply. The step's electric draw stays in mPowerUsage for currentPowerUsage.
 */
using System.Text;
using UnityEngine;
using TNet;

public class VehicleEngine : VehiclePart
{
	[TNet.DoNotObfuscate]
	public enum FuelSource
	{
		Primary,
		Secondary,
	}

	[Header("Electric Power Train")]
	[Tooltip("How much power is used when driving using the electric mode")]
	public double electricPowerCost = 5.0;
	[Tooltip("Base amount of torque provided by the engine when using electricity")]
	public float electricTorque = 3.75f;
	[Tooltip("Maximum vehicle velocity which the engine supports")]
	public float electricMaxSpeed = 9f;
	
	[Header("Fueled Power Train")]
	[Tooltip("Amount of torque provided when consuming fuel")]
	public float fueledTorque = 4.5f;
	[Tooltip("Maximum vehicle velocity which the engine supports")]
	public float fueledMaxSpeed = 9f;
	[Tooltip("Type of fuel used by the engine and how much")]
	public CompoundRecord fuel;
	
	[Header("Amphibious Physics")]
	[Tooltip("Amount of driving force available while submerged in the water")]
	public float submergedForce = 0.5f;
	[Tooltip("Amount of torque available while submerged in the water")]
	public float submergedTorque = 0f;

	[Header("Audio")]
	public AudioSource engineSound;
	public AnimationCurve soundCurve;

	protected float mBasePitch = 1f;
	protected float mBaseVolume = 0f;
	protected float mEngineVolume = 0f;
	protected float mRelative = 0f;
	protected float mInput = 0f;
	protected FuelSource mFuelSource = FuelSource.Primary;
	protected double mPowerUsage = 0.0;

	/// <summary>
	/// mPowerUsage is zero or negative, so adding it lowers the figure; it only counts while the
	/// part is active and powered.
	/// </summary>
	public override double currentPowerUsage { get { return (!isActive || !hasPower) ? base.currentPowerUsage : base.currentPowerUsage + mPowerUsage; } }

	[TNet.GameOption]
	[TNet.Validator("showFuelOption")]
	public FuelSource fuelSource
	{
		get
		{
			return mFuelSource;
		}
		set
		{
			if (mFuelSource != value)
			{
				mFuelSource = value;
				tno.Set("fuelSource", value);
			}
		}
	}

	[TNet.DoNotObfuscate]
	protected bool showFuelOption
	{
		get
		{
			// The choice is offered only to the controlling player, and only when both trains
			// exist: fuel has a nonzero amount and both torques are positive.
			return (entity != null && entity.isControlledByMe && fuel != null && fuel.value != 0.0 && fueledTorque > 0 && electricTorque > 0);
		}
	}

	/// <summary>
	/// Current engine's 'torque'.
	/// </summary>

	public float relativeTorque { get { return mRelative; } }

	/// <summary>
	/// Append a tooltip suffix describing the power output of the engine.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		ControllableEntity ent = entity;
		if (ent == null) ent = ControllableEntity.mine;
		float temp = (ent != null) ? ent.internalTemperature : 20f + 273.15f;
		
		float mtm = (ent != null) ? ent.moddedTorqueMult : 1;
		float mvm = (ent != null) ? ent.moddedVelocityMult : 1;
		
		float fTorque = fueledTorque * mtm;
		float fSpeed = fueledMaxSpeed * mvm;
		float eTorque = electricTorque * mtm;
		float eSpeed = electricMaxSpeed * mvm;
		
		// The fueled train also needs a positive top speed, while the electric one only needs
		// torque; Primary and Secondary headings appear only when both are listed.
		bool hasFueled = (fuel != null && fuel.value != 0.0 && fSpeed > 0 && fTorque > 0);
		bool hasElectric = (eTorque > 0.0);

		if (hasFueled)
		{
			if (hasElectric)
			{				
				if (sb.Length != 0) sb.Append("\n\n");
				sb.Append(GameTools.HighlightText(Localization.Get("Primary")));
				if (showFuelOption && fuelSource == FuelSource.Primary)
				{
					sb.Append(" (");
					sb.Append(Localization.Get("Active"));
					sb.Append(")");
				}
			}

			if (sb.Length != 0) sb.Append("\n");
			sb.Append( Localization.Format("consumeStat", ""));
			
			// Fuel cost
			var list = CraftingRequirement.CollectAvailableResources(ent);
			CraftingRequirement.ConsumeAvailableResource(list, fuel.name, fuel.value);
			CraftingRequirement.Append(sb, fuel.name, fuel.value, list, temp);

			sb.Append("\n");
			// Torque is shown times 50 and speed times 10 in km/h, so fueledTorque 4.5 and
			// fueledMaxSpeed 9 with multipliers of 1 read 225 and 90.
			sb.Append( Localization.Format("engineStat0", GameTools.HighlightText((fTorque * 50.0).ToString("N0"))));

			sb.Append("\n");
			sb.Append(Localization.Format("maxSpeedStat", GameTools.HighlightText((fSpeed * 10f).ToString("N0") + " " + Localization.Get("kmh"))));
		}

		if (hasElectric)
		{
			if (hasFueled)
			{				
				if (sb.Length != 0) sb.Append("\n\n");
				sb.Append(GameTools.HighlightText(Localization.Get("Secondary")));
				if (showFuelOption && fuelSource == FuelSource.Secondary)
				{
					sb.Append(" (");
					sb.Append(Localization.Get("Active"));
					sb.Append(")");
				}
			}

			double ePower = electricPowerCost;
			if (ent != null) ePower *= ent.moddedPowerMult;

			if (sb.Length != 0) sb.Append("\n");
			sb.Append( Localization.Format("consumeStat",
				Compound.GetResourceSymbol("Power", 293.15) + " " + Compound.GetPowerText(-MathD.Abs(ePower), true, true, false)));

			sb.Append("\n");
			sb.Append( Localization.Format("engineStat0", GameTools.HighlightText((eTorque * 50.0).ToString("N0"))));

			sb.Append("\n");
			sb.Append(Localization.Format("maxSpeedStat", GameTools.HighlightText((eSpeed * 10f).ToString("N0") + " " + Localization.Get("kmh"))));
		}

		if (submergedForce > 0)
		{
			if (sb.Length != 0) sb.Append((hasFueled && hasElectric) ? "\n\n" : "\n");
			sb.Append( Localization.Format("submergedForceStat", GameTools.HighlightText(submergedForce * 50f)));
			sb.Append("\n");
			sb.Append( Localization.Format("submergedTorqueStat", GameTools.HighlightText(submergedTorque * 50f)));
		}
		base.AppendTooltipText(sb);
	}

	protected override void Awake ()
	{
		base.Awake();
		if (engineSound != null)
		{
			// The authored volume and pitch are captured once, so CustomUpdate scales from them
			// instead of compounding its own changes.
			mBaseVolume = engineSound.volume;
			mBasePitch = engineSound.pitch;
		}
	}

	public override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		if (data != null) mFuelSource = data.GetChild<FuelSource>("fuelSource", mFuelSource);
	}

	public void CustomUpdate (float input, float delta, out float currentTorque, out float currentMaxSpeed)
	{
		// Cleared first, so each return path below leaves only this step's electric draw, or zero,
		// in mPowerUsage.
		mPowerUsage = 0.0;

		// Without power the input becomes 0, which also winds the sound down and sets mRelative to
		// 0.
		if (!hasPower) input = 0f;
		float inputAbs = Mathf.Abs(input);
		mRelative = input;

		LandVehicle ent = entity as LandVehicle;

		if (ent == null)
		{
			currentTorque = 0f;
			// Zero torque with a top speed of 9 is the no-drive pair, the same one the method ends
			// with.
			currentMaxSpeed = 9f;
			return;
		}

		float mtm = ent.moddedTorqueMult;
		float mvm = ent.moddedVelocityMult;
		
		float fTorque = fueledTorque * mtm;
		float fSpeed = fueledMaxSpeed * mvm;
		float eTorque = electricTorque * mtm;
		float eSpeed = electricMaxSpeed * mvm;

		// Don't count sounds because they are independent from whether the power was sucked or not
		if (engineSound != null)
		{
			// rel plus the absolute forward velocity, halved, picks a pitch factor between 0.7 and
			// 1; input 1 at standstill gives 0.85.
			float rel = Mathf.Abs(mRelative);
			float input2 = rel;

			// Volume rises at once but falls at most 0.5 per second: from 1 toward input 0 with
			// delta 0.1 it drops to 0.95.
			if (mEngineVolume > input2)
			{
				mEngineVolume = Mathf.MoveTowards(mEngineVolume, input2, delta * 0.5f);
				input2 = mEngineVolume;
			}
			else mEngineVolume = input2;

			// Scale the pitch by the input, giving it more of an effect the lower the velocity is
			engineSound.pitch = mBasePitch * ent.pitchMultiplier * Mathf.Lerp(0.7f, 1f, (rel + Mathf.Abs(ent.relativeForwardVelocity)) * 0.5f);

			// Engine volume increases with input
			float vol = mBaseVolume * mEngineVolume * GameAmbience.finalVolume;
			// Muted in scenic mode while the local player is inside, and on any engine other than
			// the one ent.GetPart<VehicleEngine>() returns.
			if (Game.scenicMode && entity.containsMe) vol = 0f;
			else if (ent.GetPart<VehicleEngine>() != this) vol = 0f;

			engineSound.volume = vol;

			if ((engineSound.enabled = (vol > 0.001f)) && !engineSound.isPlaying)
				engineSound.Play();
		}

		if (hasPower)
		{
			double cost = 0.0;
			double ret = 0.0;

			// Fuel is tried when Primary is selected or there is no electric train; if this branch
			// does not return, control falls through to electric power.
			if (mFuelSource == FuelSource.Primary || eTorque <= 0)
			{
				// Fuel usage, if any
				if (fTorque > 0 && fuel != null && fuel.value != 0.0)
				{
					// fuel.value 2, input 0.5 and delta 0.1 give 0.1, applied as -0.1; zero input
					// costs nothing and skips ahead.
					cost = fuel.value * inputAbs * delta;

					if (cost != 0.0)
					{
						if (cost > 0.0) cost = -cost;
						ret = ent.TestAdjustResource(fuel.name, cost);

						// Only a result of 1 grants fueled drive; torque is granted even when the
						// condition below skips the deduction.
						if (ret == 1.0)
						{
							if (WorldGenerator.instanceID == 0 && !GameOptions.creativeMode) ent.AdjustResource(fuel.name, cost);
							currentTorque = fTorque;
							currentMaxSpeed = fSpeed;
							return;
						}
					}
				}
			}

			// Electric usage
			if (eTorque > 0f)
			{
				// electricPowerCost 5 at full input gives -5, so delta 0.02 costs -0.1.
				mPowerUsage = -electricPowerCost * inputAbs;
				if (mPowerUsage > 0.0) mPowerUsage = -mPowerUsage;
				cost = mPowerUsage * delta;

				if (cost != 0.0)
				{
					ret = ent.TestAdjustPower(cost);
					// Only the fraction ret of the cost is applied, and torque and speed shrink by
					// it: ret 0.5 turns eTorque 3.75 into 1.875.
					ent.AdjustPower(cost * ret);

					if (ret == 1.0)
					{
						currentTorque = eTorque;
						currentMaxSpeed = eSpeed;
					}
					else
					{
						currentTorque = (float)(eTorque * ret);
						currentMaxSpeed = (float)(eSpeed * ret);
					}
					return;
				}
			}
		}
		
		// No torque or speed
		currentTorque = 0f;
		currentMaxSpeed = 9f;
	}
}

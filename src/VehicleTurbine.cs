/*
 * Runs a vehicle turbine that each update either burns a fuel compound or draws electric power,
 * and reports the supported mass, speed multiplier, agility and target spin the caller should fly
 * with. CustomUpdate tries fuel first when the Primary source is selected or no electric mode
 * exists. It falls back to electric power, scaled down by whatever fraction of the power is
 * available. The chosen source is sent over the network by the fuelSource setter and read back in
 * OnSetData. Awake records the audio baselines that CustomUpdate later scales by spin, and the
 * tooltip shows each mode's cost and stats.
 */
using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Vehicle engines are fully responsible for moving vehicles, be it their wheels or allowing the vehicle to fly.
/// </summary>

public class VehicleTurbine : VehiclePart
{
	[Tooltip("Type of fuel used by the engine and how much")]
	public CompoundRecord fuel;

	[Header("Audio")]
	public AudioSource audioSource;
	public AnimationCurve soundCurve;

	[Header("Electric")]
	[Tooltip("Amount of power drawn while flying using the fully electric mode")]
	public float electricPowerCost = 20f;
	[Tooltip("Vehicle's ideal supported mass, assuming it's supported by 4 turbines. 6 turbines = 50% higher ideal mass will be used.")]
	public float electricIdealMass = 1.8f;
	[Range(0.7f, 1.5f), Tooltip("Maximum vehicle velocity multiplier with electric propulsion")]
	public float electricSpeedMult = 1f;
	[Range(0.7f, 1.3f), Tooltip("How agile the vehicle will be with this turbine")]
	public float electricAgility = 1f;

	[Header("Fueled Mode")]
	[Tooltip("Vehicle's ideal supported mass, assuming it's supported by 4 turbines. 6 turbines = 50% higher ideal mass will be used.")]
	public float fueledIdealMass = 1.8f;
	[Range(0.7f, 1.3f), Tooltip("Maximum vehicle velocity multiplier when flying using fuel")]
	public float fueledSpeedMult = 1f;
	[Range(0.7f, 1.3f), Tooltip("How agile the vehicle will be with this turbine")]
	public float fueledAgility = 1f;

	protected float mBaseVolume;
	protected float mEngineVolume;
	protected float mRelative;
	protected float mInput;
	protected float mBasePitch = 1f;
	protected VehicleEngine.FuelSource mFuelSource;
	protected double mPowerUsage;

	/// <summary>
	/// Adds the electric draw recorded by the latest CustomUpdate, but only while the part is
	/// active and powered. The fueled branch sets that draw to zero, so burning fuel shows no power
	/// usage here.
	/// </summary>
	public override double currentPowerUsage { get { return (isActive && hasPower) ? base.currentPowerUsage + mPowerUsage : base.currentPowerUsage; } }

	[TNet.GameOption(null, 0, true), Validator("showFuelOption")]
	public VehicleEngine.FuelSource fuelSource
	{
		get
		{
			return mFuelSource;
		}
		set
		{
			// Only a real change is sent through tno.Set under "fuelSource", the same key that
			// OnSetData reads back.
			if (mFuelSource != value)
			{
				mFuelSource = value;
				tno.Set("fuelSource", value);
			}
		}
	}

	[DoNotObfuscate]
	protected bool showFuelOption
	{
		get
		{
			// The choice is offered only to the entity's controlling player, and only when both
			// modes are usable: a nonzero fuel amount and a positive ideal mass for both fuel and
			// electric.
			if (entity != null && entity.isControlledByMe)
			{
				if (fuel != null && fuel.value != 0f && fueledIdealMass > 0f && electricIdealMass > 0f)
				{
					return true;
				}
			}
			return false;
		}
	}

	protected override void Awake()
	{
		base.Awake();

		if (audioSource != null)
		{
			// Records the authored volume and pitch as baselines, because CustomUpdate overwrites
			// both every call. Stopping the source keeps it silent until spin is high enough.
			mBaseVolume = audioSource.volume;
			mBasePitch = audioSource.pitch;
			audioSource.Stop();
		}
	}

	public override void AppendTooltipText(StringBuilder sb)
	{
		ControllableEntity ent = entity;
		// Falls back to the local player's entity when this part isn't on an entity, so fuel is
		// still compared against someone's resources.
		if (ent == null) ent = ControllableEntity.mine;
		float interTemp = (ent != null) ? ent.internalTemperature : 293.15f;

		// Unlike showFuelOption, this also requires a positive fueled speed multiplier and does
		// not look at electric mass. The "Primary" and "Secondary" headers appear only when both
		// modes are shown.
		bool showFuel = fuel != null && fuel.value != 0f && fueledIdealMass > 0f && fueledSpeedMult > 0f;
		bool showElectric = electricIdealMass > 0f;

		if (showFuel)
		{
			if (showElectric)
			{
				if (sb.Length != 0) sb.Append("\n\n");
				sb.Append(GameTools.HighlightText(Localization.Get("Primary")));

				if (showFuelOption && fuelSource == VehicleEngine.FuelSource.Primary)
				{
					sb.Append(" (");
					sb.Append(Localization.Get("Active"));
					sb.Append(')');
				}
			}

			if (sb.Length != 0) sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "consumeStat", string.Empty);

			var resources = CraftingRequirement.CollectAvailableResources(ent);
			CraftingRequirement.ConsumeAvailableResource(resources, fuel.name, fuel.value, 0f);
			CraftingRequirement.Append(sb, fuel.name, fuel.value, resources, interTemp);

			float mass = fueledIdealMass;

			// Masses of 0.1 or less are left out. The value is multiplied by 1000 before
			// formatting, so 1.8 is passed as 1800.
			if (mass > 0.1f)
			{
				sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "turbineStat0", GameTools.HighlightText(Compound.MassToString(mass * 1000, Compound.State.Solid)));
			}

			AppendPercent(sb, "maxSpeedStat", fueledSpeedMult);
			AppendPercent(sb, "agilityStat", fueledAgility);
		}

		if (showElectric)
		{
			if (showFuel)
			{
				if (sb.Length != 0) sb.Append("\n\n");
				sb.Append(GameTools.HighlightText(Localization.Get("Secondary")));

				if (showFuelOption && fuelSource == VehicleEngine.FuelSource.Secondary)
				{
					sb.Append(" (");
					sb.Append(Localization.Get("Active"));
					sb.Append(')');
				}
			}
			var air = ent as AirVehicle;
			// Matches the tripling CustomUpdate applies during boost. For example, a cost of 20
			// with a power multiplier of 1.5 and boost active is shown as 90 consumed.
			float boostMult = (air != null && air.boost != null && air.boost.isActive) ? 3f : 1f;
			float powerUse = electricPowerCost * (ent != null ? ent.moddedPowerMult : 1f) * boostMult;
			if (sb.Length != 0) sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "consumeStat", Compound.GetPowerText(-MathD.Abs(powerUse), true, true));
			float mass = electricIdealMass;

			if (mass > 0.1f)
			{
				sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "turbineStat0", GameTools.HighlightText(Compound.MassToString(mass * 1000, Compound.State.Solid)));
			}

			AppendPercent(sb, "maxSpeedStat", electricSpeedMult);
			AppendPercent(sb, "agilityStat", electricAgility);
		}
		base.AppendTooltipText(sb);
	}

	static void AppendPercent (StringBuilder sb, string stat, float val)
	{
		// Shows the difference from 1 as a signed percent, and exactly 1 prints nothing. For
		// example, 0.85 gives "-15%" (the sign comes from the negative number) and 1.2 gives
		// "+20%".
		if (val < 1f)
		{
			if (sb.Length != 0) sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, stat, GameTools.HighlightText(((val - 1f) * 100f).ToString("N0") + "%", "ee5500"));
		}
		else if (val > 1f)
		{
			if (sb.Length != 0) sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, stat, GameTools.HighlightText("+" + ((val - 1f) * 100f).ToString("N0") + "%", "00cc00"));
		}
	}

	public override void OnSetData(DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			mFuelSource = data.GetChild<VehicleEngine.FuelSource>("fuelSource", mFuelSource);
		}
	}

	/// <summary>
	/// This function approximates Sqrt(value) in the [0-1] range by computing 1 - (1 - value)^2, and it's designed to be faster.
	/// </summary>

	static float FastSqrt01 (float f)
	{
		// For example, 0.25 gives 1 - 0.75² = 0.4375, where the true square root is 0.5. Both ends
		// are exact, since 0 gives 0 and 1 gives 1.
		f = 1f - f;
		f *= f;
		return 1f - f;
	}

	/// <summary>
	/// Perform custom turbine update. Turbine spin is super reactive as opposed to a helicopter engine's spin, so the VehicleTurbine must modulate it.
	/// </summary>

	public void CustomUpdate (float currentSpin, float desiredSpin, float delta,
		out float currentIdealMass, out float targetSpin, out float currentSpeedMult, out float currentAgility, bool boost, bool isPrimary)
	{
		// Asking for zero spin makes both drain amounts zero, so the method ends at the fallback
		// below with a target spin of 0.
		if (!hasPower || !isActive) desiredSpin = 0f;

		if (audioSource)
		{
			// Only the turbine flagged as primary plays sound; every other one stops its source.
			if (isPrimary && currentSpin > 0.001f)
			{
				var sqrt = FastSqrt01(currentSpin);
				float vol = sqrt * mBaseVolume * GameAmbience.finalVolume;
				if (Game.scenicMode && entity.containsMe) vol = 0f;

				audioSource.volume = vol;
				AirVehicle air = entity as AirVehicle;
				// Pitch rises from 0.8 to 1 times the base as spin grows, plus up to 0.2 extra for
				// spin above 1. For example, spin 1.1 gives FastSqrt01 0.99, so the pitch is 0.998
				// + 0.1 = 1.098 with unit base and vehicle pitch.
				audioSource.pitch = Mathf.Lerp(0.8f, 1f, sqrt) * mBasePitch * (air != null ? air.turbinePitch : 1f) + Mathf.Clamp(currentSpin - 1f, 0f, 0.2f);

				if (vol > 0.001f)
				{
					if (!audioSource.isPlaying)
					{
						audioSource.enabled = true;
						audioSource.Play();
					}
				}
				else if (audioSource.isPlaying)
				{
					audioSource.Stop();
				}
			}
			else if (audioSource.isPlaying)
			{
				audioSource.Stop();
			}
		}

		// Safety check -- turbines don't have power but still were assigned to fly
		if (hasPower)
		{
			double power = 0.0, drain = 0.0;

			ControllableEntity ent = entity;

			if (mFuelSource == VehicleEngine.FuelSource.Primary || electricIdealMass <= 0f)
			{
				bool fueled = fueledIdealMass > 0f && fuel != null && fuel.value != 0f;

				if (fueled)
				{
					// For example, fuel 0.5, spin 1 and delta 0.02 request 0.01, which is sent as
					// -0.01 because consumption is always negative.
					power = fuel.value * desiredSpin * delta;

					if (power != 0f)
					{
						if (power > 0f) power = -power;
						drain = ent.TestAdjustResource(fuel.name, power);

						// Fuel is spent only when the full amount is available. A partial result
						// spends nothing and falls through to electric power.
						if (drain == 1f)
						{
							ent.AdjustResource(fuel.name, power, canOverfill: false, showFailureMessage: true);
							mPowerUsage = 0.0;
							currentIdealMass = fueledIdealMass;
							currentSpeedMult = fueledSpeedMult;
							currentAgility = fueledAgility;
							targetSpin = desiredSpin;
							return;
						}
					}
				}
			}

			if (electricIdealMass > 0f)
			{
				float boostMult = boost ? 3f : 1f;
				// For example, cost 20, spin 0.5 and boost give a draw of -30 per second, which is
				// then multiplied by delta.
				mPowerUsage = -electricPowerCost * desiredSpin * boostMult;

				if (mPowerUsage > 0f) mPowerUsage = -mPowerUsage;
				power = mPowerUsage * delta;

				if (power != 0f)
				{
					drain = ent.TestAdjustPower(power);
					// Only the affordable fraction is drained. A partial drain scales every output
					// linearly: with drain 0.4, an ideal mass of 1.8 becomes 0.72.
					ent.AdjustPower(power * drain);

					if (drain == 1f)
					{
						currentIdealMass = electricIdealMass;
						currentSpeedMult = electricSpeedMult;
						currentAgility = electricAgility;
						targetSpin = desiredSpin;
					}
					else
					{
						currentIdealMass = (float)(electricIdealMass * drain);
						currentSpeedMult = (float)(electricSpeedMult * drain);
						currentAgility = (float)(electricAgility * drain);
						targetSpin = (float)(desiredSpin * drain);
					}
					return;
				}
			}
		}

		// Reached with no power, a zero requested spin, or no usable mode. Electric stats are
		// reported, but the target spin is 0.
		currentIdealMass = electricIdealMass;
		currentSpeedMult = electricSpeedMult;
		currentAgility = electricAgility;
		targetSpin = 0f;
	}
}

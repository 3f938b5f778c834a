/// <summary>
/// Hooks the existing AirVehicle.boost logic to Skill.
/// </summary>

public class SkillAirBoost : ActiveSkill
{
	/// <summary>
	/// Usable only with a functional turbine and an AirVehicle at liftForce exactly 1 and power
	/// above a quarter: powerPercent 0.3 passes, 0.25 fails.
	/// </summary>
	AirVehicle mAir;
	VehicleTurbine mTurbine;

	public override bool canUse
	{
		get
		{
			return base.canUse &&
				mTurbine != null &&
				mTurbine.isFunctional &&
				mAir != null &&
				mAir.liftForce == 1f &&
				mAir.powerPercent > 0.25f;
		}
	}

	public override bool isActive
	{
		get
		{
			return base.isActive || (mAir != null && mAir.isBoosting);
		}
	}

	public override void Start (ControllableEntity v)
	{
		base.Start(v);
		mAir = v as AirVehicle;
		mTurbine = v.GetPart<VehicleTurbine>(false);
	}

	protected override void OnActivate ()
	{
		base.OnActivate();
		// Assigning this skill to boost hands control to the vehicle's own boost logic;
		// OnDeactivate clears it again.
		if (mAir != null) mAir.boost = this;
	}

	protected override void OnDeactivate ()
	{
		base.OnDeactivate();
		if (mAir != null) mAir.boost = null;
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// Vehicle part that stores power.
/// </summary>

public class VehiclePowerGenerator : VehiclePart
{
	[Tooltip("Onboard energy storage capacity in Power")]
	public double powerCapacity = 100.0;

	[Tooltip("External power output in Power per second")]
	public double externalOutput = 1.0;

	protected const float interval = 0.5f;
	/// <summary>
	/// -1 marks storage as not yet initialised; the first read fills it to full capacity.
	/// </summary>
	protected double mPower = -1.0;
	protected bool mNeedsSync = false;
	[System.NonSerialized] double mSentPower = -1f;

	/// <summary>
	/// Current amount of stored Power.
	/// </summary>

	public double power
	{
		get
		{
			if (mPower == -1.0) mPower = powerCapacity;
			return mPower;
		}
	}

	/// <summary>
	/// Current amount of power as a normalized value.
	/// </summary>

	public float powerPercent { get { return (mPower == -1.0) ? 1f : (float)MathD.Clamp01(mPower / powerCapacity); } }

	/// <summary>
	/// Append additional tooltip text.
	/// </summary>

	public override void AppendTooltipText (System.Text.StringBuilder sb)
	{
		if (sb.Length != 0) sb.Append("\n");
		sb.Append(Localization.Format("capacityStat", Compound.GetResourceText("Power", powerCapacity)));
		sb.Append("\n");
		sb.Append(Localization.Format("externalOutputStat", Compound.GetPowerText(externalOutput, true, true, true)));
		base.AppendTooltipText(sb);
	}

	/// <summary>
	/// Clamp the specified value to see if the power storage has room in it.
	/// </summary>

	public double TestAdjustPower (double val)
	{
		// Returns what would not fit without changing storage: positive overflow when charging,
		// negative shortfall when draining.
		if (mPower == -1f) mPower = powerCapacity;

		if (val > 0f)
		{
			double newPower = mPower + val;
			if (newPower > powerCapacity) return (newPower - powerCapacity);
			else return 0f;
		}
		else if (val < 0f)
		{
			double newPower = mPower + val;
			// Example: 20 stored, draw 30 returns -10.
			if (newPower < 0f) return newPower;
			else return 0f;
		}
		return val;
	}

	/// <summary>
	/// Adjust the power. Returns any excess that doesn't fit within power boundaries.
	/// </summary>

	public double AdjustPower (double val, bool instantSync = false)
	{
		// The raw delta is relayed before clamping so each client applies and clamps it on its own
		// copy.
		if (instantSync && val != 0f && !tno.hasBeenDestroyed)
			Send("OnAdjust", Target.Others, val);

		if (mPower == -1f) mPower = powerCapacity;

		if (val > 0.0)
		{
			// Charging
			if (mPower < powerCapacity)
			{
				mPower += val;
				mNeedsSync = true;

				if (mPower > powerCapacity)
				{
					double diff = (mPower - powerCapacity);
					mPower = powerCapacity;
					return diff;
				}
				return 0.0;
			}
		}
		else if (val < 0.0)
		{
			// Draining
			if (mPower > 0.0)
			{
				mPower += val;
				mNeedsSync = true;

				if (mPower < 0.0)
				{
					double excess = mPower;
					mPower = 0;
					return excess;
				}
				return 0.0;
			}
		}
		return val;
	}

	/// <summary>
	/// Start the periodic synchronization and external power output.
	/// </summary>

	public override void OnStart()
	{
		base.OnStart();
		InvokeRepeating("PeriodicSync", interval, interval);
		InvokeRepeating("PeriodicPower", 1f, 1f);

		// Initialisation is repeated here because the repeating invokes can otherwise read -1 as
		// real power.
		if (mPower == -1f) mPower = powerCapacity;
	}

	/// <summary>
	/// Periodically synchronize.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void PeriodicSync ()
	{
		if (mNeedsSync && isMine && !tno.hasBeenDestroyed)
		{
			mNeedsSync = false;
			if (mPower == -1f) mPower = powerCapacity;

			// Syncs only when the change exceeds 2.5% of capacity; with capacity 100 that is more
			// than 2.5 power. Zero capacity never syncs, avoiding a divide by zero.
			if (powerCapacity != 0.0 && MathD.Abs(mPower - mSentPower) / powerCapacity > 0.025)
			{
				mSentPower = mPower;
				Send("OnSPW", Target.OthersSaved, mPower);
			}
		}
	}

	/// <summary>
	/// Feed power to a nearby friendly outpost.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void PeriodicPower ()
	{
		var ve = entity;

		// Only vehicles with a main player feed outposts.
		if (ve == null || ve.mainPlayer == null)
			return;

		// External power output
		if (externalOutput > 0.0 && ve.powerPercent > 0.9f)
		{
			var air = ve as AirVehicle;

			if (air != null && air.turbineSpeed > 0.15f)
				return;

			var veh = ve as LandVehicle;

			if (veh != null && veh.velocity > 1f)
				return;

			double dist;
			// Searches within 60 units of the vehicle's true position.
			var op = FactionOutpost.Find(ve.truePosition, out dist, 0, 60.0);

			if (op != null && op.GetReaction(ve) == GameFaction.Reaction.Friendly)
			{
				// Adds externalOutput each second without drawing from this generator's storage.
				op.AdjustResource("Power", externalOutput);
			}
		}
	}

	[TNet.RFC("uniqueID")] protected void OnAdjust (double val) { AdjustPower(val); }
	/// <summary>
	/// Incoming values are capped at local capacity in case it differs between clients.
	/// </summary>
	[TNet.RFC("uniqueID")] protected void OnSPW (double f) { mPower = (f < powerCapacity) ? f : powerCapacity; }
}

using UnityEngine;
using TNet;

/// <summary>
/// Commands that are only available to player-controlled vehicles.
/// </summary>

[RequireComponent(typeof(Vehicle))]
public class VehiclePlayerCommands : MonoBehaviour
{
	[System.NonSerialized] protected Vehicle mVehicle;

	/// <summary>
	/// Decouple any carried vehicles.
	/// </summary>

	[GameOption(73, true, null)]
	[Validator("canDecouple")]
	[DoNotObfuscate]
	protected void Decouple ()
	{
		var vehicle = follower;
		// Only AI-piloted followers qualify; one with a main player is excluded here and in
		// canDecouple.
		if (vehicle == null || vehicle.mainPlayer != null) return;

		foreach (var ap in vehicle.attachmentPoints)
		{
			var bay = (ap.functionalPart as HangarBay);
			if (bay != null && bay.storedVehicle != null)
			{
				bay.Decouple();
				// Releases one carried vehicle per command, from the first bay holding one.
				break;
			}
		}
	}

	/// <summary>
	/// Whether the item can be decoupled.
	/// </summary>

	[DoNotObfuscate]
	protected bool canDecouple
	{
		get
		{
			var vehicle = follower;
			if (vehicle == null || vehicle.mainPlayer != null) return false;

			foreach (var ap in vehicle.attachmentPoints)
			{
				var bay = (ap.functionalPart as HangarBay);
				if (bay != null && bay.storedVehicle != null) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// AI-piloted air vehicle of our faction that is following this vehicle, if any.
	/// </summary>

	protected AirVehicle follower
	{
		get
		{
			// Scans every entity each call; this runs from both the option and its validator.
			var my = mVehicle.faction;

			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				// Linear search returns the first matching follower only.
				var veh = ControllableEntity.list.buffer[i] as AirVehicle;
				if (veh == null || veh.pilotComputer == null) continue;
				if (veh.faction != my || veh.mainPlayer != null) continue;
				if (veh.followTarget == mVehicle) return veh;
			}
			return null;
		}
	}

	/// <summary>
	/// Cache the vehicle.
	/// </summary>

	protected void Awake () { mVehicle = GetComponent<Vehicle>(); }
}

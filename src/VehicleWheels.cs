using UnityEngine;

/// <summary>
/// Vehicle that supports switchable wheels status.
/// </summary>

public class VehicleWheels : VehiclePart
{
	/// <summary>
	/// Mesh pair for left and right wheels, drawn with a shared material.
	/// </summary>
	public Mesh left;
	public Mesh right;
	public Material mat;
}

/// <summary>
/// -10% power usage.
/// </summary>

public class BuffArtifact04 : VehicleModification
{
	/// <summary>
	/// A negative fraction lowers usage: -0.1 means 10% less power use.
	/// </summary>
	void Awake () { data.powerUsage = -0.1f; }
}

/// <summary>
/// +10% hull.
/// </summary>

public class BuffArtifact05 : VehicleModification
{
	/// <summary>
	/// 0.1 means a 10% hull bonus.
	/// </summary>
	void Awake () { data.baseHull = 0.1f; }
}

/// <summary>
/// +10% damage done.
/// </summary>

public class BuffArtifact07 : VehicleModification
{
	/// <summary>
	/// 0.1 means 10% more damage.
	/// </summary>
	void Awake () { data.baseDamage = 0.1f; }
}

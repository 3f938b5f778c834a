/// <summary>
/// +20% shield pool.
/// </summary>

public class BuffArtifact08 : VehicleModification
{
	/// <summary>
	/// 0.2 means a 20% larger shield pool.
	/// </summary>
	void Awake () { data.baseShields = 0.2f; }
}

/// <summary>
/// +20% shield regeneration.
/// </summary>

public class BuffArtifact10 : VehicleModification
{
	/// <summary>
	/// 0.2 means 20% faster shield regeneration.
	/// </summary>
	void Awake () { data.shieldRegenPercent = 0.2f; }
}

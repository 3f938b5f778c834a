/// <summary>
/// +10% extraction speed.
/// </summary>

public class BuffArtifact01 : VehicleModification
{
	/// <summary>
	/// Artifact values are fractions: 0.1 means 10%.
	/// </summary>
	void Awake () { data.extractionSpeed = 0.1f; }
}

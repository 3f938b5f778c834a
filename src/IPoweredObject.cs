/// <summary>
/// Something that runs on its outpost's power: a container keeping its contents cold, a generator, a sensor.
/// </summary>

public interface IPoweredObject
{
	/// <summary>
	/// How much of its power the object is actually getting, from 0 (off) to 1 (fully powered).
	/// </summary>

	float activeUtilization { get; }
}

/// <summary>
/// Multi-Freq Sensors can track emitters from multiple frequencies at once.
/// </summary>

public class MultiFrequencySensorObject : SensorObject
{
}

/// <summary>
/// Respawn distance buff.
/// </summary>

public class BuffRespawnDist : Buff { }

using UnityEngine;
using TNet;

/// <summary>
/// An object that goes some time after it was spawned ("spawn" in its data, in seconds of server time), as the encounter
/// manager makes every encounter's vehicle: its owner removes it once its time is up.
/// </summary>

public class TimeLimitedObject : TNBehaviour
{
	[Tooltip("Seconds the object stays after it was spawned")]
	public int lifetime = 3600;

	public override void OnStart ()
	{
		base.OnStart();
		InvokeRepeating("PeriodicCheck", 5f, 5f);
	}

	void PeriodicCheck ()
	{
		long now = TNManager.serverTime / 1000;
		if (tno.isMine && now - Get<long>("spawn", now) > lifetime) tno.DestroySelf();
	}
}

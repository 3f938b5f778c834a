using Drararix;
using UnityEngine;
using Xunit;

// Rigidbodies moved by the engine stand-in's fixed steps, and the contacts it reports to the game's scripts.
public class PhysicsTests
{
	[Fact]
	public void FallingBodyEntersAndLeavesAListenedTrigger ()
	{
		Host.Reset();
		GameObject zone = new GameObject("zone");
		BoxCollider box = zone.AddComponent<BoxCollider>();
		box.size = new Vector3(10f, 1f, 10f);
		box.isTrigger = true;
		zone.AddComponent<Trigger>();
		TriggerListener listener = zone.AddComponent<TriggerListener>();
		int entered = -1, left = -1;
		listener.onHitRigidbody = delegate (Rigidbody rb, bool enter) { if (enter) entered = Time.frameCount; else left = Time.frameCount; };

		GameObject ball = new GameObject("ball");
		ball.transform.position = new Vector3(0f, 10f, 0f);
		ball.AddComponent<SphereCollider>().radius = 0.5f;
		Rigidbody body = ball.AddComponent<Rigidbody>();

		// Falling from 10 units up, it is reported inside the zone, then leaving it as it falls through
		for (int i = 0; i < 300 && entered == -1; ++i) Host.Step();
		Assert.True(listener.IntersectsWith(body));
		Host.Run(30);
		Assert.True(left > entered);
		Assert.False(listener.IntersectsWith(body));
		Assert.Equal(0, listener.triggerCount);
	}
}

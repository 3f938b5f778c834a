using Drararix;
using TNet;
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

	[Fact]
	public void AVehicleDroppedUprightOrRolledOverComesToRestOnTheGround ()
	{
		// The player's starter vehicle standing on the mesh terrain of a world of a chosen seed, entered from the world map
		WorldGenerator.configuration.seed = 1234;
		ControllableEntity me = QuestTests.World("PhysicsTests");
		Rigidbody rb = me.GetComponent<Rigidbody>();
		Host.Run(120);

		// Dropped from 20 units above it, upright and then rolled over onto its back, it lands and rests on the ground
		for (int k = 0; k < 2; ++k)
		{
			me.transform.position += Vector3.up * 20f;
			if (k == 1) me.transform.rotation = Quaternion.AngleAxis(180f, me.transform.forward) * me.transform.rotation;
			Host.Run(300);
			Vector3D p = me.truePosition;
			Assert.InRange(p.y - MeshTerrain.SampleHeight(p.x, p.z), -1.0, 2.0);
			Assert.True(rb.velocity.magnitude < 0.1f);
		}
		TNServerInstance.Stop();
	}
}

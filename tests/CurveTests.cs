using UnityEngine;
using Xunit;

// Curves sampled off the main thread through the game's cached copy of them.
public class CurveTests
{
	[Fact]
	public void ThreadSafeCurveMatchesTheCurveItWasMadeFrom ()
	{
		// Keys away from 0 so the cache has to map its time range; outside it, both hold the end values.
		var curve = new AnimationCurve(new Keyframe(2f, 0f), new Keyframe(3f, 1f, 2f, -1f), new Keyframe(4f, 0.5f));
		var safe = new ThreadSafeCurve(curve);

		for (float t = 1.5f; t <= 4.5f; t += 0.05f) Assert.Equal(curve.Evaluate(t), safe.Evaluate(t), 0.002f);
	}

	[Fact]
	public void ThreadSafeCurveOfACurveWithNoKeysGivesZero ()
	{
		// As the curve itself does
		var safe = new ThreadSafeCurve(new AnimationCurve());
		Assert.Equal(0f, safe.Evaluate(0.5f));
	}
}

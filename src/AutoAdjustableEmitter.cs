using UnityEngine;

/// <summary>
/// Automatically adjustable script that adjusts the visibility of the selected object.
/// </summary>

[RequireComponent(typeof(ParticleSystem))]
public class AutoAdjustableEmitter : AutoAdjustable
{
	[MinMaxRange(50f, 250f)]
	public Vector2 fadeRange = new Vector2(100f, 150f);

	Transform mTrans;
	ParticleSystem mSys;
	Color mColor;
	bool mPlaying = false;

	protected override float finalMultiplier
	{
		// Distance falloff scales the usual multiplier (which the laser sets to turn its particles on and off).
		get { return multiplier * GlowingLight.CalculateIntensity(mTrans.position, fadeRange.x, fadeRange.y); }
	}

	protected override void Awake ()
	{
		base.Awake();
		mTrans = transform;
		mSys = GetComponent<ParticleSystem>();
		// The original start color is kept so alpha can be rescaled from it each change.
		mColor = GameTools.GetStartColor(mSys);
		mSys.Stop(true);
	}

	protected override void OnChange ()
	{
		if (mValue > 0f)
		{
			GameTools.SetStartAlpha(mSys, mColor.a * mValue);

			// Also checks isPlaying, since the system can stop by itself while mPlaying is still
			// set.
			if (!mPlaying || !mSys.isPlaying)
			{
				mSys.Play(true);
				mPlaying = true;
			}
		}
		else if (mPlaying || mSys.isPlaying)
		{
			// Stops emitting only, so live particles finish instead of vanishing.
			mSys.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			mPlaying = false;
		}
	}
}

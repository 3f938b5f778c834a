using UnityEngine;
using Drararix;
using TNet;

/// <summary>
/// Automatically adjustable script that adjusts the visibility of the selected object.
/// </summary>

[RequireComponent(typeof(Light))]
public class AutoAdjustableLight : AutoAdjustable
{
	[DoNotObfuscate]
	public enum AffectsWater { KeepAsIs, WhenClose, }

	public AffectsWater affectsWater;

	Light mLight;
	float mIntensity = 1f;
	/// <summary>
	/// Shared by all instances; the layer mask is looked up once.
	/// </summary>
	static int mWaterMask = -1;

	protected override void Awake ()
	{
		base.Awake();
		mLight = GetComponent<Light>();
		mIntensity = mLight.intensity;
	}

	protected override void Update ()
	{
		base.Update();

		if (affectsWater == AffectsWater.WhenClose)
		{
			if (mWaterMask == -1) mWaterMask = LayerMask.GetMask("Water");
			var mask0 = mLight.cullingMask;
			var mask1 = mask0;
			var t = transform;
			var g = Grass.instance;

			// The light can reach the water plane at height 0 only when it hangs lower than its
			// range.
			if (t.position.y - mLight.range < 0f)
			{
				// Water is within range, but map-provided water detail might hide it
				if (g == null || g.visibleTerrainHeight.x < 0f)
				{
					mask1 |= mWaterMask;
				}
				else
				{
					mask1 &= ~mWaterMask;
				}
			}
			else
			{
				mask1 &= ~mWaterMask;
			}

			// Assigns only on change, to avoid setting the culling mask every frame.
			if (mask0 != mask1) mLight.cullingMask = mask1;
		}
	}

	protected override void OnChange ()
	{
		mLight.intensity = mIntensity * mValue;
		// Turns the light off below 0.01 rather than rendering a near-invisible one.
		mLight.enabled = (mLight.intensity > 0.01f);
	}
}

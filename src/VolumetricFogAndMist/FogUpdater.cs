using UnityEngine;

namespace VolumetricFogAndMist
{
	/// <summary>
	/// Update the fog each frame using operating under the assumption that a custom volumetric fog shader is present.
	/// </summary>

	[RequireComponent(typeof(VolumetricFog))]
	public class FogUpdater : MonoBehaviour
	{
		Color mBaseColor;
		VolumetricFog mFog;
		VolumetricFogPosT mPost;
		DrararixFog mTF;
		FogLayer mLayer;

		void Start ()
		{
			mFog = GetComponent<VolumetricFog>();
			mPost = GetComponent<VolumetricFogPosT>();
			mTF = GetComponent<DrararixFog>();
			if (mTF != null && mTF.atmosphere != null)
				mBaseColor = mTF.atmosphere.fogColor;

			// Base layer copied from the fog's settings, with color alpha zeroed at -1000 so it
			// sorts ahead of normal layers.
			mLayer = new FogLayer();
			mLayer.alpha = 1f;
			mLayer.color = mFog.color;
			mLayer.color.a = 0f;
			mLayer.height.x = mFog.baselineHeight;
			mLayer.height.y = mFog.height;
			mLayer.priority = -1000;
			FogLayer.Add(mLayer);
		}

		void Update ()
		{
			Vector2 height;
			Color color;
			float density;

			// When evaluation yields nothing, the fog is turned off and the atmosphere fog color
			// restored.
			if (FogLayer.Evaluate(out height, out color, out density))
			{
				if (mTF != null && mTF.atmosphere != null)
				{
					mTF.atmosphere.fogColor = color;
					// The atmosphere's alpha channel carries density, not transparency.
					mTF.atmosphere.fogColor.a = density;
				}

				// This custom shader assumes non-linear color space, hence the sqr function here
				color.a *= color.a;

				mFog.color = color;
				mFog.baselineHeight = height.x;
				mFog.height = height.y;

				// Fog and its post effect are toggled together to stay in step.
				if (mFog.alpha > 0f)
				{
					if (!mFog.enabled)
					{
						mFog.enabled = true;
						mPost.enabled = true;
					}
				}
				else if (mFog.enabled)
				{
					mFog.enabled = false;
					mPost.enabled = false;
				}
			}
			else if (mFog.enabled)
			{
				if (mTF != null && mTF.atmosphere != null)
					mTF.atmosphere.fogColor = mBaseColor;
				mFog.enabled = false;
				mPost.enabled = false;
			}
		}
	}
}

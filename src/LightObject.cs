/*
 * Tints a light and a glow renderer by a hue and saturation shift kept as one Vector2 under the
 * "hs" data key. The setters write that key through Set, and OnSetData reads it back, capturing
 * each base color once and recomputing the shifted colors from it; the glow color reaches the
 * renderer through OnRender.
 */
using UnityEngine;
using TNet;

/// <summary>
/// A light bulb that can be dimmed or turned off.
/// </summary>

public class LightObject : GeneratorObject
{
	public Light affectedLight;
	public Renderer affectedGlow;

	Vector2 mHS = new Vector2(0f, 1f);

	Color mLightColorA;
	Color mLightColorB;

	Color mGlowColorA;
	Color mGlowColorB;

	float mLightBrightness;
	float mGlowBrightness;

	bool mAddedOnRender = false;
	[System.NonSerialized] static int mColorProp;

	/// <summary>
	/// Hue shift value.
	/// </summary>

	[TNet.GameOption]
	[TNet.Clamp(0f, 1f)]
	[TNet.Validator("isInteractable")]
	public float hue
	{
		get
		{
			return mHS.x;
		}
		set
		{
			// Both setters write the pair together, keeping the other component, and skip the
			// write when the value is unchanged.
			if (hue != value) Set("hs", new Vector2(value, saturation));
		}
	}

	/// <summary>
	/// Saturation shift value.
	/// </summary>

	[TNet.GameOption]
	[TNet.Clamp(0f, 2f)]
	[TNet.Validator("isInteractable")]
	public float saturation
	{
		get
		{
			return mHS.y;
		}
		set
		{
			if (saturation != value) Set("hs", new Vector2(hue, value));
		}
	}

	protected override void Awake ()
	{
		base.Awake();
		if (affectedLight == null) affectedLight = GetComponentInChildren<Light>();
	}

	protected override void OnSetData (TNet.DataNode data)
	{
		base.OnSetData(data);

		if (Get("hs") != null)
		{
			mHS = this.Get<Vector2>("hs", mHS);

			if (affectedGlow != null)
			{
				if (!mAddedOnRender)
				{
					mAddedOnRender = true;
					mColorProp = Shader.PropertyToID("_Color");
					mGlowColorA = affectedGlow.sharedMaterial.GetColor(mColorProp);
					// Base colors are captured only once and every shift starts from them, so
					// repeated changes do not compound.
					mGlowBrightness = GameTools.NormalizeColor(ref mGlowColorA);
					affectedGlow.AddOnRender(OnRender, true);
				}

				mGlowColorB = GameTools.HueShift(mGlowColorA, mHS.x, mHS.y, 1f, mGlowBrightness);
			}

			if (affectedLight != null)
			{
				// A zero brightness marks the base light color as not yet captured.
				if (mLightBrightness == 0f)
				{
					mLightColorA = affectedLight.color;
					mLightBrightness = GameTools.NormalizeColor(ref mLightColorA);
				}

				mLightColorB = GameTools.HueShift(mLightColorA, mHS.x, mHS.y, 1f, mLightBrightness);
				affectedLight.color = mLightColorB;
				// When a light is present, the glow tint is recomputed from the light's base color
				// with the glow's brightness, replacing the value set above.
				mGlowColorB = GameTools.HueShift(mLightColorA, mHS.x, mHS.y, 1f, mGlowBrightness);
			}
		}
	}

	void OnRender (MaterialPropertyBlock block) { block.SetColor(mColorProp, mGlowColorB); }
}

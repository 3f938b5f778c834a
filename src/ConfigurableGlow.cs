/*
 * Recolors a glow renderer and a set of lights using the hue and saturation stored under "hs" in
 * the networked object's data. OnStart hooks OnSetData to data changes and applies the current
 * data at once. OnSetData captures the original colors on first use, then derives shifted colors
 * from those originals, so repeated changes do not stack.
 */
using UnityEngine;
using System;
using TNet;

/// <summary>
/// Tweaked glow script that allows for configurable glow colors.
/// Simply attach it to somewhere in the hierarchy of the same prefab as the target glow script.
/// </summary>

public class ConfigurableGlow : TNBehaviour
{
	public Renderer affectedGlow;
	public Light[] affectedLights;

	[GameOption(null, 0, true, null)]
	[Clamp(0f, 1f)]
	[Validator("isInteractable")]
	public float hue { get { return mHS.x; } set { if (hue != value) Set("hs", new Vector2(value, saturation)); } }

	[GameOption(null, 0, true, null)]
	[Clamp(0f, 2f)]
	[Validator("isInteractable")]
	public float saturation { get { return mHS.y; } set { if (saturation != value) Set("hs", new Vector2(hue, value)); } }

	/// <summary>
	/// With no FactionObject among the parents this is false; a ControllableEntity is editable only
	/// by its controller.
	/// </summary>
	[DoNotObfuscate] protected bool isInteractable
	{
		get
		{
			if (mFO == null) return false;
			if (mFO is ControllableEntity) return (mFO as ControllableEntity).isControlledByMe;
			return (mFO == null || mFO.isInteractable);
		}
	}

	/// <summary>
	/// Hue in x, saturation in y; these are used until the data supplies "hs".
	/// </summary>
	Vector2 mHS = new Vector2(0f, 1f);
	float[] mLightBrightness;
	Color[] mLightColors;

	Color mLightColorA;
	Color mGlowColorA;
	Color mGlowColorB;
	float mGlowBrightness;

	bool mAddedOnRender = false;
	FactionObject mFO;
	/// <summary>
	/// Shared by all instances and resolved from "_Color" during the first glow setup.
	/// </summary>
	[NonSerialized] static int mColorProp;

	public override void OnStart ()
	{
		base.OnStart();
		mFO = GetComponentInParent<FactionObject>();
		tno.onDataChanged += OnSetData;
		OnSetData(tno.dataNode);
	}

	protected void OnSetData (DataNode data)
	{
		if (Get("hs") != null)
		{
			mHS = this.Get("hs", mHS);

			if (affectedGlow != null)
			{
				// This runs once per instance. The material's color is split into a normalized
				// color and its brightness, and the render hook is registered.
				if (!mAddedOnRender)
				{
					mAddedOnRender = true;
					mColorProp = Shader.PropertyToID("_Color");
					mGlowColorA = affectedGlow.sharedMaterial.GetColor(mColorProp);
					mGlowBrightness = GameTools.NormalizeColor(ref mGlowColorA);
					affectedGlow.AddOnRender(OnRender, true);
				}
				mGlowColorB = GameTools.HueShift(mGlowColorA, mHS.x, mHS.y, 1f, mGlowBrightness);
			}

			if (affectedLights != null)
			{
				var lightCount = affectedLights.Length;

				// Original light colors are captured only once, so each hue change starts from
				// them rather than from already shifted colors.
				if (mLightBrightness == null)
				{
					mLightBrightness = new float[lightCount];
					mLightColors = new Color[lightCount];

					for (int i = 0; i < lightCount; ++i)
					{
						Light l = affectedLights[i];
						if (mLightBrightness[i] == 0f)
						{
							var c = l.color;
							mLightBrightness[i] = GameTools.NormalizeColor(ref c);
							mLightColors[i] = c;
						}
					}
				}

				for (int i = 0; i < lightCount; ++i)
					affectedLights[i].color = GameTools.HueShift(mLightColors[i], mHS.x, mHS.y, 1f, mLightBrightness[i]);
			}
		}
	}

	/// <summary>
	/// The shifted color goes into the property block, so the shared material itself is left
	/// unchanged.
	/// </summary>
	void OnRender (MaterialPropertyBlock block) { block.SetColor(mColorProp, mGlowColorB); }
}

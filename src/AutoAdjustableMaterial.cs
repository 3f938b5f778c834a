/*
 * Writes the inherited value into a renderer material property on each render. When a replacement
 * shader is set, it also swaps in a copy of the material that uses that shader while the fade is
 * below full.
 */
using UnityEngine;

/// <summary>
/// Automatically adjustable script that adjusts the visibility of the selected object.
/// </summary>

[RequireComponent(typeof(Renderer))]
public class AutoAdjustableMaterial : AutoAdjustable
{
	[Tooltip("Shader to replace the existing one with when doing the fading, if desired")]
	public Shader replaceShader;

	[System.NonSerialized] Material mOriginalMat;
	[System.NonSerialized] Material mReplaceMat;
	[System.NonSerialized] Renderer mRen;

	[Tooltip("If set, the renderer materials' value of this name will be set to the light's 0-1 range intensity")]
	public string materialProperty = "_GlowBrightness";

	public override void OnStart ()
	{
		if (!string.IsNullOrEmpty(materialProperty))
		{
			if (mRen == null) mRen = GetComponent<Renderer>();
			// The callback is registered before base.OnStart runs the first Update, so the first
			// value already reaches rendering.
			mRen.AddOnRender(OnRender, true);
		}
		base.OnStart();
	}

	void OnDestroy ()
	{
		// Releases the shader copy if the fade never returned to full.
		if (mReplaceMat) Destroy(mReplaceMat);
	}

	void OnRender (MaterialPropertyBlock block)
	{
		// The final value, multiplier included, goes into the per-render property block.
		block.SetFloat(materialProperty, mValue);
	}

	/// <summary>
	/// Update the fading alpha value.
	/// </summary>

	protected override void OnChange ()
	{
		if (replaceShader)
		{
			// At exactly full fade the original material is restored and the copy destroyed. Any
			// lower value creates a copy once, using the replacement shader.
			if (mValue01 == 1f)
			{
				if (mReplaceMat)
				{
					if (mRen == null) mRen = GetComponent<Renderer>();
					mRen.sharedMaterial = mOriginalMat;
					Destroy(mReplaceMat);
					mReplaceMat = null;
				}
			}
			else if (mReplaceMat == null)
			{
				if (mRen == null) mRen = GetComponent<Renderer>();
				mOriginalMat = mRen.sharedMaterial;
				// The copy carries the original's settings, so only the shader differs.
				mReplaceMat = new Material(mOriginalMat);
				mReplaceMat.shader = replaceShader;
				mRen.sharedMaterial = mReplaceMat;
			}
		}
		base.OnChange();
	}
}

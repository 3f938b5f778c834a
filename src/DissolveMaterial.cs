/*
 * Fades an object's sliceable renderers in or out through a per-renderer _FadeOut property, then
 * destroys the object or this component. Begin sets the timing and Update runs Init on its first
 * frame. Init hides renderers that are not sliceable and swaps other shaders for their
 * "(Dissolve)" variants. OnDisable undoes those swaps and unregisters the callbacks.
 */
using UnityEngine;
using TNet;
using System.Collections.Generic;

public class DissolveMaterial : MonoBehaviour
{
	float mDelay = 0.0f;
	float mDuration = 0.0f;
	bool mStarted = false;
	float mAlpha = 1;
	bool mDynamicRoot = true;
	bool mFadeOut = true;

	TNet.List<Renderer> mRens = new TNet.List<Renderer>();
	TNet.List<Material> mMats = new TNet.List<Material>();
	Dictionary<Renderer, Material> mDict = new Dictionary<Renderer, Material>();

	void Init ()
	{
		mStarted = true;
		var go = gameObject;
		var renderers = GameTools.GetRenderers(go);

		for (int i = 0; i < renderers.Count; ++i)
		{
			var ren = renderers[i];
			// Only enabled, visible mesh or skinned renderers take part; others are left
			// untouched.
			if ((!(ren is MeshRenderer) && !(ren is SkinnedMeshRenderer)) || !ren.enabled || !ren.isVisible) continue;

			// Make sure we don't update any boxed objects
			{
				var lodObj = ren.GetComponent<LODObject>();

				if (lodObj != null)
				{
					if (!lodObj.visible) continue;

					var frend = lodObj as FactionObjectRenderer;
					if (frend != null) frend.forceDamageTex = true;
				}
			}

			var mat = ren.sharedMaterial;
			var shaderName = mat.shader.name;

			if (!MeshSlicing.MeshSlicerTools.IsSliceable(ren))
			{
				mDynamicRoot = false;
				ren.enabled = false;
			}
			else
			{
				mRens.Add(ren);
				ren.AddOnRender(OnRender);

				// Only shaders that are not dissolve compatible should fall through here
				if (!shaderName.Contains("Dissolve"))
				{
					mDynamicRoot = false;

					// Reading ren.material makes a per-renderer copy; it is destroyed and the
					// shared original restored in OnDisable.
					var newShader = Shader.Find(mat.shader.name + " (Dissolve)");

					if (newShader != null)
					{
						var m = ren.material;
						m.shader = newShader;
						if (m != mat)
						{
							mMats.Add(m);
							mDict[ren] = mat;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// The first Init is left to Update; this re-runs it after a disable cleared the lists.
	/// </summary>
	void OnEnable () { if (mStarted) Init(); }

	void OnDisable ()
	{
		for (int i = 0; i < mRens.size; ++i)
		{
			mRens.buffer[i].RemoveOnRender(OnRender);
		}
		mRens.Clear();

		foreach (var pair in mDict)
		{
			var ren = pair.Key;
			var mat = pair.Value;
			if (ren) ren.sharedMaterial = mat;
		}
		mDict.Clear();

		for (int i = 0; i < mMats.size; ++i)
		{
			Destroy(mMats.buffer[i]);
		}
		mMats.Clear();
	}

	void Update ()
	{
		if (!mStarted) Init();

		float delta = Time.deltaTime;
		mDelay -= delta;

		if (mDelay > 0f)
		{
			mAlpha = 1f;
			return;
		}

		if (mFadeOut)
		{
			// mDelay holds the negative overshoot, so alpha falls by elapsed time over duration:
			// at duration 0.25 and 0.05 s frames it drops about 0.2 per frame and passes below
			// zero after about six frames.
			mAlpha += mDelay / mDuration;
			mDelay = 0f;

			if (mAlpha < 0f)
			{
				if (mDynamicRoot)
				{
					Destroy(this);
					DynamicRoot.Destroy(gameObject);
				}
				else Destroy(gameObject);
			}
		}
		else
		{
			mAlpha -= mDelay / mDuration;
			mDelay = 0f;
			if (mAlpha > 1f) Destroy(this);
		}
	}

	void OnRender (MaterialPropertyBlock block)
	{
		// The property ID is looked up once and cached in the static field.
		if (mFadeOutProp == -1) mFadeOutProp = Shader.PropertyToID("_FadeOut");
		block.SetFloat(mFadeOutProp, mAlpha);
	}

	static public void Begin (GameObject go, float duration, float delay = 0f, bool useDynamicRoot = false, bool fadeOut = true)
	{
		if (duration > 0f)
		{
			var dm = NGUITools.AddMissingComponent<DissolveMaterial>(go);
			// A fresh component starts with mDynamicRoot true, so it takes useDynamicRoot; Init
			// may later clear it.
			dm.mDynamicRoot = dm.mDynamicRoot && useDynamicRoot;
			dm.mDelay = delay;
			dm.mDuration = duration;
			dm.mAlpha = fadeOut ? 1f : 0f;
			dm.mFadeOut = fadeOut;
			dm.enabled = true;
		}
		else
		{
			// A zero or negative duration skips fading and removes the object at once.
			var dm = go.GetComponent<DissolveMaterial>();
			if (dm != null) dm.enabled = false;

			if (dm != null && dm.mDynamicRoot && useDynamicRoot)
			{
				Destroy(dm);
				DynamicRoot.Destroy(go);
			}
			else Destroy(go);
		}
	}

	static int mFadeOutProp = -1;
}

/// <summary>
/// Extensions added to the game object itself, such as .DissolveIn() and .DissolveOut()
/// </summary>

static public class DissolveExtension
{
	[TNet.DoNotObfuscate]
	static public void DissolveOut (this GameObject go, float duration = 0.25f, float delay = 0f, bool useDynamicRoot = false)
	{
		DissolveMaterial.Begin(go, duration, delay, useDynamicRoot, true);
	}

	[TNet.DoNotObfuscate]
	static public void DissolveIn (this GameObject go, float duration = 0.25f, float delay = 0f, bool useDynamicRoot = false)
	{
		DissolveMaterial.Begin(go, duration, delay, useDynamicRoot, false);
	}
}

using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Attach this component to an object to destroy it after a specific amount of time passes.
/// </summary>

public class DelayedDestroySelf : MonoBehaviour
{
	public float delay = 0f;
	public float duration = 2f;
	public bool useDynamicRoot = false;
	public System.Action onDestroy;

	/// <summary>
	/// The shader property id is shared across instances and looked up once on first render.
	/// </summary>
	static int mFadeOutProp = -1;

	float mFadeStart = 0f;
	float mFadeEnd = 0f;

	/// <summary>
	/// Activate the soft destruction process, allowing the particle system effects to die down first.
	/// </summary>

	public void Activate (float delay, float duration)
	{
		this.duration = duration;
		// Activate only sets the fade duration and schedules the fade. The delay field is left
		// unchanged.
		Invoke("SoftDestroy", delay);
	}

	void Awake ()
	{
		// A zero delay means nothing happens until Activate is called.
		if (delay != 0f) Invoke("SoftDestroy", delay);
	}

	/// <summary>
	/// Soft destruction process, allowing the effects to die down.
	/// </summary>

	void SoftDestroy ()
	{
		// Fade lasts at least one second, which also keeps the divisor in OnRender above zero.
		duration = Mathf.Max(1f, duration);
		mFadeStart = Time.time;
		mFadeEnd = mFadeStart + duration;

		// Stop all particle systems, allowing them to die naturally
		ParticleSystem[] psArray = GetComponentsInChildren<ParticleSystem>();

		foreach (ParticleSystem ps in psArray)
		{
			FadingParticleSystem fps = ps.GetComponent<FadingParticleSystem>();
			if (fps != null) fps.enabled = false;
			ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
		}

		// Stop the lights
		Light[] lightArray = GetComponentsInChildren<Light>();

		foreach (Light l in lightArray)
		{
			GlowingLight gl = l.GetComponent<GlowingLight>();
			if (gl != null) gl.enabled = false;
			TweenAlpha.Begin(l.gameObject, duration, 0f, 0f);
		}

		// Fade all mesh renderers
		List<Renderer> rens = GameTools.GetRenderers(gameObject);
		if (rens != null)
		{
			foreach (Renderer r in rens)
				if (r is MeshRenderer || r is SkinnedMeshRenderer)
					r.AddOnRender(OnRender, true);
		}

		Invoke("ImmediateDestroy", duration);
	}

	/// <summary>
	/// Immediately destroy this object, removing all particle systems, lights and such.
	/// </summary>

	void ImmediateDestroy ()
	{
		if (onDestroy != null) onDestroy();

		TNet.TNObject tno = GetComponent<TNet.TNObject>();

		if (tno != null)
		{
			// Networked objects are destroyed only by their owner, and the other clients wait for
			// that destruction to reach them.
			if (tno.isMine) tno.DestroySelf();
		}
		else if (useDynamicRoot)
		{
			DynamicRoot.Destroy(gameObject);
		}
		else
		{
			Destroy(gameObject);
		}
	}

	/// <summary>
	/// Apply the rendering tweaks making the mesh slowly fade away.
	/// </summary>

	void OnRender (MaterialPropertyBlock block)
	{
		// Fade progress runs from 0 to 1, so _FadeOut goes from 1 to 0 across the duration.
		float val = (Time.time - mFadeStart) / (mFadeEnd - mFadeStart);
		if (mFadeOutProp == -1) mFadeOutProp = Shader.PropertyToID("_FadeOut");
		block.SetFloat(mFadeOutProp, 1f - val);
	}
}

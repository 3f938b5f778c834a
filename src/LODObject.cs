using UnityEngine;

/// <summary>
/// Level of detail of one renderer: it is drawn while it's meant to be visible and its LOD instance (on the object it
/// belongs to) is in range of the camera. With dithering, it fades in and out instead of popping.
/// </summary>

public class LODObject : MonoBehaviour
{
	[Tooltip("Renderer to show and hide. If not set, the one on this object.")]
	public Renderer renderer;

	[Tooltip("LOD instance deciding whether the renderer is in range. If not set, the one found on the parents.")]
	public LODInstance instance;

	[Tooltip("Whether the renderer fades in and out rather than appearing and disappearing at once")]
	public bool dither = false;

	[Tooltip("How long a fade takes, in seconds")]
	public float fadeTime = 0.5f;

	/// <summary>
	/// Whether the renderer is meant to be visible. Call Refresh after changing it.
	/// </summary>

	[System.NonSerialized] public bool visible = true;

	static int mFadeOutProp = -1;
	float mFade = 1f;
	bool mShown = true;
	bool mInRange = true;
	bool mOnRender = false;

	/// <summary>
	/// Whether the renderer needs OnRender before it is drawn: while it fades.
	/// </summary>

	public virtual bool needsOnRender { get { return dither && mFade != (mShown ? 1f : 0f); } }

	void Start () { OnStart(); }

	/// <summary>
	/// Find the renderer and LOD instance, and show or hide the renderer.
	/// </summary>

	public virtual void OnStart ()
	{
		if (renderer == null) renderer = GetComponent<Renderer>();
		if (instance == null) instance = GetComponentInParent<LODInstance>();
		Refresh(true);
	}

	/// <summary>
	/// Show or hide the renderer as it should be now: at once, or, with dithering, fading.
	/// </summary>

	public void Refresh (bool immediate)
	{
		mInRange = (instance == null || instance.inRange);
		mShown = visible && mInRange;
		if (immediate || !dither) mFade = mShown ? 1f : 0f;
		UpdateRenderer();
	}

	void Update ()
	{
		if (instance != null && instance.inRange != mInRange) Refresh(false);

		if (dither)
		{
			float target = mShown ? 1f : 0f;
			if (mFade != target) mFade = Mathf.MoveTowards(mFade, target, Time.deltaTime / fadeTime);
		}
		UpdateRenderer();
	}

	void UpdateRenderer ()
	{
		if (renderer == null) return;
		bool draw = (mFade > 0f);
		if (renderer.enabled != draw) renderer.enabled = draw;

		bool need = draw && needsOnRender;

		if (mOnRender != need)
		{
			mOnRender = need;
			if (need) renderer.AddOnRender(OnRender);
			else renderer.RemoveOnRender(OnRender);
		}
	}

	void OnDisable ()
	{
		if (mOnRender && renderer != null) renderer.RemoveOnRender(OnRender);
		mOnRender = false;
	}

	/// <summary>
	/// Set up the renderer's material properties before it is drawn: its fade.
	/// </summary>

	protected virtual void OnRender (MaterialPropertyBlock block)
	{
		if (!dither) return;
		if (mFadeOutProp == -1) mFadeOutProp = Shader.PropertyToID("_FadeOut");
		block.SetFloat(mFadeOutProp, mFade);
	}
}

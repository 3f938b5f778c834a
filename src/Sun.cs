/*
 * Drives the renderer's "_Intensity" shader value from how large the sun appears on screen,
 * recomputed per camera through OnRender while enabled; every instance stays in the static list
 * from Awake until OnDestroy.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Simple high-glare sun rendering.
/// </summary>

[RequireComponent(typeof(Renderer))]
public class Sun : MonoBehaviour
{
	static public List<Sun> list = new List<Sun>();
	[Range(2f, 64f)] public float falloff = 32f;
	public Vector2 intensity = new Vector2(300.0f, 15000f);

	Transform mTrans;
	Renderer mRen;
	bool mVisible = true;

	public void SetActive (bool state)
	{
		// Acts only when the active state actually changes.
		if (gameObject.activeSelf != state)
		{
			mVisible = state;
			gameObject.SetActive(state);
		}
	}

	void Awake () { list.Add(this); mRen = GetComponent<Renderer>(); mTrans = transform; }
	void OnDestroy () { list.Remove(this); }

	void OnEnable ()
	{
		mRen.AddOnRender(OnRender, true);
		mVisible = true;
	}

	void OnDisable ()
	{
		mRen.RemoveOnRender(OnRender);
		mVisible = false;
	}

	void OnRender (MaterialPropertyBlock block)
	{
		Camera cam = Camera.current;
		Transform cc = cam.transform;

		Vector3 pos = cc.position;
		Vector3 wp = mTrans.position;
		float ws = mTrans.localScale.x;
		float dist = Vector3.Distance(pos, wp);

		Vector3 v1 = pos + cc.forward * dist;
		Vector3 v2 = v1 + cc.up * ws;

		Vector3 sp1 = cam.WorldToScreenPoint(v1);
		Vector3 sp2 = cam.WorldToScreenPoint(v2);

		// Fraction of screen height the sun's scale spans at its distance. With falloff 32, 0.1
		// gives about 0.97, near intensity.x; 0.01 gives about 0.28, near 11000 with the defaults.
		float cs = (sp2 - sp1).y / cam.pixelHeight;
		cs = Mathf.Clamp01(1f - cs);
		cs = Mathf.Pow(cs, falloff);
		cs = 1f - cs;

		block.SetFloat("_Intensity", Mathf.Lerp(intensity.y, intensity.x, cs));
	}
}

using UnityEngine;

/// <summary>
/// OnWillRenderObject alternative that also works when executed in the editor.
/// </summary>

[ExecuteInEditMode]
public class OnWillRender : MonoBehaviour
{
	[System.NonSerialized] public Material[] materials;

	Renderer mRen;

	public delegate void Callback (OnWillRender wr, Renderer ren);
	public Callback callback;

	void Awake ()
	{
		mRen = GetComponent<Renderer>();
		// Takes the shared materials once, in Awake; later material changes on the renderer are
		// not reflected.
		materials = (mRen != null) ? mRen.sharedMaterials : null;
	}

	/// <summary>
	/// If there is no Renderer, the callback still fires with a null renderer.
	/// </summary>
	void OnWillRenderObject () { if (callback != null) callback(this, mRen); }
}

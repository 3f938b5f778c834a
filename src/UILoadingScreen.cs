using UnityEngine;

/// <summary>
/// The loading screen shown while the world loads.
/// </summary>

public class UILoadingScreen : MonoBehaviour
{
	static UILoadingScreen mInst;

	/// <summary>
	/// The screen's panel: the screen is up while the panel is active and not faded out.
	/// </summary>

	public UIPanel panel;

	/// <summary>
	/// Whether the loading screen is up.
	/// </summary>

	static public bool isVisible { get { return mInst != null && mInst.panel.gameObject.activeInHierarchy && mInst.panel.alpha > 0f; } }

	void Awake () { mInst = this; }
	void OnDestroy () { if (mInst == this) mInst = null; }
}

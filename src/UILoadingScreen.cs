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

	/// <summary>
	/// The screen goes once the ground around the player has been made.
	/// </summary>

	void Update () { if (panel.alpha > 0f && Drararix.MeshTerrain.isValid) panel.alpha = 0f; }

	void OnDestroy () { if (mInst == this) mInst = null; }
}

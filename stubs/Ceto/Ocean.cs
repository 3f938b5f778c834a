// Stand-in for the ocean asset: a flat sea whose level the component holds; no waves are simulated and nothing is drawn.
using UnityEngine;

namespace Ceto
{
/// <summary>
/// The scene's ocean: a flat sea surface at 'level' everywhere.
/// </summary>

public class Ocean : MonoBehaviour
{
	static Ocean mInst;

	/// <summary>
	/// Height of the sea surface.
	/// </summary>

	public float level = 0f;

	/// <summary>
	/// The enabled ocean in the scene, or null when there is none.
	/// </summary>

	static public Ocean Instance { get { return mInst; } }

	void OnEnable () { mInst = this; }
	void OnDisable () { if (mInst == this) mInst = null; }

	/// <summary>
	/// Height of the sea surface at (x, z): the ocean's level, or negative infinity (no water anywhere) without an ocean.
	/// </summary>

	static public float SampleHeight (float x, float z) { return (mInst != null) ? mInst.level : float.NegativeInfinity; }

	/// <summary>
	/// Adds or removes layers drawn in the water's reflection. Reflections are not drawn here.
	/// </summary>

	public void SetReflectionMask (int mask, bool add) { }

	/// <summary>
	/// Adds or removes layers written into the water's depth mask. The water is not drawn here.
	/// </summary>

	public void SetDepthMask (int mask, bool add) { }

	/// <summary>
	/// Re-renders the reflections. Nothing is drawn here.
	/// </summary>

	public void UpdateReflections () { }
}

/// <summary>
/// Base of the components that change the waves in an area (such as a shore mask). Waves are not simulated here.
/// </summary>

public class AddWaveOverlayBase : MonoBehaviour { }
}

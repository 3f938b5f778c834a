// Stand-in for the volumetric fog asset: its components hold the fog's settings; no fog is drawn.
using UnityEngine;

namespace VolumetricFogAndMist
{
/// <summary>
/// The scene's volumetric fog: a layer of fog 'height' thick above 'baselineHeight', tinted by 'color' at 'alpha' opacity.
/// </summary>

public class VolumetricFog : MonoBehaviour
{
	static VolumetricFog mInst;

	public float baselineHeight = 0f;
	public float height = 0f;
	public Color color = Color.white;
	public float alpha = 1f;

	/// <summary>
	/// The enabled fog in the scene, or null when there is none.
	/// </summary>

	static public VolumetricFog instance { get { return mInst; } }

	void OnEnable () { mInst = this; }
	void OnDisable () { if (mInst == this) mInst = null; }
}

/// <summary>
/// The fog's camera post-effect, toggled together with the fog. Nothing is drawn here.
/// </summary>

public class VolumetricFogPosT : MonoBehaviour { }
}

using UnityEngine;

namespace VolumetricFogAndMist
{
/// <summary>
/// Temporarily enables the layer as it nears this object's center.
/// Can be used in conjunction with the VolumetricFog simply to spawn all the objects you want with this script attached,
/// and them only that area of fog will have volumetric fog and density.
/// </summary>

public class SimpleFogLayer : MonoBehaviour
{
	[Tooltip("Transition properties")]
	public FogLayer layer;
	[Range(0f, 20f)] [Tooltip("Transition time when this region becomes active")]
	public float transition = 10f;
	[Tooltip("Whether this region is active and its fog should be getting visible")]
	public bool isActive = true;
	[Tooltip("Whether the fog layer component will disable itself when it fades out")]
	public bool selfDisable = false;
	[System.NonSerialized] bool mAdded = false;

	[ContextMenu("Set from Fog")] void SetFromFog ()
	{
		var fog = VolumetricFog.instance;
		if (fog == null) fog = FindObjectOfType<VolumetricFog>();
		
		if (fog != null)
		{
			layer.color = fog.color;
			layer.color.a = fog.alpha;
			layer.height.x = fog.baselineHeight;
			layer.height.y = fog.height;
		}
	}

	void OnDisable ()
	{
		if (mAdded)
		{
			// Resetting alpha means a re-enabled region fades in from zero.
			FogLayer.Remove(layer);
			layer.alpha = 0f;
			mAdded = false;
		}
	}

	void Update ()
	{
		if (transition > 0f)
		{
			// While a loading screen shows, the fade finishes in one frame instead of running
			// behind it.
			float delta = UILoadingScreen.isVisible ? 1f : Time.deltaTime / transition;

			if (isActive)
			{
				layer.alpha += delta;
			}
			else
			{
				layer.alpha -= delta;
			}
			layer.alpha = Mathf.Clamp01(layer.alpha);
		}
		else layer.alpha = isActive ? 1f : 0f;

		// The layer stays registered only while it has visible alpha, and is removed once fully
		// faded.
		if (layer.alpha > 0f)
		{
			if (!mAdded)
			{
				FogLayer.Add(layer);
				mAdded = true;
			}
		}
		else if (mAdded)
		{
			FogLayer.Remove(layer);
			mAdded = false;
			// Self-disable happens only after a full fade-out, so setting isActive again later
			// needs the component re-enabled.
			if (selfDisable) enabled = false;
		}
	}
}
}

using UnityEngine;

/// <summary>
/// Lights placed on the terrain will only become visible at night.
/// This script should be attached to the object that contains a light component.
/// </summary>

[RequireComponent(typeof(Light))]
public class NightLight : MonoBehaviour
{
	/// <summary>
	/// A single static reference, so the last NightLight to start is the one exposed; destroying
	/// that NightLight clears it.
	/// </summary>
	static Light mLight;

	/// <summary>
	/// Night light source.
	/// </summary>

	static public Light light { get { return mLight; } }

	Transform mTrans;
	Light mOwnLight;
	float mBaseIntensity, mIntensity;
	float mBaseHeight;

	[System.NonSerialized] static public float alpha = 1f;

	[Tooltip("Interpolation speed (eye adaptationi)")]
	public float speed = 0.25f;

	void Start ()
	{
		mTrans = transform;
		mOwnLight = GetComponent<Light>();
		mLight = mOwnLight;
		// The light starts disabled, and mIntensity starts at 0, so it fades in rather than
		// popping.
		mOwnLight.enabled = false;
		mBaseIntensity = mOwnLight.intensity;
		mBaseHeight = mTrans.localPosition.y;
	}

	void OnDestroy () { if (mLight == mOwnLight) mLight = null; }

	void Update ()
	{
		// Do nothing at all while the loading screen is visible -- we don't need to waste CPU cycles
		if (UILoadingScreen.isVisible) return;

		Vector3 pos = mTrans.position;
		Vector3 goalPos = pos;

		float t = Time.deltaTime;

		// Terrain height below 0 is clamped to 0 so the light never sinks below that level; it
		// eases toward the target by deltaTime each frame.
		goalPos.y = mBaseHeight + Mathf.Max(0f, ProceduralTerrain.SampleHeight(goalPos.x, goalPos.z));
		mTrans.position = Vector3.Lerp(pos, goalPos, t);

		float goal = GlowingLights.isNightTime ? mBaseIntensity * alpha : 0f;
		// Intensity changes by speed per second; a speed of 10 or more snaps straight to the goal.
		float val = (speed < 10f) ? Mathf.MoveTowards(mIntensity, goal, t * speed) : goal;

		if (mIntensity != val)
		{
			mIntensity = val;
			mOwnLight.intensity = val;
			// Lights at 0.01 intensity or below are disabled.
			mOwnLight.enabled = (mIntensity > 0.01f);
		}
	}
}

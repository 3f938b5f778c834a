using UnityEngine;

/// <summary>
/// Light of a weapon's beam, hit or muzzle that follows a curve while it's active and fades out once it's turned off.
/// </summary>

[RequireComponent(typeof(Light))]
public class LightCurve : MonoBehaviour
{
	[Tooltip("Intensity while active, as a fraction of the light's own intensity, over time. It repeats over the time of its last key.")]
	public AnimationCurve curve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));

	[Tooltip("Seconds it takes the light to fade out once it's turned off")]
	public float fadeOutTime = 0.25f;

	[System.NonSerialized] Light mLight;
	[System.NonSerialized] float mBaseIntensity = 1f;
	[System.NonSerialized] float mStart = 0f;
	[System.NonSerialized] float mFade = 0f;
	[System.NonSerialized] bool mActive = false;

	/// <summary>
	/// Whether the light is on. Turning it on starts the curve from its beginning.
	/// </summary>

	public bool isActive
	{
		get { return mActive; }
		set
		{
			if (mActive != value)
			{
				mActive = value;
				if (value) mStart = Time.time;
			}
		}
	}

	void Awake ()
	{
		mLight = GetComponent<Light>();
		mBaseIntensity = mLight.intensity;
		mLight.enabled = false;
	}

	void Update ()
	{
		mFade = mActive ? 1f : (fadeOutTime > 0f ? Mathf.MoveTowards(mFade, 0f, Time.deltaTime / fadeOutTime) : 0f);

		if (mFade == 0f)
		{
			mLight.enabled = false;
			return;
		}

		var keys = curve.keys;
		float length = (keys.Length != 0) ? keys[keys.Length - 1].time : 0f;
		float time = Time.time - mStart;
		if (length > 0f) time = Mathf.Repeat(time, length);

		mLight.intensity = mBaseIntensity * curve.Evaluate(time) * mFade;
		mLight.enabled = true;
	}
}

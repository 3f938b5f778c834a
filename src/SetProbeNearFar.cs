using UnityEngine;

/// <summary>
/// Sets the reflection probe's near and far clip distances every frame.
/// </summary>

[RequireComponent(typeof(ReflectionProbe))]
public class SetProbeNearFar : MonoBehaviour
{
	public float near = 0.01f;
	public float far = 1000f;

	ReflectionProbe mProbe;

	void Start () { mProbe = GetComponent<ReflectionProbe>(); }

	void Update ()
	{
		// Clamped so a zero or negative inspector value never reaches the probe; far stays at
		// least 1.
		mProbe.nearClipPlane = Mathf.Max(0.0000001f, near);
		mProbe.farClipPlane = Mathf.Max(1f, far);
	}
}

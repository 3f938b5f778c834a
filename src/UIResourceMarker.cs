using UnityEngine;

/// <summary>
/// Marker shown on the HUD over a resource or a piece of loot. It goes away with what it marks.
/// </summary>

public class UIResourceMarker : MonoBehaviour, IHudElement
{
	/// <summary>
	/// What the marker shows.
	/// </summary>

	[System.NonSerialized] public Transform target;

	/// <summary>
	/// Scene position of what the marker shows.
	/// </summary>

	public Vector3 worldPos { get { return (target != null) ? target.position : Vector3.zero; } }

	void OnEnable () { HudElements.Add(this); }

	void OnDisable () { HudElements.Remove(this); }

	void LateUpdate () { if (target == null) Destroy(gameObject); }
}

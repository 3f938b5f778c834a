using UnityEngine;

/// <summary>
/// Element drawn on the HUD over something in the world. The HUD draws the elements in order of their distance to the camera.
/// </summary>

public interface IHudElement
{
	/// <summary>
	/// Scene position of what the element shows.
	/// </summary>

	Vector3 worldPos { get; }
}

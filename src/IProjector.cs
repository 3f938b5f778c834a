using UnityEngine;

/// <summary>
/// A dragged object that shows its own placement projector, tinted by whether it can be placed where it is.
/// </summary>

public interface IProjector
{
	/// <summary>
	/// Tint the projector; an almost transparent colour hides it.
	/// </summary>

	void SetColor (Color c);
}

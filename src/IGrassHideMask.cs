using UnityEngine;

/// <summary>
/// An area where no grass grows, such as a body of water. Registered with Grass.AddHideMask, which sends the
/// closest ones to the grass shader.
/// </summary>

public interface IGrassHideMask
{
	/// <summary>
	/// The area: XYZ is its center in local space, W its radius.
	/// </summary>

	Vector4 GetGrassMask ();
}

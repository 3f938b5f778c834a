using UnityEngine;

/// <summary>
/// Gradient used to tint a tree's color.
/// </summary>

public class ColorTintedTree : MonoBehaviour
{
	/// <summary>
	/// Sampled to tint the tree's color.
	/// </summary>
	public Gradient gradient;
}

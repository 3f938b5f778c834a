// Stand-in for the ocean asset's foam thruster: the foam a boat's thruster leaves on the water. Waves and foam are not drawn here, so it holds its settings.
using UnityEngine;

namespace Ceto
{
/// <summary>
/// Foam left on the water behind a thruster.
/// </summary>

public class AddFoamThruster : MonoBehaviour
{
	/// <summary>
	/// Whether the thruster leaves foam.
	/// </summary>

	public bool enableEmission = true;

	/// <summary>
	/// How strongly the foam is pushed away from the thruster.
	/// </summary>

	public float momentum = 1f;
}
}

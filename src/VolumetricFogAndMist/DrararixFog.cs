using UnityEngine;

namespace VolumetricFogAndMist
{
	/// <summary>
	/// Ties the volumetric fog to the world's atmosphere: FogUpdater writes the blended fog layers' colour and density
	/// into this atmosphere's fog colour.
	/// </summary>

	public class DrararixFog : MonoBehaviour
	{
		[Tooltip("Atmosphere whose fog colour follows the fog layers")]
		public Atmosphere atmosphere;
	}
}

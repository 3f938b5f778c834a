using UnityEngine;

namespace MeshSlicing
{
	/// <summary>
	/// Mesh Slicing settings.
	/// </summary>

	public class MeshSlicerSettings : MonoBehaviour
	{
		/// <summary>
		/// Used by Slice when no settings are passed.
		/// </summary>
		public Settings settings;
	}
}

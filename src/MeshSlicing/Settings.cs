using UnityEngine;
using System.Collections.Generic;
using TNet;

namespace MeshSlicing
{
	/// <summary>
	/// List of settings specifying how the explosions will be calculated.
	/// </summary>

	[System.Serializable]
	public class Settings
	{
		/// <summary>
		/// Whether detached mesh islands should be separated into their own meshes, or left be.
		/// </summary>

		[DoNotObfuscate]
		public enum Detach
		{
			None,		// Merge all pieces into a single mesh -- fastest at the cost of physics complexity
			PreSlicing,	// Check before slicing is performed, merge pieces prior to slicing based on hash
			PostSlicing,// Check after slicing splits the data into 2 meshes, then perform the separation
			Always,		// Always perform the refinement (may cause some variety, but is the slowest option)
		}

		public delegate void OnSetFragment (Fragment frag);

		[TooltipAttribute("Seed used for the explosion")]
		public int seed = 12345;

		[TooltipAttribute("Starting number of fragments to split the object into. Final number of fragments can be higher if mesh island splitting is on.")]
		public int fragments = 35;

		[TooltipAttribute("Whether the fragments will use gravity or not")]
		public bool gravity = true;

		[TooltipAttribute("Vertex snapping sensitivity controls how close vertices need to be for them to be considered identical")]
		public double sensitivity = 0.000001;

		[TooltipAttribute("If set, the bottom of the mesh will be assumed to be the foundation and will be sliced off (useful for avoiding open meshes on the bottom)")]
		public float sliceOffBottom = 0f;

		[TooltipAttribute("Custom layer to place fragments on, if desired. If not specified, the object's layer will be used instead.")]
		public string layerName = "Vehicle";

		[TooltipAttribute("Whether to use mesh colliders or not")]
		public bool meshColliders = true;

		[TooltipAttribute("Whether to separate detached mesh islands into separate meshes or not")]
		public Detach detachIslands = Detach.Always;

		[TooltipAttribute("UVs to use for the cross section")]
		public Vector4 crossUVs = new Vector4(0f, 0f, 1f, 1f);

		[TooltipAttribute("Vertex color to use for the cross section")]
		public Color crossColor = new Color(0f, 0f, 0f, 0f);

		/// <summary>
		/// Fields marked IgnoredByTNet are left out of TNet serialization, so each side uses its
		/// own values.
		/// </summary>
		[IgnoredByTNet]
		[TooltipAttribute("Custom material to use for the fragments. If not specified, the existing materials will be used.")]
		public Material material = null;

		[IgnoredByTNet]
		[TooltipAttribute("If above 0, the fragments will start fading out or destroy themselves after the specified amount of time has passed")]
		public float autoDestruct = 10f;

		[IgnoredByTNet]
		[TooltipAttribute("If above 0, the fragments will fade out over time, adjusting the material's _FadeOut value in the shader accordingly")]
		public float fadeOutTime = 5f;

		[IgnoredByTNet]
		[TooltipAttribute("Minimum size for the fragments before they get automatically destroyed as non-viable")]
		public float minFragSize = 0.05f;

		[IgnoredByTNet]
		[TooltipAttribute("Debug mode breaks up the mesh then freezes it for inspection")]
		public bool debug = false;

		/// <summary>
		/// Unity does not serialize delegates, so these callbacks must be assigned from code.
		/// </summary>
		public System.Action onSlicingFinished = null;

		[DoNotObfuscate]
		public OnSetFragment onSetFragment = null;
	}
}

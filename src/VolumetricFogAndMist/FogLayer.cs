using UnityEngine;
using VolumetricFogAndMist;

namespace VolumetricFogAndMist
{
	/// <summary>
	/// Layer of volumetric fog that can be layered onto each-other in an order-dependent fashion.
	/// </summary>

	[System.Serializable]
	public partial class FogLayer
	{
		[Tooltip("Volumetric fog's center height (X) and total height (Y)")]
		public Vector2 height;

		[Tooltip("Fog's color (RGB) and alpha (A) at 100%")]
		public Color color;

		[Range(0f, 1f)]
		[Tooltip("Atmospheric fog density. Morning fog doesn't need this, but a sandstorm certainly does")]
		public float density;

		[Tooltip("Layers with higher values are laid over those with lower ones")]
		public int priority;

		[Range(0f, 1f)]
		[Tooltip("Fog layer's current contribution")]
		public float alpha;

		[System.NonSerialized] static TNet.List<FogLayer> mLayers = new TNet.List<FogLayer>();

		/// <summary>
		/// Re-sorts on every add so the list stays ordered from lowest to highest priority value.
		/// </summary>
		public static void Add (FogLayer layer)
		{
			mLayers.Add(layer);
			mLayers.Sort(OnSort);
		}

		public static bool Remove (FogLayer layer) { return mLayers.Remove(layer); }

		/// <summary>
		/// Ascending: a lower priority value sorts earlier and is laid first, under the others.
		/// </summary>
		static int OnSort (FogLayer left, FogLayer right) { return left.priority.CompareTo(right.priority); }

		/// <summary>
		/// Blend the layers from the lowest priority value to the highest: each layer is laid over the result so far by its
		/// alpha, so the fog's own settings (FogUpdater's layer, at -1000) lie under all the others. False when no layer
		/// shows any fog (none has both alpha and colour alpha).
		/// </summary>

		public static bool Evaluate (out Vector2 height, out Color color, out float density)
		{
			height = Vector2.zero;
			color = Color.clear;
			density = 0f;
			bool any = false;

			for (int i = 0; i < mLayers.size; ++i)
			{
				FogLayer layer = mLayers.buffer[i];
				any |= layer.alpha > 0f && layer.color.a > 0f;
				height = Vector2.Lerp(height, layer.height, layer.alpha);
				color = Color.Lerp(color, layer.color, layer.alpha);
				density = Mathf.Lerp(density, layer.density, layer.alpha);
			}
			return any;
		}
	}
}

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

		[Tooltip("The lower the value, the higher the priority")]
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
		/// Ascending: a lower priority value sorts earlier and takes precedence.
		/// </summary>
		static int OnSort (FogLayer left, FogLayer right) { return left.priority.CompareTo(right.priority); }

		/// <summary>
		/// Blend the active layers in priority order: each layer is laid over the result so far by its alpha, so the first
		/// (lowest value) is the base and later ones fade in over it. False when no layer is active.
		/// </summary>

		public static bool Evaluate (out Vector2 height, out Color color, out float density)
		{
			height = Vector2.zero;
			color = Color.clear;
			density = 0f;

			for (int i = 0; i < mLayers.size; ++i)
			{
				FogLayer layer = mLayers.buffer[i];
				height = Vector2.Lerp(height, layer.height, layer.alpha);
				color = Color.Lerp(color, layer.color, layer.alpha);
				density = Mathf.Lerp(density, layer.density, layer.alpha);
			}
			return mLayers.size != 0;
		}
	}
}

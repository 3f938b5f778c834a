using UnityEngine;

namespace VolumetricFogAndMist
{
	public partial class FogLayer
	{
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

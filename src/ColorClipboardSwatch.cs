using UnityEngine;

/// <summary>
/// Single swatch of the color clipboard.
/// </summary>
public class ColorClipboardSwatch : MonoBehaviour
{
	public int paletteIndex;
	public ColorScheme scheme;
	public UISprite[] colorSprites;

	/// <summary>
	/// Give it some new colors to display.
	/// </summary>

	public void SetColors (ColorScheme scheme)
	{
		this.scheme = scheme;
		// Expects four colors and at least four sprites. Alpha is forced opaque so the swatch
		// shows the plain color.
		for (int i = 0; i < 4; ++i)
		{
			Color co = scheme.GetColor(i);
			co.a = 1f;
			colorSprites[i].color = co;
		}
	}
}

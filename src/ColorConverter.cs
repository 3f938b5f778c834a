using UnityEngine;

/// <summary>
/// Helper class handling all the color conversions.
/// </summary>

public static class ColorConverter
{
	/// <summary>
	/// Conversion sourced from Wikipedia:
	/// http://en.wikipedia.org/wiki/HSL_and_HSV#From_RGB
	/// </summary>

	static public Vector4 RGBtoHSB (Color rgb)
	{
		// r holds the smallest channel, not red.
		float r = Mathf.Min(rgb.r, Mathf.Min(rgb.g, rgb.b));
		float M = Mathf.Max(rgb.r, Mathf.Max(rgb.g, rgb.b));
		// Example: (1, 0.5, 0) gives delta 1, hue 0.5 × 60 = 30°, s 1, b 1.
		float delta = M - r;
		float h = 0, s = 0, b = 0;

		if (delta != 0)
		{
			if (rgb.r == M)
			{
				h = (rgb.g - rgb.b) / delta;
				// Wraps a negative sector, for example magenta, into the 5–6 range so hue stays
				// within 0–360.
				if (h < 0f) h += 6f;
			}
			else if (rgb.g == M)
			{
				h = (rgb.b - rgb.r) / delta + 2f;
			}
			else if (rgb.b == M)
			{
				h = (rgb.r - rgb.g) / delta + 4f;
			}

			// Scale hue to a degree instead of on a 0 to 1 scale
			h *= 60f;
			s = delta / M;
		}

		b = M;
		return new Vector4(h, s, b, rgb.a);
	}

	/// <summary>
	/// Conversion sourced from Wikipedia:
	/// http://en.wikipedia.org/wiki/HSL_and_HSV#From_RGB
	/// </summary>

	static public Color HSBtoRGB (Vector4 hsb)
	{
		Vector4 rgb = Vector4.zero;
		rgb.w = hsb.w;

		float m, h, c, x;
		float h0 = hsb.x;
		float s0 = hsb.y;
		float b0 = hsb.z;

		// Example: h 30, s 1, b 1 gives c 1, sector 0.5, x 0.5, producing (1, 0.5, 0).
		c = s0 * b0;
		h = h0 / 60f;
		x = c * (1f - Mathf.Abs(h % 2f - 1f));

		if (h < 1f)
		{
			rgb.x = c;
			rgb.y = x;
		}
		else if (h < 2f)
		{
			rgb.x = x;
			rgb.y = c;
		}
		else if (h < 3f)
		{
			rgb.y = c;
			rgb.z = x;
		}
		else if (h < 4f)
		{
			rgb.y = x;
			rgb.z = c;
		}
		else if (h < 5f)
		{
			rgb.x = x;
			rgb.z = c;
		}
		else if (h <= 6f)
		{
			rgb.x = c;
			rgb.z = x;
		}

		// Lifts every channel so the largest one equals the brightness.
		m = b0 - c;
		rgb.x += m;
		rgb.y += m;
		rgb.z += m;
		return rgb;
	}
}

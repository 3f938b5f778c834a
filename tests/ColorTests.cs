using UnityEngine;
using Xunit;

// The colour picker's conversions between RGB and hue/saturation/brightness.
public class ColorTests
{
	[Fact]
	public void ColourConvertsToHsbAndBackInEveryHueSector ()
	{
		// Orange: hue 30 degrees, full saturation and brightness; alpha is carried through.
		Vector4 hsb = ColorConverter.RGBtoHSB(new Color(1f, 0.5f, 0f, 0.25f));
		Assert.Equal(new Vector4(30f, 1f, 1f, 0.25f), hsb);
		Assert.Equal(new Color(1f, 0.5f, 0f, 0.25f), ColorConverter.HSBtoRGB(hsb));

		// One colour in each 60 degree sector, one where red wraps past 360, and a grey.
		Color[] colours = { new Color(0.9f, 0.3f, 0.1f), new Color(0.6f, 0.8f, 0.2f), new Color(0.1f, 0.7f, 0.4f),
			new Color(0.2f, 0.5f, 0.9f), new Color(0.5f, 0.1f, 0.6f), new Color(0.8f, 0.2f, 0.5f, 0.5f), new Color(0.4f, 0.4f, 0.4f) };

		for (int i = 0; i < colours.Length; ++i)
		{
			hsb = ColorConverter.RGBtoHSB(colours[i]);
			Assert.InRange(hsb.x, 0f, 360f);
			Color back = ColorConverter.HSBtoRGB(hsb);
			Assert.Equal(colours[i].r, back.r, 5);
			Assert.Equal(colours[i].g, back.g, 5);
			Assert.Equal(colours[i].b, back.b, 5);
			Assert.Equal(colours[i].a, back.a);
		}
	}
}

using LibNoise;
using Xunit;

// The noise modules the terrain is built from, through the game's LibNoise classes.
public class NoiseTests
{
	static IModule Make (string kind, int seed)
	{
		if (kind == "Voronoi") return new Voronoi(seed);
		SimplexNoise n = (kind == "Billow") ? new SimplexBillow(seed) : (kind == "Ridged") ? new SimplexRidged(seed) : new SimplexNoise(seed);
		n.octaves = 4;
		n.frequency = 1.0 / 64.0;
		return n;
	}

	[Theory]
	[InlineData("Simplex")]
	[InlineData("Billow")]
	[InlineData("Ridged")]
	[InlineData("Voronoi")]
	public void SeedDecidesTheNoiseAndValuesStayInRange (string kind)
	{
		IModule a = Make(kind, 5), b = Make(kind, 5), c = Make(kind, 6);
		// Fractal modules: the sum of their octave weights; Voronoi: one cell value in (-1, 1].
		double range = (a is SimplexNoise) ? ((SimplexNoise)a).range : 1.0;
		double min = double.MaxValue, max = double.MinValue;
		int differ = 0;

		for (int i = 0; i < 200; ++i)
		{
			double x = i * 7.3 - 500.0, y = i * 3.1, z = i * -1.7;
			double v2 = a.GetValue(x, y), v3 = a.GetValue(x, y, z);
			Assert.Equal(v2, b.GetValue(x, y));
			Assert.Equal(v3, b.GetValue(x, y, z));
			if (v2 != c.GetValue(x, y)) ++differ;
			if (v3 != c.GetValue(x, y, z)) ++differ;
			Assert.InRange(v2, -range, range);
			Assert.InRange(v3, -range, range);
			min = System.Math.Min(min, System.Math.Min(v2, v3));
			max = System.Math.Max(max, System.Math.Max(v2, v3));
		}
		Assert.True(differ > 200);
		Assert.True(max - min > range * 0.5);
	}

	[Fact]
	public void TurbulenceSamplesItsSourceAtMovedCoordinates ()
	{
		// Cliffs as the world terrain makes them: ridged noise warped by turbulence at 4x its frequency.
		var ridged = new SimplexRidged(17);
		ridged.octaves = 2;
		ridged.frequency = 6.0 / 50000.0;
		var turb = new Turbulence(ridged, ridged.frequency * 4.0, 1000.0, 21, 6);
		double most = 0.0;

		for (int i = 1; i <= 100; ++i)
		{
			double x = i * 611.0, y = i * -377.0, dx = x, dy = y;
			turb.Distort(ref dx, ref dy);
			Assert.InRange(dx - x, -1000.0, 1000.0);
			Assert.InRange(dy - y, -1000.0, 1000.0);
			most = System.Math.Max(most, System.Math.Abs(dx - x));
			Assert.Equal(ridged.GetValue(dx, dy), turb.GetValue(x, y));
			Assert.InRange(turb.GetValue(x, y, i * 50.0), -ridged.range, ridged.range);
		}
		Assert.True(most > 300.0);
	}
}

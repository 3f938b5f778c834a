// Stand-in for the networking library's Interpolation: sampling of grids (bilinear, bicubic Hermite) and curve helpers.
using System;
using UnityEngine;

namespace TNet
{
/// <summary>
/// Interpolation helpers. Grid coordinates are in samples: x along a row, y across rows; 1D grids are row by row.
/// </summary>

static public class Interpolation
{
	/// <summary>
	/// Linear interpolation from a to b (t not clamped).
	/// </summary>

	static public float Linear (float a, float b, float t) { return a + (b - a) * t; }

	/// <summary>
	/// Index clamped to 0..size-1.
	/// </summary>

	static public int ClampIndex (int index, int size) { return index < 0 ? 0 : (index < size ? index : size - 1); }

	/// <summary>
	/// Index wrapped around into 0..size-1.
	/// </summary>

	static public int WrapIndex (int index, int size)
	{
		index %= size;
		return index < 0 ? index + size : index;
	}

	/// <summary>
	/// Angle in degrees wrapped into -180..180.
	/// </summary>

	static public float WrapAngle (float angle)
	{
		angle %= 360f;
		if (angle > 180f) angle -= 360f;
		else if (angle < -180f) angle += 360f;
		return angle;
	}

	/// <summary>
	/// Cubic Hermite curve from p0 (t = 0) to p1 (t = 1) leaving p0 along t0 and reaching p1 along t1,
	/// with both tangents multiplied by 'scale'.
	/// </summary>

	static public Vector3D Hermite (Vector3D p0, Vector3D p1, Vector3D t0, Vector3D t1, float t, double scale)
	{
		double s = t, s2 = s * s, s3 = s2 * s;
		return p0 * (2.0 * s3 - 3.0 * s2 + 1.0) + t0 * ((s3 - 2.0 * s2 + s) * scale) +
			p1 * (-2.0 * s3 + 3.0 * s2) + t1 * ((s3 - s2) * scale);
	}

	/// <summary>
	/// Catmull-Rom (Hermite with neighbour-based tangents) between v1 (t = 0) and v2 (t = 1).
	/// </summary>

	static public float Hermite (float v0, float v1, float v2, float v3, float t)
	{
		float m1 = (v2 - v0) * 0.5f, m2 = (v3 - v1) * 0.5f;
		float t2 = t * t, t3 = t2 * t;
		return (2f * t3 - 3f * t2 + 1f) * v1 + (t3 - 2f * t2 + t) * m1 + (-2f * t3 + 3f * t2) * v2 + (t3 - t2) * m2;
	}

	/// <summary>
	/// Bilinear sample of a [y, x] grid; edges are clamped.
	/// </summary>

	static public float SampleBilinear (float[,] data, int width, int height, float x, float y)
	{
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		float fx = x - x0, fy = y - y0;
		int xa = ClampIndex(x0, width), xb = ClampIndex(x0 + 1, width);
		int ya = ClampIndex(y0, height), yb = ClampIndex(y0 + 1, height);
		float a = data[ya, xa] + (data[ya, xb] - data[ya, xa]) * fx;
		float b = data[yb, xa] + (data[yb, xb] - data[yb, xa]) * fx;
		return a + (b - a) * fy;
	}

	/// <summary>
	/// Bilinear sample of a row-by-row grid; edges are clamped.
	/// </summary>

	static public float SampleBilinear (float[] data, int width, int height, float x, float y)
	{
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		float fx = x - x0, fy = y - y0;
		int xa = ClampIndex(x0, width), xb = ClampIndex(x0 + 1, width);
		int ya = ClampIndex(y0, height) * width, yb = ClampIndex(y0 + 1, height) * width;
		float a = data[ya + xa] + (data[ya + xb] - data[ya + xa]) * fx;
		float b = data[yb + xa] + (data[yb + xb] - data[yb + xa]) * fx;
		return a + (b - a) * fy;
	}

	/// <summary>
	/// Bilinear sample of a row-by-row grid of colours (such as a texture's pixels); edges are clamped.
	/// </summary>

	static public Color SampleBilinear (Color32[] data, int width, int height, float x, float y)
	{
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		float fx = x - x0, fy = y - y0;
		int xa = ClampIndex(x0, width), xb = ClampIndex(x0 + 1, width);
		int ya = ClampIndex(y0, height) * width, yb = ClampIndex(y0 + 1, height) * width;
		Color a = Color.LerpUnclamped(data[ya + xa], data[ya + xb], fx);
		Color b = Color.LerpUnclamped(data[yb + xa], data[yb + xb], fx);
		return Color.LerpUnclamped(a, b, fy);
	}

	/// <summary>
	/// Bicubic Hermite sample (0..1 scale) of the red channel of a row-by-row pixel grid.
	/// Edges wrap around when 'wrap' is set, otherwise they are clamped.
	/// </summary>

	static public float SampleHermiteRed (Color32[] data, int width, int height, float x, float y, bool wrap)
	{
		return SampleHermite(data, width, height, x, y, wrap, false);
	}

	/// <summary>
	/// Bicubic Hermite sample (0..1 scale) of the alpha channel of a row-by-row pixel grid.
	/// Edges wrap around when 'wrap' is set, otherwise they are clamped.
	/// </summary>

	static public float SampleHermiteAlpha (Color32[] data, int width, int height, float x, float y, bool wrap)
	{
		return SampleHermite(data, width, height, x, y, wrap, true);
	}

	static float SampleHermite (Color32[] data, int width, int height, float x, float y, bool wrap, bool alpha)
	{
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		float fx = x - x0, fy = y - y0;
		float[] rows = new float[4];

		for (int j = 0; j < 4; ++j)
		{
			int row = (wrap ? WrapIndex(y0 + j - 1, height) : ClampIndex(y0 + j - 1, height)) * width;
			float[] v = new float[4];

			for (int i = 0; i < 4; ++i)
			{
				Color32 c = data[row + (wrap ? WrapIndex(x0 + i - 1, width) : ClampIndex(x0 + i - 1, width))];
				v[i] = (alpha ? c.a : c.r) / 255f;
			}
			rows[j] = Hermite(v[0], v[1], v[2], v[3], fx);
		}
		return Hermite(rows[0], rows[1], rows[2], rows[3], fy);
	}
}
}

// Stand-in for the engine's Rect: a 2D rectangle given by position and size.
using System;

namespace UnityEngine
{
/// <summary>
/// 2D rectangle: x/y is the minimum corner.
/// </summary>

[Serializable]
public struct Rect
{
	public float x;
	public float y;
	public float width;
	public float height;

	public Rect (float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

	/// <summary>
	/// Moving a min edge keeps the opposite edge in place, as in the engine.
	/// </summary>

	public float xMin { get { return x; } set { float m = xMax; x = value; width = m - x; } }
	public float yMin { get { return y; } set { float m = yMax; y = value; height = m - y; } }
	public float xMax { get { return x + width; } set { width = value - x; } }
	public float yMax { get { return y + height; } set { height = value - y; } }

	public override string ToString () { return "(x:" + Vector3.F(x, "F2") + ", y:" + Vector3.F(y, "F2") + ", width:" + Vector3.F(width, "F2") + ", height:" + Vector3.F(height, "F2") + ")"; }
}
}

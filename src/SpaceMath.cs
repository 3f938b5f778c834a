using UnityEngine;
using TNet;

/// <summary>
/// Geometry of planets and their atmospheres.
/// </summary>

static public class SpaceMath
{
	/// <summary>
	/// Find where a ray enters and leaves a sphere, as distances along the (normalized) direction.
	/// Both distances are zero when the ray's line misses the sphere.
	/// </summary>

	static public bool IntersectSphere (Vector3 origin, Vector3 dir, Vector3 center, float radius, out float dist0, out float dist1)
	{
		Vector3 oc = origin - center;
		float b = Vector3.Dot(dir, oc);
		float d = b * b - (oc.sqrMagnitude - radius * radius);

		if (d < 0f)
		{
			dist0 = 0f;
			dist1 = 0f;
			return false;
		}

		d = Mathf.Sqrt(d);
		dist0 = -b - d;
		dist1 = -b + d;
		return true;
	}

	/// <summary>
	/// Longest distance a view ray from the given position (relative to the planet's center) can travel
	/// through the atmosphere: along the line that grazes the planet's surface, up to where it leaves the
	/// atmosphere on the far side.
	/// </summary>

	static public double CalculateMaximumAtmosphericDistance (Vector3D pos, double innerRadius, double outerRadius)
	{
		double toHorizon = System.Math.Sqrt(System.Math.Max(0.0, pos.sqrMagnitude - innerRadius * innerRadius));
		double halfChord = System.Math.Sqrt(outerRadius * outerRadius - innerRadius * innerRadius);
		return toHorizon + halfChord - System.Math.Max(0.0, toHorizon - halfChord);
	}
}

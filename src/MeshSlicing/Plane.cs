using TNet;

namespace MeshSlicing
{
	/// <summary>
	/// Mathematical representation of a plane in 3D space.
	/// </summary>

	public class Plane
	{
		/// <summary>
		/// Used for rounding errors.
		/// </summary>

		const double Epsilon = 0.000001;
		const double EpsilonMin = 0.000001;
		const double EpsilonMax = 0.999999;

		public Vector3D normal;
		public double distance;

		public Matrix4x4D matrix;
		public Matrix4x4D invMatrix;

		/// <summary>
		/// Initializes the plane passing through the 3 provided points.
		/// </summary>

		public Plane (Vector3D a, Vector3D b, Vector3D c)
		{
			normal = Vector3D.Cross(b - a, c - a).normalized;
			distance = Vector3D.Dot(normal, a);
			// The point is kept for UpdateMatrices; the normal is the cross product of the two
			// edges, so the winding order sets its direction.
			point = a;
		}

		/// <summary>
		/// Initializes the plane by specifying its normal and a point that lies on it.
		/// </summary>

		public Plane (Vector3D normal, Vector3D p)
		{
			this.normal = normal.normalized;
			distance = Vector3D.Dot(this.normal, p);
			point = p;
		}

		/// <summary>
		/// Initializes the plane by specifying its normal, a point on it and a distance from origin.
		/// </summary>

		public Plane (Vector3D normal, Vector3D p, double d)
		{
			this.normal = normal.normalized;
			this.distance = d;
			this.point = p;
		}

		/// <summary>
		/// Initializes the plane by using another plane.
		/// </summary>

		public Plane (Plane instance)
		{
			normal = instance.normal;
			distance = instance.distance;
			point = instance.point;
		}

		/// <summary>
		/// A point on the plane.
		/// </summary>

		public Vector3D point { get; private set; }

		/// <summary>
		/// Create new matrices.
		/// </summary>

		public void UpdateMatrices ()
		{
			UnityEngine.Quaternion q = UnityEngine.Quaternion.LookRotation(normal);
			matrix = Matrix4x4D.TRS(point, new QuaternionD(q.x, q.y, q.z, q.w), Vector3D.one);
			// matrix places the plane's point and orients it so its forward axis lies along the
			// normal; invMatrix maps back.
			invMatrix = matrix.inverse3x4;
		}

		/// <summary>
		/// Returns 0 if the point is in front of the plane, 1 if it's behind it, or -1 if it lies on the plane.
		/// </summary>

		public int GetSide (Vector3D v, double Epsilon = 0.000001)
		{
			// Positive values lie on the normal side; the epsilon band counts as on the plane.
			double sign = Vector3D.Dot(v, normal) - distance;
			return (sign > Epsilon) ? 0 : (sign < -Epsilon) ? 1 : -1;
		}

		/// <summary>
		/// Fast segment-plane intersection test.
		/// Adapted from Game Programming Gems 5, p.443.
		/// </summary>

		public bool IntersectSegment (Vector3D a, Vector3D b, out double t, out Vector3D q)
		{
			double dx = b.x - a.x;
			double dy = b.y - a.y;
			double dz = b.z - a.z;

			double ad = normal.x * a.x + normal.y * a.y + normal.z * a.z;
			double bd = normal.x * dx + normal.y * dy + normal.z * dz;

			if (bd != 0.0)
			{
				t = (distance - ad) / bd;

				// Only interior hits count; hits within 1e-6 of either endpoint are rejected, and
				// so are parallel segments.
				if (t > EpsilonMin && t < EpsilonMax)
				{
					q.x = a.x + t * dx;
					q.y = a.y + t * dy;
					q.z = a.z + t * dz;
					return true;
				}
			}
			q.x = 0.0;
			q.y = 0.0;
			q.z = 0.0;
			t = 0.0;
			return false;
		}

		/// <summary>
		/// Inverse-transforms the plane using the world->local coordinate matrix.
		/// </summary>

		public void InverseTransform (ref UnityEngine.Matrix4x4 world2local)
		{
			var v0 = world2local.MultiplyVector(normal);
			var v1 = world2local.MultiplyPoint(point);
			// The normal is left unnormalized; the distance is measured along it, so the sides stay the same.
			this.normal = v0;
			this.distance = UnityEngine.Vector3.Dot(v0, v1);
			this.point = v1;
		}

		/// <summary>
		/// Returns a nicely formatted version of the plane, useful for debugging.
		/// </summary>

		public override string ToString () { return "p: (" + point.x + ", " + point.y + ", " + point.z +
			"), n: (" + normal.x + ", " + normal.y + ", " + normal.z + "), d: " + distance; }
	}
}

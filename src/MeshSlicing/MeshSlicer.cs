using System.Collections.Generic;
using UnityEngine;
using TNet;

namespace MeshSlicing
{
	/// <summary>
	/// Cuts a mesh in two along a plane: the triangles on the plane's front (the side its normal points to) go to one
	/// mesh, those behind it to the other, the triangles crossing it are split, and each side gets a cap over the cut
	/// with the cross-section's UVs and color. Works on double-precision vertices, so it may run on a worker thread.
	/// </summary>

	public class MeshSlicer
	{
		/// <summary>
		/// A vertex with all of its channels.
		/// </summary>

		struct Vert
		{
			public Vector3D pos;
			public Vector3 norm;
			public Vector4 tan;
			public Vector2 uv0;
			public Vector2 uv1;
			public Color32 col;

			static public Vert Lerp (Vert a, Vert b, double t)
			{
				float f = (float)t;
				Vert v;
				v.pos = a.pos + (b.pos - a.pos) * t;
				v.norm = Vector3.Lerp(a.norm, b.norm, f).normalized;
				v.tan = Vector4.Lerp(a.tan, b.tan, f);
				v.uv0 = Vector2.Lerp(a.uv0, b.uv0, f);
				v.uv1 = Vector2.Lerp(a.uv1, b.uv1, f);
				v.col = Color.Lerp(a.col, b.col, f);
				return v;
			}
		}

		/// <summary>
		/// One side's mesh being built.
		/// </summary>

		class Side
		{
			public System.Collections.Generic.List<Vert> verts = new System.Collections.Generic.List<Vert>();
			public System.Collections.Generic.List<int> tris = new System.Collections.Generic.List<int>();

			public void Add (Vert a, Vert b, Vert c)
			{
				tris.Add(verts.Count);
				verts.Add(a);
				tris.Add(verts.Count);
				verts.Add(b);
				tris.Add(verts.Count);
				verts.Add(c);
			}
		}

		Side mFront = new Side();
		Side mBack = new Side();
		System.Collections.Generic.List<Vector3D> mCuts = new System.Collections.Generic.List<Vector3D>();
		Vert[] mPoly = new Vert[4];

		/// <summary>
		/// Cut the mesh by the plane (both in the mesh's local space) into 'front' and, if given, 'back' (without it,
		/// only the front part is kept). Returns false when the plane doesn't cross the mesh, leaving both untouched.
		/// </summary>

		public bool Slice (MeshInstance mesh, Plane pl, MeshInstance front, MeshInstance back, Vector4 crossUVs, Color crossColor, Settings settings)
		{
			Vector3D[] pos = mesh.vertsD;
			int[] tris = mesh.tris;
			int vc = pos.Length;
			if (tris == null || tris.Length < 3) return false;

			// Signed distances to the plane, and whether vertices lie on both sides of it
			double eps = settings.sensitivity;
			var dist = new double[vc];
			bool hasFront = false, hasBack = false;

			for (int i = 0; i < vc; ++i)
			{
				dist[i] = Vector3D.Dot(pos[i], pl.normal) - pl.distance;
				if (dist[i] > eps) hasFront = true;
				else if (dist[i] < -eps) hasBack = true;
			}

			if (!hasFront || !hasBack) return false;

			mFront.verts.Clear();
			mFront.tris.Clear();
			mBack.verts.Clear();
			mBack.tris.Clear();
			mCuts.Clear();

			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
				double d0 = dist[i0], d1 = dist[i1], d2 = dist[i2];

				if (d0 >= -eps && d1 >= -eps && d2 >= -eps)
				{
					mFront.Add(GetVert(mesh, i0), GetVert(mesh, i1), GetVert(mesh, i2));
				}
				else if (d0 <= eps && d1 <= eps && d2 <= eps)
				{
					mBack.Add(GetVert(mesh, i0), GetVert(mesh, i1), GetVert(mesh, i2));
				}
				else
				{
					Vert v0 = GetVert(mesh, i0), v1 = GetVert(mesh, i1), v2 = GetVert(mesh, i2);
					Clip(v0, v1, v2, d0, d1, d2, 1.0, eps, mFront, true);
					Clip(v0, v1, v2, d0, d1, d2, -1.0, eps, mBack, false);
				}
			}

			Cap(pl, crossUVs, crossColor, eps);
			Fill(front, mFront);
			if (back != null) Fill(back, mBack);
			return true;
		}

		static Vert GetVert (MeshInstance m, int i)
		{
			Vert v;
			v.pos = m.vertsD[i];
			v.norm = (m.norms != null && m.norms.Length > i) ? m.norms[i] : Vector3.up;
			v.tan = (m.tans != null && m.tans.Length > i) ? m.tans[i] : Vector4.zero;
			v.uv0 = (m.uv0 != null && m.uv0.Length > i) ? m.uv0[i] : Vector2.zero;
			v.uv1 = (m.uv1 != null && m.uv1.Length > i) ? m.uv1[i] : Vector2.zero;
			v.col = (m.cols != null && m.cols.Length > i) ? m.cols[i] : new Color32(255, 255, 255, 255);
			return v;
		}

		/// <summary>
		/// Keep the part of the triangle on the chosen side (sign 1 for the front, -1 for the back), keeping its winding.
		/// The front's part also records the cut's segment for the caps.
		/// </summary>

		void Clip (Vert v0, Vert v1, Vert v2, double d0, double d1, double d2, double sign, double eps, Side side, bool recordCut)
		{
			Vert[] src = { v0, v1, v2 };
			double[] d = { d0 * sign, d1 * sign, d2 * sign };
			int count = 0;
			int cutStart = mCuts.Count;

			for (int i = 0; i < 3; ++i)
			{
				int n = (i + 1) % 3;
				if (d[i] >= -eps) mPoly[count++] = src[i];
				if (d[i] >= -eps && d[i] <= eps && recordCut) mCuts.Add(src[i].pos);

				if ((d[i] > eps && d[n] < -eps) || (d[i] < -eps && d[n] > eps))
				{
					Vert v = Vert.Lerp(src[i], src[n], d[i] / (d[i] - d[n]));
					mPoly[count++] = v;
					if (recordCut) mCuts.Add(v.pos);
				}
			}

			// A segment needs exactly two points on the plane
			if (recordCut && mCuts.Count - cutStart != 2) mCuts.RemoveRange(cutStart, mCuts.Count - cutStart);
			for (int i = 1; i + 1 < count; ++i) side.Add(mPoly[0], mPoly[i], mPoly[i + 1]);
		}

		/// <summary>
		/// Close both sides over the cut: the cut's segments are joined into loops, and each loop is triangulated in the
		/// plane, facing away from its side.
		/// </summary>

		void Cap (Plane pl, Vector4 crossUVs, Color crossColor, double eps)
		{
			int segs = mCuts.Count / 2;
			if (segs < 3) return;

			// Points of the cut, welded
			var hash = new LSHash(mCuts.Count, System.Math.Max(eps, 0.000001) * 10.0);
			var links = new Dictionary<int, System.Collections.Generic.List<int>>();
			var points = new Dictionary<int, Vector3D>();

			for (int i = 0; i < segs; ++i)
			{
				Vector3D a = mCuts[i * 2], b = mCuts[i * 2 + 1];
				int ha, hb;
				hash.Hash(ref a, ref b, out ha, out hb);
				if (ha == hb) continue;
				points[ha] = a;
				points[hb] = b;
				Link(links, ha, hb);
				Link(links, hb, ha);
			}

			// Directions in the plane
			Vector3D n = pl.normal.normalized;
			Vector3D u = Vector3D.Cross(n, (System.Math.Abs(n.y) < 0.9) ? Vector3D.up : Vector3D.forward).normalized;
			Vector3D w = Vector3D.Cross(n, u);
			Color32 col = crossColor;
			var used = new HashSet<int>();

			foreach (int start in points.Keys)
			{
				if (used.Contains(start)) continue;
				var loop = new System.Collections.Generic.List<int>();

				for (int cur = start, prev = -1; cur != -1 && !used.Contains(cur); )
				{
					used.Add(cur);
					loop.Add(cur);
					int next = -1;
					var l = links[cur];
					for (int i = 0; i < l.Count; ++i) if (l[i] != prev && !used.Contains(l[i])) { next = l[i]; break; }
					prev = cur;
					cur = next;
				}
				if (loop.Count < 3) continue;

				// The loop in plane coordinates, mapped onto the cross-section's UV rectangle
				var p2 = new Vector2[loop.Count];
				Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);

				for (int i = 0; i < loop.Count; ++i)
				{
					Vector3D p = points[loop[i]];
					p2[i] = new Vector2((float)Vector3D.Dot(p, u), (float)Vector3D.Dot(p, w));
					if (p2[i].x < min.x) min.x = p2[i].x;
					if (p2[i].y < min.y) min.y = p2[i].y;
					if (p2[i].x > max.x) max.x = p2[i].x;
					if (p2[i].y > max.y) max.y = p2[i].y;
				}

				var tris = Triangulate(p2);

				for (int i = 0; i + 2 < tris.Count; i += 3)
				{
					Vert a = CapVert(points[loop[tris[i]]], p2[tris[i]], min, max, crossUVs, col);
					Vert b = CapVert(points[loop[tris[i + 1]]], p2[tris[i + 1]], min, max, crossUVs, col);
					Vert c = CapVert(points[loop[tris[i + 2]]], p2[tris[i + 2]], min, max, crossUVs, col);

					// Triangulated counter-clockwise in (u, w), which faces along the normal: the back's cap
					a.norm = b.norm = c.norm = n;
					mBack.Add(a, b, c);
					a.norm = b.norm = c.norm = -n;
					mFront.Add(a, c, b);
				}
			}
		}

		static void Link (Dictionary<int, System.Collections.Generic.List<int>> links, int a, int b)
		{
			System.Collections.Generic.List<int> l;
			if (!links.TryGetValue(a, out l)) links[a] = l = new System.Collections.Generic.List<int>();
			if (!l.Contains(b)) l.Add(b);
		}

		static Vert CapVert (Vector3D pos, Vector2 p, Vector2 min, Vector2 max, Vector4 uvs, Color32 col)
		{
			Vert v = new Vert();
			v.pos = pos;
			v.col = col;
			float x = (max.x > min.x) ? (p.x - min.x) / (max.x - min.x) : 0f;
			float y = (max.y > min.y) ? (p.y - min.y) / (max.y - min.y) : 0f;
			v.uv0 = new Vector2(Mathf.Lerp(uvs.x, uvs.z, x), Mathf.Lerp(uvs.y, uvs.w, y));
			return v;
		}

		/// <summary>
		/// Triangulate the polygon by clipping its ears, counter-clockwise.
		/// </summary>

		static System.Collections.Generic.List<int> Triangulate (Vector2[] p)
		{
			var result = new System.Collections.Generic.List<int>();
			var idx = new System.Collections.Generic.List<int>();
			float area = 0f;

			for (int i = 0; i < p.Length; ++i)
			{
				Vector2 a = p[i], b = p[(i + 1) % p.Length];
				area += a.x * b.y - b.x * a.y;
				idx.Add(i);
			}
			if (area < 0f) idx.Reverse();

			for (int guard = idx.Count * idx.Count; idx.Count > 2 && guard > 0; --guard)
			{
				bool clipped = false;

				for (int i = 0; i < idx.Count; ++i)
				{
					int i0 = idx[(i + idx.Count - 1) % idx.Count], i1 = idx[i], i2 = idx[(i + 1) % idx.Count];
					if (Cross(p[i0], p[i1], p[i2]) <= 0f) continue;
					bool inside = false;

					for (int j = 0; j < idx.Count && !inside; ++j)
					{
						int k = idx[j];
						if (k != i0 && k != i1 && k != i2) inside = IsInside(p[k], p[i0], p[i1], p[i2]);
					}
					if (inside) continue;

					result.Add(i0);
					result.Add(i1);
					result.Add(i2);
					idx.RemoveAt(i);
					clipped = true;
					break;
				}

				// What's left isn't a simple polygon: fan it
				if (!clipped)
				{
					for (int i = 1; i + 1 < idx.Count; ++i) { result.Add(idx[0]); result.Add(idx[i]); result.Add(idx[i + 1]); }
					break;
				}
			}
			return result;
		}

		static float Cross (Vector2 a, Vector2 b, Vector2 c) { return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x); }

		static bool IsInside (Vector2 p, Vector2 a, Vector2 b, Vector2 c)
		{
			return Cross(a, b, p) >= 0f && Cross(b, c, p) >= 0f && Cross(c, a, p) >= 0f;
		}

		/// <summary>
		/// Fill the mesh instance with the side's data, its center at the middle of its vertices.
		/// </summary>

		static void Fill (MeshInstance mi, Side side)
		{
			int count = side.verts.Count;
			mi.Clear();
			var vd = new Vector3D[count];
			mi.verts = new Vector3[count];
			mi.norms = new Vector3[count];
			mi.tans = new Vector4[count];
			mi.uv0 = new Vector2[count];
			mi.uv1 = new Vector2[count];
			mi.cols = new Color32[count];
			Vector3D sum = Vector3D.zero;

			for (int i = 0; i < count; ++i)
			{
				Vert v = side.verts[i];
				vd[i] = v.pos;
				mi.verts[i] = v.pos;
				mi.norms[i] = v.norm;
				mi.tans[i] = v.tan;
				mi.uv0[i] = v.uv0;
				mi.uv1[i] = v.uv1;
				mi.cols[i] = v.col;
				sum += v.pos;
			}

			mi.vertsD = vd;
			mi.tris = side.tris.ToArray();
			mi.center = (count > 0) ? sum / count : Vector3D.zero;
			mi.size = 0.0;
		}
	}
}

/*
 * Builds and caches Unity box meshes spanning -x..x, 0..y and -z..z. Get rounds the size to
 * tenths, packs it into an int key, and reuses the cached instance only when its UV rects and side
 * rotation also match. Otherwise it creates an instance whose Generate fills shared build lists
 * through six AddSide calls, copies them into a new Mesh and clears them. AddSide tiles a face
 * with quads, and AddVertex rotates and snaps each corner.
 */
using System.Collections.Generic;
using UnityEngine;

public class FoundationGeometry
{
	public enum UVRotation { None, Clockwise, CounterClockwise };

	static Dictionary<int, FoundationGeometry> mDict = new Dictionary<int, FoundationGeometry>();
	Mesh mMesh;
	List<Vector3> mVerts = new List<Vector3>();
	List<Vector3> mNorms = new List<Vector3>();
	List<Vector4> mTans = new List<Vector4>();
	List<Vector2> mUVs = new List<Vector2>();
	List<Vector2> mUV2 = new List<Vector2>();
	List<int> mTris = new List<int>();
	Vector4 mUVTop;
	Vector4 mUVSide;
	UVRotation mRotateSideUVs;

	public static Mesh Get (float x, float y, float z, Vector4 uvTop, Vector4 uvSide, UVRotation rotateSideUVs = UVRotation.None)
	{
		int ix = Mathf.RoundToInt(x * 10f);
		int iy = Mathf.RoundToInt(y * 10f);
		int iz = Mathf.RoundToInt(z * 10f);

		FoundationGeometry fg;
		// Each scaled size gets 10 bits, so keys stay distinct while each value is within 0..1023.
		// For example, x=1.5, y=0.5, z=2 gives 15<<20 | 5<<10 | 20.
		int key = (ix << 20) | (iy << 10) | iz;

		// The key holds size only, so a cached mesh is reused only when its UVs and rotation
		// also match; otherwise it is rebuilt for this call.
		if (!mDict.TryGetValue(key, out fg) || fg.mUVTop != uvTop || fg.mUVSide != uvSide || fg.mRotateSideUVs != rotateSideUVs)
		{
			fg = new FoundationGeometry();
			fg.mUVTop = uvTop;
			fg.mUVSide = uvSide;
			fg.mRotateSideUVs = rotateSideUVs;
			// Builds from the rounded sizes, so the mesh matches its key rather than the raw
			// arguments.
			fg.Generate(ix * 0.1f, iy * 0.1f, iz * 0.1f, uvTop, uvSide, rotateSideUVs);
			// Overwrites any entry with this key, so only the latest UV and rotation combination
			// per size stays cached.
			mDict[key] = fg;
		}
		return fg.mMesh;
	}

	void Generate (float x, float y, float z, Vector4 uvTop, Vector4 uvSide, UVRotation rotateSideUVs = UVRotation.None)
	{
		// Top, bottom and the four sides
		AddSide(-x,	 x,	-z,	 z,	 y, 3f, 3f, uvTop,  Quaternion.Euler(90f, 0f,  0f), UVRotation.None);
		AddSide(-x,	 x,	-z,	 z,	0f, 3f, 3f, uvTop,  Quaternion.Euler(-90f, 0f,  0f), UVRotation.None);
		AddSide(-x,	 x,	 0,	 y,	 z, 3f, 1.5f, uvSide, Quaternion.Euler(  0f,	0f,  0f), rotateSideUVs);
		AddSide(-x,	 x,	 0,	 y,	 z, 3f, 1.5f, uvSide, Quaternion.Euler(  0f, 180f,  0f), rotateSideUVs);
		AddSide(-z,	 z,	 0,	 y,	 x, 3f, 1.5f, uvSide, Quaternion.Euler(  0f,	-90f,  0f), rotateSideUVs);
		AddSide(-z,	 z,	 0,	 y,	 x, 3f, 1.5f, uvSide, Quaternion.Euler(  0f,	 90f,  0f), rotateSideUVs);

		mMesh = new Mesh();
		mMesh.name = "Foundation " + x + " " + y;
		mMesh.SetVertices(mVerts);
		mMesh.SetNormals(mNorms);
		mMesh.SetTangents(mTans);
		mMesh.SetUVs(0, mUVs);
		mMesh.SetUVs(1, mUV2);
		mMesh.SetTriangles(mTris, 0);
		// Passing false keeps the mesh data readable from scripts after the upload.
		mMesh.UploadMeshData(false);

		// The lists are emptied once the mesh is built.
		mVerts.Clear();
		mNorms.Clear();
		mTans.Clear();
		mUVs.Clear();
		mUV2.Clear();
		mTris.Clear();
	}

	void AddVertex (float x, float y, float z, ref Quaternion rot)
	{
		Vector3 v = rot * new Vector3(x, y, z);
		// Snaps to a 0.05 grid, so rotation noise such as 0.99999 becomes exactly 1.
		v.x = Mathf.Round(v.x * 20f) / 20f;
		v.y = Mathf.Round(v.y * 20f) / 20f;
		v.z = Mathf.Round(v.z * 20f) / 20f;
		mVerts.Add(v);
	}

	void AddSide (float minX, float maxX, float minY, float maxY, float scaleZ,
		float tileWidth, float tileHeight, Vector4 uv, Quaternion rot, UVRotation rotateSideUVs = UVRotation.None)
	{
		// Each face is built in the XY plane at z = -scaleZ facing -Z, then turned by rot. The
		// tangent's w is -1.
		Vector3 normal = rot * new Vector3( 0f, 0f, -1f);
		Vector3 tanv = rot * new Vector3( 1f, 0f, 0f);
		Vector4 tangent = new Vector4(tanv.x, tanv.y, tanv.z, -1f);

		const float fC = 0.1f;
		const float fC2 = 0.2f;

		// Every vertex gets the same second-channel UV of (0.1, 0.2).
		Vector2 wf0 = new Vector2(fC, fC2);

		float x0 = minX;
		float u0 = 0f;
		float v0 = 0f;

		// Rows run down from maxY, and a row that passes minY is clipped. With y=2 and tileHeight
		// 1.5, the rows are 2..0.5 and then 0.5..0, where v0 becomes (0-(-1))/1.5 ≈ 0.667, so the
		// texture is cropped instead of squashed.
		for (float yc = maxY; yc > minY; yc -= tileHeight)
		{
			x0 = minX;
			float y0 = yc - tileHeight;
			float v1 = 1f;

			if (y0 < minY)
			{
				v0 = Mathf.Lerp(0f, 1f, (minY - y0) / tileHeight);
				y0 = minY;
			}

			// Columns restart at minX on each row, and the last column is clipped. With x=2 and
			// tileWidth 3, the columns are -2..1 and 1..2, where u1=(2-1)/3 ≈ 0.333.
			for (; x0 < maxX; x0 += tileWidth)
			{
				float x1 = x0 + tileWidth;
				float u1 = 1f;

				if (x1 > maxX)
				{
					u1 = Mathf.Lerp(0, 1f, (maxX - x0) / tileWidth);
					x1 = maxX;
				}

				int index = mVerts.Count;

				AddVertex(x0, y0, -scaleZ, ref rot);
				AddVertex(x0, yc, -scaleZ, ref rot);
				AddVertex(x1, yc, -scaleZ, ref rot);
				AddVertex(x1, y0, -scaleZ, ref rot);

				mNorms.Add(normal);
				mNorms.Add(normal);
				mNorms.Add(normal);
				mNorms.Add(normal);

				mTans.Add(tangent);
				mTans.Add(tangent);
				mTans.Add(tangent);
				mTans.Add(tangent);

				mUV2.Add(wf0);
				mUV2.Add(wf0);
				mUV2.Add(wf0);
				mUV2.Add(wf0);

				// uv gives the u range as uv.x..uv.z and the v range as uv.y..uv.w. The two
				// rotated modes swap which tile axis drives each range, turning the texture by 90
				// degrees.
				if (rotateSideUVs == UVRotation.Clockwise)
				{
					float temp1 = Mathf.Lerp(uv.x, uv.z, v1);
					float temp2 = Mathf.Lerp(uv.x, uv.z, v0);
					float temp3 = Mathf.Lerp(uv.w, uv.y, u0);
					float temp4 = Mathf.Lerp(uv.w, uv.y, u1);

					mUVs.Add(new Vector2(temp2, temp3));
					mUVs.Add(new Vector2(temp1, temp3));
					mUVs.Add(new Vector2(temp1, temp4));
					mUVs.Add(new Vector2(temp2, temp4));
				}
				else if (rotateSideUVs == UVRotation.CounterClockwise)
				{
					float temp1 = Mathf.Lerp(uv.z, uv.x, v1);
					float temp2 = Mathf.Lerp(uv.z, uv.x, v0);
					float temp3 = Mathf.Lerp(uv.y, uv.w, u0);
					float temp4 = Mathf.Lerp(uv.y, uv.w, u1);

					mUVs.Add(new Vector2(temp2, temp3));
					mUVs.Add(new Vector2(temp1, temp3));
					mUVs.Add(new Vector2(temp1, temp4));
					mUVs.Add(new Vector2(temp2, temp4));
				}
				else
				{
					float temp1 = Mathf.Lerp(uv.x, uv.z, u0);
					float temp2 = Mathf.Lerp(uv.x, uv.z, u1);
					float temp3 = Mathf.Lerp(uv.y, uv.w, v0);
					float temp4 = Mathf.Lerp(uv.y, uv.w, v1);

					mUVs.Add(new Vector2(temp1, temp3));
					mUVs.Add(new Vector2(temp1, temp4));

					mUVs.Add(new Vector2(temp2, temp4));
					mUVs.Add(new Vector2(temp2, temp3));
				}

				// The corners are bottom-left, top-left, top-right and bottom-right, joined as the
				// triangles 0-1-2 and 2-3-0.
				mTris.Add(index);
				mTris.Add(index + 1);
				mTris.Add(index + 2);
				mTris.Add(index + 2);
				mTris.Add(index + 3);
				mTris.Add(index);
			}
		}
	}
}

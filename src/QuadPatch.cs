/*
 * Maintains one node of a quadtree that splits a cube face of a sphere into patches of 33 by 33
 * vertices, and turns valid leaves into Unity meshes with optional colliders. Subdivide,
 * Invalidate, MarkAsValid and PropagateSubdivisions decide which nodes are valid for a camera
 * position. FillArrays then detaches invalid nodes and lists the leaves that need vertices,
 * smoothing or release. GenerateVertices fills double-precision raw arrays in the nested Geometry.
 * SmoothVertexData averages seam vertices with neighbours found through GetPatch, across levels
 * and faces, and picks triangles. UpdateMeshData uploads the result. Smoothing reads the
 * neighbours' raw arrays, so those must be generated first.
 */
using UnityEngine;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Vector3D = TNet.Vector3D;
using Vector2D = TNet.Vector2D;

/// <summary>
/// Single patch of a quadrangular sphere.
/// </summary>

public class QuadPatch
{
	/// <summary>
	/// Number of triangles along each side of a quad patch.
	/// </summary>

	public const int indexWidth = 32;

	/// <summary>
	/// Number of vertices along each side of a quad patch.
	/// </summary>

	public const int vertexWidth = indexWidth + 1;

	/// <summary>
	/// Number of vertices in the quad patch.
	/// </summary>

	public const int vertexCount = vertexWidth * vertexWidth;

	/// <summary>
	/// Selects how GenerateTriangles splits each grid cell. None always keeps one fixed diagonal.
	/// Triangles lets ShouldFlipTriangle choose with a threshold of double.MinValue, so every
	/// vertex counts as above it and the patch-wide shouldFlip diagonal is used. Full passes the
	/// sphere radius squared, so cells are split according to which corners lie beyond that radius.
	/// </summary>
	public enum MeshOptimization
	{
		None,
		Triangles,
		Full,
	}

	/// <summary>
	/// Pairs a shader property ID with a render texture that this patch owns. SetTexture and
	/// ReleaseGeometry destroy the texture when it is replaced or released, and OnWillRenderBlock
	/// binds each entry before rendering.
	/// </summary>
	public struct TextureEntry
	{
		public int propertyID;
		public UnityEngine.RenderTexture texture;
	}

	/// <summary>
	/// Last frame on which a collider was generated.
	/// </summary>

	[System.NonSerialized] static int mLastColliderFrame = -1;

	/// <summary>
	/// Holds everything built for one leaf patch: the GameObject and its Unity components,
	/// double-precision raw arrays that neighbours also read during smoothing, the float lists
	/// uploaded to the mesh, and dirty flags. UpdateMeshData uses those flags to choose between a
	/// full rebuild, a normals-only update or a triangle update.
	/// </summary>
	public class Geometry
	{
		public GameObject go;
		public Mesh mesh;
		public MeshFilter filter;
		public Renderer renderer;
		public Rigidbody rb;
		public MeshCollider collider;

		// For cache rebuilding
		public Vector3D[] rawVertices;
		/// <summary>
		/// Raw arrays are indexed x + y * vertexWidth over the 33 by 33 grid. Indices 0 and 32 are
		/// therefore the ends of the first row, and 1056 and 1088 the ends of the last row.
		/// </summary>
		public Vector3D[] rawNormals;
		public Vector3D[] rawTans;
		public Bounds bounds;

		/// <summary>
		/// The float lists start as zero placeholders from GenerateVertices. SmoothVertexData
		/// overwrites them in place by index, so they must already be at full length.
		/// </summary>
		public List<Vector3> vertices = new List<Vector3>();
		public List<Vector3> normals = new List<Vector3>();
		public List<Vector4> tans = new List<Vector4>();
		public List<Vector4> uv0 = new List<Vector4>();
		public List<Vector4> uv1 = new List<Vector4>();
		public List<int> indices = new List<int>();
		/// <summary>
		/// Bit mask of the stitched edges (left 1, bottom 2, right 4, top 8) used for the current
		/// indices. SetTriangles skips regeneration when the mask is unchanged and indices exist.
		/// </summary>
		public int lastIndexMask;
		/// <summary>
		/// Vertex count at the last upload; a mismatch with vertices.Count forces a full rebuild.
		/// Inside Geometry this name hides the outer constant, so Allocate's capacities use this
		/// field, and SetMeshData writes QuadPatch.vertexCount to reach the constant.
		/// </summary>
		public int vertexCount;
		/// <summary>
		/// Distances from the origin of the lowest and highest raw vertex. GenerateVertices tracks
		/// squared magnitudes and takes the square roots afterwards.
		/// </summary>
		public double minHeight;
		public double maxHeight;

		/// <summary>
		/// SetMeshData clears the first three flags after a full upload, and AddCollider clears
		/// colliderChanged.
		/// </summary>
		public bool verticesChanged;
		public bool normalsChanged;
		public bool indicesChanged;
		public bool colliderChanged;

		/// <summary>
		/// Destroys the GameObject, which takes its components with it, and the mesh. It then drops
		/// the references and empties the lists, keeping the list objects for reuse.
		/// </summary>
		public void Release()
		{
			if (go != null) { Object.Destroy(go); go = null; }
			if (mesh != null) { Object.Destroy(mesh); mesh = null; }
			filter = null;
			renderer = null;
			rb = null;
			collider = null;
			rawVertices = null;
			rawNormals = null;
			rawTans = null;
			vertices.Clear();
			normals.Clear();
			tans.Clear();
			uv0.Clear();
			uv1.Clear();
			indices.Clear();
		}

		/// <summary>
		/// Reuses raw arrays whose length already matches size and keeps their old contents.
		/// GenerateVertices therefore overwrites every element, including zeroing normals and
		/// tangents before they are accumulated.
		/// </summary>
		public void Allocate (int size)
		{
			if (rawVertices == null || rawVertices.Length != size) rawVertices = new Vector3D[size];
			if (rawNormals == null || rawNormals.Length != size) rawNormals = new Vector3D[size];
			if (rawTans == null || rawTans.Length != size) rawTans = new Vector3D[size];
			vertices.Clear();
			normals.Clear();
			tans.Clear();
			uv0.Clear();
			uv1.Clear();
			vertices.Capacity = vertexCount;
			normals.Capacity = vertexCount;
			tans.Capacity = vertexCount;
			uv0.Capacity = vertexCount;
			uv1.Capacity = vertexCount;
		}

		/// <summary>
		/// Calculate the normals.
		/// </summary>

		public void CalculateRawNormals()
		{
			// Accumulates an area-weighted normal per vertex. In every grid cell, each of the four
			// corners forms a triangle with its two cell edges, so each cell contributes both
			// diagonal splits and the result does not depend on the diagonal GenerateTriangles
			// picks. The passes only add, so rawNormals must be zero beforehand.
			Vector3D a, b, c, d;

			// Pass 1 uses corner (x, y) with neighbours x + 1 and y + 1. Later passes swap the
			// Cross operands whenever one edge direction is reversed, so every contribution points
			// to the same side.
			for (int y = 0; y < indexWidth; ++y)
			{
				for (int x = 0; x < indexWidth; ++x)
				{
					int i0 =  y      * vertexWidth + x;
					int i1 =  y      * vertexWidth + x + 1;
					int i2 = (y + 1) * vertexWidth + x;

					a = rawVertices[i0];
					b = rawVertices[i1] - a;
					c = rawVertices[i2] - a;
					d = Vector3D.Cross(c, b);
					rawNormals[i0] += d;
					rawNormals[i1] += d;
					rawNormals[i2] += d;
				}
			}

			// Pass 2 uses corner (x, y) with x + 1 and y - 1, which sees each cell from its corner
			// with larger y and smaller x.
			for (int y = 1; y < vertexWidth; ++y)
			{
				for (int x = 0; x < indexWidth; ++x)
				{
					int i0 =  y      * vertexWidth + x;
					int i1 =  y      * vertexWidth + x + 1;
					int i2 = (y - 1) * vertexWidth + x;

					a = rawVertices[i0];
					b = rawVertices[i1] - a;
					c = rawVertices[i2] - a;
					d = Vector3D.Cross(b, c);
					rawNormals[i0] += d;
					rawNormals[i1] += d;
					rawNormals[i2] += d;
				}
			}

			// Pass 3 uses corner (x, y) with x - 1 and y + 1.
			for (int y = 0; y < indexWidth; ++y)
			{
				for (int x = 1; x < vertexWidth; ++x)
				{
					int i0 =  y      * vertexWidth + x;
					int i1 =  y      * vertexWidth + (x - 1);
					int i2 = (y + 1) * vertexWidth + x;

					a = rawVertices[i0];
					b = rawVertices[i1] - a;
					c = rawVertices[i2] - a;
					d = Vector3D.Cross(b, c);
					rawNormals[i0] += d;
					rawNormals[i1] += d;
					rawNormals[i2] += d;
				}
			}

			// Pass 4 uses corner (x, y) with x - 1 and y - 1.
			for (int y = 1; y < vertexWidth; ++y)
			{
				for (int x = 1; x < vertexWidth; ++x)
				{
					int i0 =  y      * vertexWidth + x;
					int i1 =  y      * vertexWidth + (x - 1);
					int i2 = (y - 1) * vertexWidth + x;

					a = rawVertices[i0];
					b = rawVertices[i1] - a;
					c = rawVertices[i2] - a;
					d = Vector3D.Cross(c, b);
					rawNormals[i0] += d;
					rawNormals[i1] += d;
					rawNormals[i2] += d;
				}
			}

			// Normalizing once, after all passes, lets larger triangles weigh more than smaller
			// ones in the final direction.
			for (int i = 0; i < rawNormals.Length; ++i)
				rawNormals[i].Normalize();
		}

		/// <summary>
		/// Calculate the tangent vectors.
		/// </summary>

		public void CalculateRawTangents()
		{
			// Builds tangents from the grid's +x edges. Cross(normal, Cross(edge, normal)) equals
			// the edge minus its component along the unit normal, so each tangent lies in the
			// surface plane. This needs normalized rawNormals from CalculateRawNormals and a
			// zeroed rawTans. This pass uses the edge from (x, y) to (x + 1, y) and adds the
			// result to three corners of the cell.
			for (int y = 0; y < indexWidth; ++y)
			{
				for (int x = 0; x < indexWidth; ++x)
				{
					int i0 = y * vertexWidth + x;
					int i1 = y * vertexWidth + x + 1;
					int i2 = (y + 1) * vertexWidth + x;

					Vector3D normal = rawNormals[i0];
					Vector3D left = Vector3D.Cross(rawVertices[i1] - rawVertices[i0], normal);
					Vector3D tan = Vector3D.Cross(normal, left);
					rawTans[i0] += tan;
					rawTans[i1] += tan;
					rawTans[i2] += tan;
				}
			}

			// The second pass uses the edge from (x - 1, y) to (x, y), which also points along +x,
			// seen from the opposite corner of each cell. This way every vertex, including (32,
			// 32), gets at least one contribution.
			for (int y = 1; y < vertexWidth; ++y)
			{
				for (int x = 1; x < vertexWidth; ++x)
				{
					int i0 = y * vertexWidth + x;
					int i1 = y * vertexWidth + (x - 1);
					int i2 = (y - 1) * vertexWidth + x;

					Vector3D normal = rawNormals[i0];
					Vector3D side = Vector3D.Cross(rawVertices[i0] - rawVertices[i1], normal);
					Vector3D tan = Vector3D.Cross(normal, side);
					rawTans[i0] += tan;
					rawTans[i1] += tan;
					rawTans[i2] += tan;
				}
			}

			// Only the direction is kept here; the handedness sign is added later in
			// SmoothVertexData as w = -1.
			for (int i = 0; i < rawTans.Length; ++i)
				rawTans[i].Normalize();
		}

		/// <summary>
		/// Create an actual Unity mesh based on all vertices, triangles and UVs.
		/// </summary>
		/// <returns>Whether the mesh was created, rebuilt or had its triangles changed</returns>

		public bool UpdateMeshData (string name, Material[] materials, bool castShadows, double radius, double waterBias, bool reset, CustomMaterialBlock.OnWillRenderBlock onRender = null)
		{
			// On the first call, go must already exist because the MeshFilter and MeshRenderer are
			// added to it. QuadPatch.UpdateMeshData creates it beforehand.
			if (mesh == null)
			{
				// Initial generation
				vertexCount = vertices.Count;
				mesh = new Mesh();
				mesh.name = name;
				// Bounds are widened to the radius only when there are several materials; a radius
				// of 0 tells SetMeshData to skip that step.
				SetMeshData(materials.Length > 1 ? radius : 0);

				filter = go.AddComponent<MeshFilter>();
				filter.mesh = mesh;
				MeshRenderer ren = go.AddComponent<MeshRenderer>();
				renderer = ren;

				// With zero or one material, the materials are assigned as given. Otherwise a
				// patch lying wholly above radius gets only materials[0], one lying wholly below
				// radius minus waterBias gets only materials[1], and anything else gets the full
				// array. Example: radius 100, waterBias 0.5 and heights 99.8 to 99.9 are not above
				// 100, and 99.8 + 0.5 = 100.3 is not below 100, so all materials are used.
				if (materials.Length == 0 || materials.Length == 1)
				{
					ren.sharedMaterials = materials;
					ren.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On :
						UnityEngine.Rendering.ShadowCastingMode.Off;
				}
				else if (minHeight > radius && maxHeight > radius)
				{
					ren.sharedMaterial = materials[0];
					ren.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On :
						UnityEngine.Rendering.ShadowCastingMode.Off;
				}
				else if (minHeight + waterBias < radius && maxHeight + waterBias < radius)
				{
					ren.sharedMaterial = materials[1];
					ren.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On :
						UnityEngine.Rendering.ShadowCastingMode.Off;
				}
				else
				{
					// Only submesh 0 receives triangles, so with more materials than submeshes
					// Unity draws that submesh again with each extra material.
					ren.sharedMaterials = materials;
					ren.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On :
						UnityEngine.Rendering.ShadowCastingMode.Off;
				}

				// The render callback is attached only in this creation branch; rebuilds keep the
				// one registered here.
				if (onRender != null) ren.AddOnRender(onRender, true);
				// A new mesh, a rebuilt mesh or changed triangles all mark the collider for
				// refresh and return true.
				colliderChanged = true;
				return true;
			}
			
			// A rebuild happens when vertices are flagged, the vertex count changed, or reset is
			// passed. mesh.Clear drops the old arrays first, so a smaller vertex array can be
			// assigned without out-of-range indices.
			if (reset || verticesChanged || vertexCount != vertices.Count)
			{
				// Mesh has been updated -- rebuild it
				vertexCount = vertices.Count;
				mesh.Clear();
				SetMeshData(materials.Length > 1 ? radius : 0);
				colliderChanged = true;
				return true;
			}

			// Just update the normals if needed
			if (normalsChanged)
			{
				// A normals-only update does not count as a change for the return value, so it
				// requests no collider refresh.
				mesh.SetNormals(normals);
				mesh.SetTangents(tans);
				normalsChanged = false;
			}

			// Triangle changes alone are uploaded without the vertices. The false argument to
			// SetTriangles leaves the bounds set earlier untouched.
			if (indicesChanged)
			{
				// Update the triangles
				mesh.SetTriangles(indices, 0, false);
				indicesChanged = false;
				colliderChanged = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Add a collider to the generated geometry.
		/// </summary>

		public void AddCollider (bool needsRigidbody)
		{
			// Adds a kinematic, gravity-free Rigidbody once, then binds the mesh collider.
			// Clearing sharedMesh before assigning the same mesh makes the collider take the
			// current mesh data again.
			colliderChanged = false;
			if (rb == null)
			{
				rb = go.AddComponent<Rigidbody>();
				rb.isKinematic = true;
				rb.useGravity = false;
			}

			if (collider == null)
			{
				collider = go.AddComponent<MeshCollider>();
			}
			else
			{
				collider.sharedMesh = null;
			}
			collider.sharedMesh = mesh;
		}

		/// <summary>
		/// Update the mesh vertices, UVs, triangles and normals.
		/// </summary>

		private void SetMeshData (double radius)
		{
			// Uploads the float lists and the bounds computed by SmoothVertexData. Triangles are
			// set with bounds calculation off so the explicit bounds stay.
			mesh.SetVertices(vertices);
			mesh.SetNormals(normals);
			mesh.SetTangents(tans);
			mesh.SetUVs(0, uv0);
			mesh.SetUVs(1, uv1);
			mesh.SetTriangles(indices, 0, false);
			mesh.bounds = bounds;

			// With a non-zero radius, the directions of the four corner vertices (indices 0, 32,
			// 1056 and 1088), scaled to the radius, are added to the bounds. This keeps a surface
			// at that radius over this patch inside them.
			if (radius != 0f)
			{
				float r = (float)radius;
				Bounds b = mesh.bounds;
				b.Encapsulate(vertices[0].normalized * r);
				b.Encapsulate(vertices[indexWidth].normalized * r);
				b.Encapsulate(vertices[QuadPatch.vertexCount - indexWidth - 1].normalized * r);
				b.Encapsulate(vertices[QuadPatch.vertexCount - 1].normalized * r);
				mesh.bounds = b;
			}

			// Clearing the flags here means both first creation and a rebuild leave no normal or
			// triangle update pending.
			verticesChanged = false;
			normalsChanged = false;
			indicesChanged = false;
		}
	}

	/// <summary>
	/// Optional reference to the sphere that spawns this patch.
	/// </summary>

	public QuadSphere sphere;
	/// <summary>
	/// parent is null only for a tree root. Invalidate, FillArrays and CollectValidPatches treat a
	/// null parent as staying valid or present.
	/// </summary>
	public QuadPatch parent;
	/// <summary>
	/// Depth in the tree; sideWidth = 2^level patches per face edge. For example, level 3 gives 8
	/// patches, meshSize 0.125 and halfMeshSize 0.0625.
	/// </summary>
	[System.NonSerialized] public int level;
	/// <summary>
	/// Cube face index, then this patch's column and row on that face at its level, each from 0 to
	/// sideWidth - 1.
	/// </summary>
	[System.NonSerialized] public int side;
	[System.NonSerialized] public int sideX;
	[System.NonSerialized] public int sideY;
	/// <summary>
	/// Lower corner of the patch in face coordinates from 0 to 1. A child with x or y equal to 1
	/// adds its parent's halfMeshSize to the offset.
	/// </summary>
	[System.NonSerialized] public double xOffset;
	[System.NonSerialized] public double yOffset;
	/// <summary>
	/// Set by CachePosition from the patch center. position is used for camera distance and, in
	/// mesh-relative mode, as the GameObject's local position and the vertex origin.
	/// </summary>
	[System.NonSerialized] public Vector3D direction;
	[System.NonSerialized] public Vector3D position;
	QuadPatch mChild0;
	QuadPatch mChild1;
	QuadPatch mChild2;
	QuadPatch mChild3;
	Geometry mGeometry;
	/// <summary>
	/// Whether the patch belongs to the currently wanted tree; FillArrays releases and detaches
	/// invalid non-root patches.
	/// </summary>
	bool mIsValid;
	[System.NonSerialized] public List<TextureEntry> textures;
	[System.NonSerialized] public bool isNew = true;
	/// <summary>
	/// Deepest level reached under this patch by Subdivide, or the level pushed in by
	/// PropagateSubdivisions. A value of -1 means unset and lets propagation pass through.
	/// </summary>
	int mDeepestGeometry = -1;
	/// <summary>
	/// Cached shader property ID for _SideDirection, looked up on the first render and shared by
	/// all patches.
	/// </summary>
	[System.NonSerialized] static int mSideDirection = -1;

	public int sideWidth { get { return 1 << level; } }
	public double meshSize { get { return 1.0 / sideWidth; } }
	public double halfMeshSize { get { return 0.5 / sideWidth; } }
	/// <summary>
	/// Debug name, for example "[2] 3 5 1" for face 2, level 3, column 5, row 1. It is also given
	/// to the GameObject and the mesh.
	/// </summary>
	public string name { get { return "[" + side + "] " + level + " " + sideX + " " + sideY; } }
	public bool hasChildren { get { return (mChild0 != null) || (mChild1 != null) || (mChild2 != null) || (mChild3 != null); } }
	/// <summary>
	/// A Geometry that FillArrays has just created has empty lists, so it does not count as
	/// geometry yet.
	/// </summary>
	public bool hasGeometry { get { return mGeometry != null && mGeometry.vertices.Count != 0; } }
	public bool hasCollider { get { return mGeometry != null && mGeometry.collider != null; } }
	public MeshCollider collider { get { return mGeometry != null ? mGeometry.collider : null; } }

	/// <summary>
	/// Cache all expensive function calls.
	/// </summary>

	public void CachePosition ()
	{
		// Uses the patch center, the offset plus half the size. Without a sphere the patch lies
		// flat on the XZ plane with up as its direction.
		double half = halfMeshSize;
		double sx = xOffset + half;
		double sy = yOffset + half;

		if (sphere != null)
		{
			sphere.GetPatchPosition(side, sx, sy, out position, out direction);
		}
		else
		{
			direction = Vector3D.up;
			position.x = sx;
			position.y = 0;
			position.z = sy;
		}
	}

	/// <summary>
	/// Release all geometry.
	/// </summary>

	public void ReleaseGeometry ()
	{
		// Frees the mesh, objects and owned textures. A valid patch keeps its tree links, so a
		// released interior patch stays in the tree as a parent.
		if (mGeometry != null)
		{
			mGeometry.Release();
			mGeometry = null;
		}

		if (textures != null)
		{
			foreach (var tex in textures)
			{
				if (tex.texture) Object.DestroyImmediate(tex.texture);
			}
			textures = null;
		}

		// An invalid patch is being dropped, so its links and depth marker are cleared.
		if (!mIsValid)
		{
			sphere = null;
			parent = null;
			mDeepestGeometry = -1;
		}
		isNew = true;
	}

	/// <summary>
	/// Destroy this node and all children.
	/// </summary>

	public int Destroy ()
	{
		// Destroys the subtree depth-first and returns the number of nodes removed, this one
		// included. A node with four childless children returns 5.
		int count = 1;

		if (mChild0 != null) { count += mChild0.Destroy(); mChild0 = null; }
		if (mChild1 != null) { count += mChild1.Destroy(); mChild1 = null; }
		if (mChild2 != null) { count += mChild2.Destroy(); mChild2 = null; }
		if (mChild3 != null) { count += mChild3.Destroy(); mChild3 = null; }

		ReleaseGeometry();
		sphere = null;
		parent = null;
		mGeometry = null;
		mIsValid = false;
		mDeepestGeometry = -1;
		return count;
	}

	/// <summary>
	/// Set or assign a texture to the patch.
	/// </summary>

	public void SetTexture (string propertyName, UnityEngine.RenderTexture texture)
	{
		// Replaces the texture of an existing property, destroying the previous one unless it is
		// the same object, or else appends a new entry. TextureEntry is a struct, so the modified
		// copy must be written back into the list.
		int propertyID = Shader.PropertyToID(propertyName);

		if (textures != null)
		{
			for (int i = 0, imax = textures.Count; i < imax; ++i)
			{
				var tex = textures[i];

				if (tex.propertyID == propertyID)
				{
					if (tex.texture)
					{
						if (tex.texture == texture) return;
						Object.DestroyImmediate(tex.texture);
					}
					tex.texture = texture;
					textures[i] = tex;
					return;
				}
			}
		}

		if (textures == null) textures = new List<TextureEntry>();

		TextureEntry entry = new TextureEntry();
		entry.propertyID = propertyID;
		entry.texture = texture;
		textures.Add(entry);
	}

	/// <summary>
	/// Populate the list of vertices.
	/// </summary>

	public void GenerateVertices (bool uvs = true)
	{
		// Builds the 33 by 33 raw grid. Each vertex starts at (x, 0, y) in face coordinates. When
		// a sphere exists, SampleVertex rewrites the vertex through its ref argument, and its
		// return value is stored in uv1.w.
		if (mGeometry == null) mGeometry = new Geometry();
		mGeometry.Allocate(vertexCount);
		// Height extremes start inverted, so the first vertex sets both.
		mGeometry.minHeight = double.MaxValue;
		mGeometry.maxHeight = double.MinValue;

		Vector3D dim0 = Vector3D.zero;
		Vector3D dim1 = Vector3D.zero;
		Vector3 v0 = Vector3.zero;
		Vector4 uv0 = Vector4.zero;
		Vector4 uv1 = Vector4.zero;
		Vector4 tan = Vector4.zero;

		// Equal angles
		double mesh = meshSize;
		// Step between vertices in face coordinates: 1/32 at level 0, 0.25/32 at level 2.
		double inc = mesh / indexWidth;
		double x, y;

		// uv0.xy is normalized within the patch through SkewUV. At ix = 0, x equals xOffset and
		// gives 0; at ix = 32, x equals xOffset + meshSize and gives 1.
		Vector2D start = new Vector2D(QuadSphere.SkewUV(xOffset), QuadSphere.SkewUV(yOffset));
		Vector2D end = new Vector2D(QuadSphere.SkewUV(xOffset + mesh), QuadSphere.SkewUV(yOffset + mesh));
		Vector2D range = end - start;

		for (int iy = 0; iy < vertexWidth; ++iy)
		{
			y = (iy * inc + yOffset);
			uv0.y = (float)((QuadSphere.SkewUV(y) - start.y) / range.y);
			// uv0.zw map the face coordinate from 0..1 to -1..1, scaled by uvScaleZW. The uv
			// locals are reused, so the row value set here carries through every column.
			if (sphere != null) uv0.w = (float)((y*2.0 - 1.0) * sphere.uvScaleZW);
			
			for (int ix = 0; ix < vertexWidth; ++ix)
			{
				x = (ix * inc + xOffset);
				dim0.x = x;
				dim0.y = 0;
				dim0.z = y;
				uv0.x = (float)((QuadSphere.SkewUV(x) - start.x) / range.x);
				if (sphere != null) uv0.z = (float)((x*2.0 - 1.0) * sphere.uvScaleZW);

				if (sphere != null) uv1.w = (float)sphere.SampleVertex(side, ix, iy, ref dim0);

				// Raw normals and tangents are reset to zero because the Calculate methods only
				// accumulate into them. The float lists get zero placeholders that
				// SmoothVertexData later overwrites.
				int index = ix + iy * vertexWidth;
				mGeometry.rawVertices[index] = dim0;
				mGeometry.rawNormals[index] = dim1;
				mGeometry.rawTans[index] = dim1;
				mGeometry.vertices.Add(v0);
				mGeometry.normals.Add(v0);
				mGeometry.tans.Add(tan);
				mGeometry.uv0.Add(uv0);
				mGeometry.uv1.Add(uv1);

				// Squared magnitudes avoid a square root per vertex; the roots are taken once
				// after the loop.
				double mag = dim0.sqrMagnitude;
				if (mGeometry.minHeight > mag) mGeometry.minHeight = mag;
				if (mGeometry.maxHeight < mag) mGeometry.maxHeight = mag;
			}
		}

		// Normals must come first, because the tangents are projected against the normalized
		// normals.
		mGeometry.CalculateRawNormals();
		mGeometry.CalculateRawTangents();

		if (mGeometry.maxHeight != double.MinValue)
		{
			mGeometry.minHeight = System.Math.Sqrt(mGeometry.minHeight);
			mGeometry.maxHeight = System.Math.Sqrt(mGeometry.maxHeight);
		}
		// Marking vertices changed makes the next SmoothVertexData process every vertex and the
		// next upload rebuild the mesh.
		mGeometry.verticesChanged = true;
	}

	/// <summary>
	/// Smooth out the normals and calculate triangle indices.
	/// </summary>

	public void SmoothVertexData ()
	{
		// An edge is stitched to half resolution when the patch GetSibling returns on that side is
		// missing, invalid or at a shallower level. GetSibling needs sphere to be set.
		QuadPatch left = GetSibling(-1, 0, false);
		QuadPatch right = GetSibling(1, 0, false);
		QuadPatch bottom = GetSibling(0, -1, false);
		QuadPatch top = GetSibling(0, 1, false);

		SetTriangles(
			left == null || !left.mIsValid || left.level < level,
			bottom == null || !bottom.mIsValid || bottom.level < level,
			right == null || !right.mIsValid || right.level < level,
			top == null || !top.mIsValid || top.level < level);

		int sw = sideWidth;

		// Coordinates are relative to the mesh
		bool meshRelative = (sphere != null && sphere.vertsRelativeTo == QuadSphere.VertexRelative.Mesh);

		// Bounds are gathered from the final float vertices, so they match what is uploaded.
		Vector3 boundMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
		Vector3 boundMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

		// Calculate normals
		for (int y = 0; y < vertexWidth; ++y)
		{
			for (int x = 0; x < vertexWidth; ++x)
			{
				// Once the vertices have been uploaded, only the border is redone, because
				// neighbours there may have changed; interior vertices keep their earlier values.
				if (!mGeometry.verticesChanged)
				{
					if (x != 0 && x != indexWidth && y != 0 && y != indexWidth) continue;
				}

				// A seam vertex averages the raw positions of the coincident vertices in
				// neighbouring patches and sums their normals; count starts at 1 for this patch's
				// own vertex. Example: vertex (0, 5) with a same-level left neighbour adds that
				// neighbour's (32, 5), giving count 2 and the midpoint.
				int count = 1;
				int i = y * vertexWidth + x;

				Vector3D vertex = mGeometry.rawVertices[i];
				Vector3D normal = mGeometry.rawNormals[i];
				Vector3D tangent = mGeometry.rawTans[i];

				if (x == 0)
				{
					GetVertex(-1, y, ref vertex, ref normal, ref tangent, ref count);

					if (y == 0)
					{
						// The diagonal neighbour is consulted only when this patch corner is not
						// also a corner of the cube face. At a face corner only the edge lookups
						// are used.
						if (sideX != 0 || sideY != 0) GetCornerVertex(x - 1, y - 1, ref vertex, ref normal, ref tangent, ref count);
					}
					else if (y == indexWidth)
					{
						if (sideX != 0 || sideY + 1 < sw) GetCornerVertex(x - 1, y + 1, ref vertex, ref normal, ref tangent, ref count);
					}
				}
				else if (x == indexWidth)
				{
					GetVertex(vertexWidth, y, ref vertex, ref normal, ref tangent, ref count);

					if (y == 0)
					{
						if (sideX + 1 < sw || sideY != 0) GetCornerVertex(x + 1, y - 1, ref vertex, ref normal, ref tangent, ref count);
					}
					else if (y == indexWidth)
					{
						if (sideX + 1 < sw || sideY + 1 < sw) GetCornerVertex(x + 1, y + 1, ref vertex, ref normal, ref tangent, ref count);
					}
				}

				if (y == 0) GetVertex(x, -1, ref vertex, ref normal, ref tangent, ref count);
				else if (y == indexWidth) GetVertex(x, vertexWidth, ref vertex, ref normal, ref tangent, ref count);

				// Dividing by count gives the average position. Both patches on a same-level seam
				// read each other's unsmoothed raw data, so they reach the same average whichever
				// is smoothed first.
				vertex *= (1.0 / count);
				// Normals and tangents are summed and then renormalized, so only their direction
				// matters. Tangents are added only from patches on the same face.
				normal.Normalize();
				tangent.Normalize();

				// In mesh-relative mode, vertices are stored relative to the patch center,
				// matching the GameObject's localPosition set in UpdateMeshData.
				if (meshRelative) vertex -= position;

				Vector3 meshVertex = new Vector3((float)vertex.x, (float)vertex.y, (float)vertex.z);

				if (meshVertex.x < boundMin.x) boundMin.x = meshVertex.x;
				if (meshVertex.y < boundMin.y) boundMin.y = meshVertex.y;
				if (meshVertex.z < boundMin.z) boundMin.z = meshVertex.z;

				if (meshVertex.x > boundMax.x) boundMax.x = meshVertex.x;
				if (meshVertex.y > boundMax.y) boundMax.y = meshVertex.y;
				if (meshVertex.z > boundMax.z) boundMax.z = meshVertex.z;

				mGeometry.vertices[i] = meshVertex;
				mGeometry.normals[i] = new Vector3((float)normal.x, (float)normal.y, (float)normal.z);
				// w = -1 is the handedness sign that Unity shaders use when building the
				// bitangent.
				mGeometry.tans[i] = new Vector4((float)tangent.x, (float)tangent.y, (float)tangent.z, -1f);
			}
		}

		// Setting both flags makes the next UpdateMeshData rebuild the mesh.
		mGeometry.bounds = new Bounds((boundMin + boundMax) * 0.5f, boundMax - boundMin);
		mGeometry.verticesChanged = true;
		mGeometry.normalsChanged = true;
	}

	/// <summary>
	/// Fetch a vertex from the specified edge, as well as pull some of the normal from it.
	/// </summary>

	void GetVertex (int x, int y, ref Vector3D vertex, ref Vector3D normal, ref Vector3D tangent, ref int count)
	{
		// Sides of the neighbor patches already point to their smooth normals
		int sx = x;
		// Finds the neighbour vertex that coincides with (x, y), where one coordinate is -1 or
		// vertexWidth. It adds that vertex's raw position and normal, and its tangent when the
		// neighbour is on the same face. GetPatch rewrites sx and sy into the neighbour's own
		// grid.
		int sy = y;
		QuadPatch patch = GetPatch(ref sx, ref sy);

		if (patch != null && patch.mGeometry != null)
		{
			++count;
			int i = sy * vertexWidth + sx;
			vertex += patch.mGeometry.rawVertices[i];
			normal += patch.mGeometry.rawNormals[i];

			if (patch.side == side) tangent += patch.mGeometry.rawTans[i];

			// A finer neighbour covers this edge with two children. A position such as y = 5 maps
			// to an even child row, here row 10 of the lower child. At the edge midpoint (16),
			// GetPatch lands on row or column 0 of the upper child. The same point is also row or
			// column 32 of the lower child, so that second copy is fetched by stepping -1 from the
			// first.
			if (patch.side == side && patch.level > level)
			{
				// Get the other corner of the current patch, bring in its tangent
				if (sy == 0 && (y << 1) == indexWidth)
				{
					if (x == -1 || x == vertexWidth)
					{
						sy = -1;
						patch = patch.GetPatch(ref sx, ref sy);

						if (patch != null && patch.mGeometry != null)
						{
							++count;
							i = sy * vertexWidth + sx;
							vertex += patch.mGeometry.rawVertices[i];
							normal += patch.mGeometry.rawNormals[i];

							if (patch.side == side) tangent += patch.mGeometry.rawTans[i];
						}
					}
				}
				else if (sx == 0 && (x << 1) == indexWidth)
				{
					if (y == -1 || y == vertexWidth)
					{
						sx = -1;
						patch = patch.GetPatch(ref sx, ref sy);

						if (patch != null && patch.mGeometry != null)
						{
							++count;
							i = sy * vertexWidth + sx;
							vertex += patch.mGeometry.rawVertices[i];
							normal += patch.mGeometry.rawNormals[i];
							if (patch.side == side) tangent += patch.mGeometry.rawTans[i];
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Used only on the corners to determine which edge's vertex to use.
	/// </summary>

	void GetCornerVertex (int x, int y, ref Vector3D vertex, ref Vector3D normal, ref Vector3D tangent, ref int count)
	{
		// Sides of the neighbor patches already point to their smooth normals
		QuadPatch patch = GetPatch(ref x, ref y);

		// Child patches are real -- don't wrap back into them. Wait for them to smooth out.
		if (patch == null) return;

		// Adds the diagonal neighbour's vertex at the patch corner, skipping the found patch's
		// center point (16, 16). If the found patch has no geometry but has children, the lookup
		// moves to the child at the matching corner. x and y are already inside the grid there, so
		// that child's GetPatch returns the child itself.
		if (patch.mGeometry != null)
		{
			// Corner vertices shouldn't be snapped to
			if (((x << 1) != indexWidth || (y << 1) != indexWidth))
			{
				++count;
				int i = y * vertexWidth + x;
				vertex += patch.mGeometry.rawVertices[i];
				normal += patch.mGeometry.rawNormals[i];
				if (patch.side == side) tangent += patch.mGeometry.rawTans[i];
			}
		}
		else if (patch.hasChildren)
		{
			// Corners should always have children
			if (x == 0)
			{
				if (y == 0) patch.mChild0.GetCornerVertex(x, y, ref vertex, ref normal, ref tangent, ref count);
				else if (y == indexWidth) patch.mChild2.GetCornerVertex(x, y, ref vertex, ref normal, ref tangent, ref count);
			}
			else if (x == indexWidth)
			{
				if (y == 0) patch.mChild1.GetCornerVertex(x, y, ref vertex, ref normal, ref tangent, ref count);
				else if (y == indexWidth) patch.mChild3.GetCornerVertex(x, y, ref vertex, ref normal, ref tangent, ref count);
			}
		}
	}

	/// <summary>
	/// Given 'x' and 'y' values, find the patch that lies at that point of the specified patch that's on the edge of it.
	/// 'x' and 'y' values are expected to be 0 or indexWidth. If x or y is -1 or vertexWidth, then the result may be a
	/// patch located on a seam that has to be wrapped around to a different cube side. This is incredibly ugly, but it works.
	/// </summary>

	QuadPatch GetPatch (ref int x, ref int y)
	{
		// Out-of-patch bounds check
		if (x < 0 || y < 0 || x > indexWidth || y > indexWidth)
		{
			// Converts to vertex coordinates across the whole face at this level; sideX 3 with x =
			// -1 gives sx = 98. CubemapWrap may move the coordinates and the face index onto
			// another face. Dividing by vertexWidth then gives the patch column and row, here
			// column 2.
			int s = side;
			int sx = (sideX * vertexWidth + x);
			int sy = (sideY * vertexWidth + y);
			int sw = (1 << level) * vertexWidth;

			QuadSphere.CubemapWrap(ref s, ref sx, ref sy, sw);

			int nsx = sx / vertexWidth;
			int nsy = sy / vertexWidth;

			QuadPatch result;

			// GetChild stops at the deepest valid patch on the way, so the result may be coarser
			// than this level, or may have valid, finer children.
			if (sphere != null)
			{
				result = sphere.GetPatch(s).GetChild(level, nsx, nsy, false);
			}
			else
			{
				// Planet-less version -- wrapping not possible
				result = this;
				for (; result.parent != null; result = result.parent) { }
			}

			if (result != null)
			{
				// Coarser neighbour: odd positions along the edge have no matching vertex in its
				// half-resolution grid, so they return null, and other coordinates are halved.
				// Example: sideX 3, sideY 0, x = -1, y = 10 give sx 98 and sy 10. These map to
				// column 49 % 33 = 16, the middle column of the coarser patch, and row 5.
				if (result.level < level)
				{
					// We got a parent. Adjacent patches don't line up. Return only if it's a corner.
					if (x < 0 || x > indexWidth)
					{
						if (y != -1 && y != vertexWidth && ((y & 1) != 0)) return null;
					}
					else if (x != -1 && x != vertexWidth && ((x & 1) != 0)) return null;

					x = (sx / 2) % vertexWidth;
					y = (sy / 2) % vertexWidth;
					return result;
				}
				else if (result.mChild0 != null && result.mChild0.mIsValid)
				{
					// A child. See which one.
					x = sx % vertexWidth;
					y = sy % vertexWidth;

					// Finer neighbour: the position in the same-level grid picks the quadrant, and
					// the offset is doubled onto that child's grid. For example, x = 32, y = 20
					// selects mChild3 at (32, 8).
					if (x < indexWidth / 2)
					{
						if (y < indexWidth / 2)
						{
							x *= 2;
							y *= 2;
							return result.mChild0;
						}
						else
						{
							x *= 2;
							y = (y - (indexWidth / 2)) * 2;
							return result.mChild2;
						}
					}
					else
					{
						if (y < indexWidth / 2)
						{
							x = (x - (indexWidth / 2)) * 2;
							y *= 2;
							return result.mChild1;
						}
						else
						{
							x = (x - (indexWidth / 2)) * 2;
							y = (y - (indexWidth / 2)) * 2;
							return result.mChild3;
						}
					}
				}
				else
				{
					// No children -- it's the same level.
					x = sx % vertexWidth;
					// Same level: the remainder is the column or row in the neighbour, so sx 98
					// gives 32, its last column.
					y = sy % vertexWidth;
					return result;
				}
			}
			else return null;
		}
		else return this;
	}

	/// <summary>
	/// Generate triangle indices.
	/// </summary>

	public void SetTriangles (bool left, bool bottom, bool right, bool top)
	{
		// Packs the four stitch flags into a mask; for example, left and top stitched give 1 | 8 =
		// 9.
		int leftShift	 = left?		1 : 0;
		int bottomShift  = bottom?		2 : 0;
		int rightShift   = right?		4 : 0;
		int topShift	 = top?			8 : 0;
		int mask = leftShift | bottomShift | rightShift | topShift;

		// An unchanged mask with existing indices means nothing needs regenerating; an empty index
		// list always regenerates.
		if (mask == mGeometry.lastIndexMask && mGeometry.indices.Count != 0) return;
		mGeometry.lastIndexMask = mask;
		
		// Picks the default diagonal from the four patch corners (indices 0, 32, 1056 and 1088):
		// shouldFlip is true when the diagonal from 0 to 1088 is the shorter one.
		Vector3D tl = mGeometry.rawVertices[0];
		Vector3D tr = mGeometry.rawVertices[indexWidth];
		Vector3D bl = mGeometry.rawVertices[vertexCount - vertexWidth];
		Vector3D br = mGeometry.rawVertices[vertexCount - 1];

		bool shouldFlip = (tl - br).sqrMagnitude < (tr - bl).sqrMagnitude;

		mGeometry.indices.Clear();

		// Full optimization passes the radius squared as the threshold for ShouldFlipTriangle;
		// otherwise double.MinValue makes every vertex count as above it. Without a sphere,
		// Triangles optimization is used.
		if (sphere != null)
		{
			GenerateTriangles(mGeometry.rawVertices, mGeometry.indices,
				left, bottom, right, top,
				sphere.meshOptimization,
				shouldFlip, sphere.meshOptimization == MeshOptimization.Full ? sphere.radius * sphere.radius : double.MinValue);
		}
		else
		{
			GenerateTriangles(mGeometry.rawVertices, mGeometry.indices,
				left, bottom, right, top,
				MeshOptimization.Triangles,
				shouldFlip, double.MinValue);
		}
		// The flag lets UpdateMeshData upload only the triangles, and lets FillArrays list the
		// patch for smoothing again.
		mGeometry.indicesChanged = true;
	}

	/// <summary>
	/// Helper function that determines whether a quad needs to be flipped.
	/// </summary>

	static bool ShouldFlipTriangle (Vector3D[] verts, int x0y0, int x1y0, int x0y1, int x1y1, double sqrSeaLevel, bool shouldFlip)
	{
		// Returns true to split the cell along x0y0–x1y1 and false to split along x1y0–x0y1. With
		// all four corners on one side of the threshold, the default shouldFlip is kept. When
		// exactly one corner differs, the diagonal that avoids that corner is chosen. When
		// opposite corners match, the diagonal joins the two at or below the threshold. Two
		// adjacent corners on each side give false.
		bool b00 = verts[x0y0].sqrMagnitude > sqrSeaLevel; // bottom left
		bool b10 = verts[x1y0].sqrMagnitude > sqrSeaLevel; // bottom right
		bool b01 = verts[x0y1].sqrMagnitude > sqrSeaLevel; // top left
		bool b11 = verts[x1y1].sqrMagnitude > sqrSeaLevel; // top right

		// Quick exits
		if (b00 && b10 && b01) return (b11 ? shouldFlip : false); // Can be either way
		else if (!b00 && !b10 && !b01) return (!b11 ? shouldFlip : false); // Can be either way
		else if (b11 && b10 && b01) return false; // Only one way
		else if (b00 && b10 && b11) return true; // Only one way
		else if (b11 && b01 && b00) return true; // Only one way

		// More complicated

		else if (!b11 && !b10 && !b01) return false;
		else if (!b00 && !b10 && !b11) return true;
		else if (!b11 && !b01 && !b00) return true;

		else if (b00 && b11) return false;
		else if (b10 && b01) return true;

		return false;
	}

	/// <summary>
	/// Generate the appropriate triangle indices.
	/// </summary>

	static void GenerateTriangles (Vector3D[] verts, List<int> indices,
		bool left, bool bottom, bool right, bool top,
		MeshOptimization opt = MeshOptimization.None,
		bool shouldFlip = false, double sqrSeaLevel = double.MinValue)
	{
		// w = 31 is the last cell index. Cells 1 to 30 in both directions are interior, and the
		// four side loops cover row 0, row 31, column 0 and column 31.
		int w = indexWidth - 1;

		// Interior -- no seams to worry about here
		for (int y = 1; y < w; ++y)
		{
			// With opt set, interior cells use ShouldFlipTriangle; with None, the first branch
			// (diagonal middle0–middle2) is always taken.
			int row = y * vertexWidth;
			int bottomIdx = row + vertexWidth;
			for (int x = 1; x < w; ++x)
			{
				int left1   = x + 1;
				int middle0 = x + row;
				int middle2 = left1 + bottomIdx;
				int middle1 = left1 + row;
				int middle3 = x + bottomIdx;

				int index0 = middle0;
				int index1 = middle1;
				int index2 = middle2;
				int index3 = middle3;

				if (opt == MeshOptimization.None || ShouldFlipTriangle(verts, middle0, middle1, middle3, middle2, sqrSeaLevel, shouldFlip))
				{
					AddTriangle(indices, index2, index1, index0);
					AddTriangle(indices, index0, index3, index2);
				}
				else
				{
					AddTriangle(indices, index1, index0, index3);
					AddTriangle(indices, index3, index2, index1);
				}
			}
		}

		// Bottom side
		int bottom0 = 0;
		// Bottom row of cells. When this edge is stitched, even x emits a triangle reaching from
		// edge vertex x to x + 2 (index1 + 1), and odd x emits only the inner triangle. Odd edge
		// vertices are then never used, matching a neighbour with half as many. Example: x = 4
		// spans edge vertices 4 and 6; x = 5 adds only (5,1), (6,1), (6,0).
		int bottom1 = vertexWidth;
		for (int x = 0; x < indexWidth; ++x)
		{
			int left1 = x + 1;
			int middle0 = x + bottom0;
			int middle2 = left1 + bottom1;
			int middle1 = left1 + bottom0;
			int middle3 = x + bottom1;

			int index0 = middle0;
			int index1 = middle1;
			int index2 = middle2;
			int index3 = middle3;

			// Unstitched non-corner cells reuse the interior split rule. Corner cells x = 0 and x
			// = w are also visited by the left or right loop, so here only the triangles next to
			// this edge are emitted for them.
			if (opt != MeshOptimization.None && !bottom && x != 0 && x != w)
			{
				if (ShouldFlipTriangle(verts, middle0, middle1, middle3, middle2, sqrSeaLevel, shouldFlip))
				{
					AddTriangle(indices, index2, index1, index0);
					AddTriangle(indices, index0, index3, index2);
				}
				else
				{
					AddTriangle(indices, index1, index0, index3);
					AddTriangle(indices, index3, index2, index1);
				}
			}
			else if ((x & 1) == 0 || (!bottom && x != w))
			{
				if (x != 0 && x != w) AddTriangle(indices, index0, index3, index2);
				AddTriangle(indices, index0, index2, (bottom ? index1 + 1 : index1));
			}
			else
			{
				if (x != 0 && x != w) AddTriangle(indices, index3, index2, index1);
				if (!bottom) AddTriangle(indices, index0, index3, index1);
			}
		}

		// Top side
		int top0 = vertexWidth * w;
		// Top row of cells, with the same stitching mirrored: when stitched, even x reaches from
		// top-edge vertex x to x + 2 (index2 + 1), and odd x adds only the inner triangle.
		int top1 = vertexWidth * indexWidth;
		for (int x = 0; x < indexWidth; ++x)
		{
			int left1  = x + 1;
			int index0 = x + top0;
			int index2 = left1 + top1;
			int index1 = left1 + top0;
			int index3 = x + top1;

			if (opt != MeshOptimization.None && !top && x != 0 && x != w)
			{
				if (ShouldFlipTriangle(verts, index0, index1, index3, index2, sqrSeaLevel, shouldFlip))
				{
					AddTriangle(indices, index2, index1, index0);
					AddTriangle(indices, index0, index3, index2);
				}
				else
				{
					AddTriangle(indices, index1, index0, index3);
					AddTriangle(indices, index3, index2, index1);
				}
			}
			else if (!top && x != 0)
			{
				if (x != 0 && x != w) AddTriangle(indices, index0, index2, index1);
				AddTriangle(indices, index0, index3, index2);
			}
			else if ((x & 1) == 0)
			{
				if (x != 0 && x != w) AddTriangle(indices, index0, index3, index1);
				AddTriangle(indices, index1, index3, (top ? index2 + 1 : index2));
			}
			else
			{
				if (x != 0 && x != w) AddTriangle(indices, index0, index2, index1);
				if (!top) AddTriangle(indices, index0, index3, index2);
			}
		}

		// Left side
		int left1_0 = 0;
		// Left column: index0 and index3 lie on the edge x = 0. When stitched, even y reaches two
		// rows up the edge (index3 + vertexWidth), skipping the odd edge rows.
		int left0_0 = 1;
		for (int y = 0; y < indexWidth; ++y)
		{
			int row = y * vertexWidth;
			int bottomIdx = row + vertexWidth;
			int index0 = left1_0 + row;
			int index2 = left0_0 + bottomIdx;
			int index1 = left0_0 + row;
			int index3 = left1_0 + bottomIdx;

			if (opt != MeshOptimization.None && !left && y != 0 && y != w)
			{
				if (ShouldFlipTriangle(verts, index0, index1, index3, index2, sqrSeaLevel, shouldFlip))
				{
					AddTriangle(indices, index2, index1, index0);
					AddTriangle(indices, index0, index3, index2);
				}
				else
				{
					AddTriangle(indices, index1, index0, index3);
					AddTriangle(indices, index3, index2, index1);
				}
			}
			else if ((y & 1) == 0 || (!left && y != w))
			{
				AddTriangle(indices, index0, (left ? index3 + vertexWidth : index3), index2);
				if (y != 0 && y != w) AddTriangle(indices, index0, index2, index1);
			}
			else
			{
				if (!left) AddTriangle(indices, index0, index3, index1);
				if (y != 0 && y != w) AddTriangle(indices, index3, index2, index1);
			}
		}

		// Right side
		int right0 = w;
		// Right column: index1 and index2 lie on the edge x = 32. When stitched, even y reaches
		// from edge row y to y + 2 (index2 + vertexWidth).
		int right1 = indexWidth;

		for (int y = 0; y < indexWidth; ++y)
		{
			int row = y * vertexWidth;
			int bottomIdx = row + vertexWidth;
			int index0 = right0 + row;
			int index2 = right1 + bottomIdx;
			int index1 = right1 + row;
			int index3 = right0 + bottomIdx;

			if (opt != MeshOptimization.None && !right && y != 0 && y != w)
			{
				if (ShouldFlipTriangle(verts, index0, index1, index3, index2, sqrSeaLevel, shouldFlip))
				{
					AddTriangle(indices, index2, index1, index0);
					AddTriangle(indices, index0, index3, index2);
				}
				else
				{
					AddTriangle(indices, index1, index0, index3);
					AddTriangle(indices, index3, index2, index1);
				}
			}
			else if (!right && y != 0)
			{
				AddTriangle(indices, index0, index2, index1);
				if (y != 0 && y != w) AddTriangle(indices, index0, index3, index2);
			}
			else if ((y & 1) == 0)
			{
				AddTriangle(indices, index3, (right ? index2 + vertexWidth : index2), index1);
				if (y != 0 && y != w) AddTriangle(indices, index1, index0, index3);
			}
			else
			{
				if (!right) AddTriangle(indices, index0, index2, index1);
				if (y != 0 && y != w) AddTriangle(indices, index0, index3, index2);
			}
		}
	}

	/// <summary>
	/// Helper function to add a triangle.
	/// </summary>

	static void AddTriangle (List<int> indices, int a, int b, int c)
	{
		// Indices are appended in the order given, which sets each triangle's winding.
		indices.Add(a);
		indices.Add(b);
		indices.Add(c);
	}

	/// <summary>
	/// Callback function that changes shader parameters on the fly, right before rendering.
	/// </summary>

	void OnWillRenderBlock (MaterialPropertyBlock block)
	{
		// Runs when this patch's renderer is drawn. It binds the face direction, then every owned
		// texture, then calls the sphere's custom callback. It uses sphere without a check;
		// UpdateMeshData registers this callback only after confirming a sphere exists.
		if (mSideDirection == -1) mSideDirection = Shader.PropertyToID("_SideDirection");
		block.SetVector(mSideDirection, QuadSphere.GetSideDirection(side));

		if (textures != null)
		{
			foreach (var tex in textures)
				block.SetTexture(tex.propertyID, tex.texture);
		}

		if (sphere.onCustomRender != null) sphere.onCustomRender(block);
	}

	/// <summary>
	/// Release the existing mesh and regenerate it.
	/// Returns whether the mesh could be updated, false if the operation has been skipped due to lack of resources.
	/// </summary>

	public bool UpdateMeshData(int currentFrame)
	{
		// Only a patch with a Geometry builds a mesh; otherwise the call passes to the children
		// and reports whether any of them returned true. true means a collider for this patch is
		// still pending. That happens when instant colliders are off after a mesh change, or when
		// another patch already built a collider this frame.
		if (mGeometry != null)
		{
			// This should never happen
			if (sphere == null)
			{
				Debug.LogError("Sphere missing");
				return false;
			}

			// altitudeRange only grows here. For example, radius 100 with heights 99.5 to 101
			// widens it to at least -0.5..1.
			double minAlt = mGeometry.minHeight - sphere.radius;
			double maxAlt = mGeometry.maxHeight - sphere.radius;

			// Keep track of the altitude range
			if (sphere.altitudeRange.x > minAlt) sphere.altitudeRange.x = minAlt;
			if (sphere.altitudeRange.y < maxAlt) sphere.altitudeRange.y = maxAlt;

			if (mGeometry.go == null)
			{
				// The GameObject is created on first use as a child of the sphere. In
				// mesh-relative mode it sits at the patch center, matching the vertices shifted in
				// SmoothVertexData.
				mGeometry.go = NGUITools.AddChild(sphere.gameObject, false);
				mGeometry.go.name = name;

				if (sphere.vertsRelativeTo == QuadSphere.VertexRelative.Mesh)
				{
					mGeometry.go.transform.localPosition = position;
				}
			}

			// waterBias is scaled by the radius before Geometry compares heights. The render
			// callback is registered only when useOnRender is set.
			if (sphere.useOnRender ? mGeometry.UpdateMeshData(name, sphere.GetMaterials(side), sphere.castShadows, sphere.radius, sphere.waterBias * sphere.radius, false, OnWillRenderBlock) :
				mGeometry.UpdateMeshData(name, sphere.GetMaterials(side), sphere.castShadows, sphere.radius, sphere.waterBias * sphere.radius, false))
			{
				// Only the deepest colliderLevels levels get colliders: with levels 10 and
				// colliderLevels 3, patches at level 7 and deeper qualify.
				if ((level + sphere.colliderLevels >= sphere.levels))
				{
					if (!sphere.instantColliders) return true;
					mGeometry.AddCollider(sphere.patchesNeedRB);
				}
				return false;
			}
			else if (mGeometry.colliderChanged && (level + sphere.colliderLevels >= sphere.levels))
			{
				// mLastColliderFrame is static, so across all patches at most one collider is
				// built per frame through this branch; the others return true to be retried.
				if (mLastColliderFrame < currentFrame)
				{
					mGeometry.AddCollider(sphere.patchesNeedRB);
					mLastColliderFrame = currentFrame;
				}
				else
				{
					return true;
				}
				return false;
			}
		}
		else if (hasChildren)
		{
			// Every child is updated, even after one has reported pending work.
			bool updated = false;
			if (mChild0.UpdateMeshData(currentFrame)) updated = true;
			if (mChild1.UpdateMeshData(currentFrame)) updated = true;
			if (mChild2.UpdateMeshData(currentFrame)) updated = true;
			if (mChild3.UpdateMeshData(currentFrame)) updated = true;
			return updated;
		}
		return false;
	}

	/// <summary>
	/// Retrieve a child, possibly by creating one if missing.
	/// </summary>

	public QuadPatch GetChild (int desiredLevel, int sx, int sy, bool createIfMissing = false)
	{
		// half is half the number of patches per face edge at desiredLevel (4 for level 3), and
		// sx, sy are that level's column and row. The quadrant arithmetic treats this patch as
		// covering the whole face, as a root does.
		return GetChild(desiredLevel, sx, sy, (1 << desiredLevel) >> 1, createIfMissing);
	}

	/// <summary>
	/// Retrieve a child, possibly by creating one if missing.
	/// </summary>

	QuadPatch GetChild (int desiredLevel, int sx, int sy, int half, bool createIfMissing = false)
	{
		// Walks down one quadrant per level, subtracting half from coordinates in the upper half.
		// Without createIfMissing it stops at the deepest patch whose needed child is missing or
		// invalid, so the result can be shallower than desiredLevel. An invalid non-root start
		// returns null. Example: level 3, sx 5, sy 2 goes through mChild1, mChild2, mChild1.
		if (!mIsValid && parent != null && !createIfMissing) return null;

		QuadPatch patch = this;

		for (;;)
		{
			if (patch.level >= desiredLevel) return patch;

			// Find a quadrant to recurse through
			if (sx < half)
			{
				if (sy < half)
				{
					half >>= 1;

					// CreateChildren also marks all four children valid, so in this mode the walk
					// always reaches desiredLevel.
					if (createIfMissing) patch.CreateChildren();
					else if (patch.mChild0 == null || !patch.mChild0.mIsValid) return patch;

					patch = patch.mChild0;
				}
				else
				{
					sy -= half;
					half >>= 1;

					if (createIfMissing) patch.CreateChildren();
					else if (patch.mChild2 == null || !patch.mChild2.mIsValid) return patch;

					patch = patch.mChild2;
				}
			}
			else
			{
				if (sy < half)
				{
					sx -= half;
					half >>= 1;

					if (createIfMissing) patch.CreateChildren();
					else if (patch.mChild1 == null || !patch.mChild1.mIsValid) return patch;

					patch = patch.mChild1;
				}
				else
				{
					sy -= half;
					sx -= half;
					half >>= 1;

					if (createIfMissing) patch.CreateChildren();
					else if (patch.mChild3 == null || !patch.mChild3.mIsValid) return patch;

					patch = patch.mChild3;
				}
			}
		}
	}

	void CreateChildren ()
	{
		// Existing children are kept and only missing ones are made. All four are marked valid
		// again, reviving any that Invalidate had cleared. Child numbers are 0 (x 0, y 0), 1 (x 1,
		// y 0), 2 (x 0, y 1) and 3 (x 1, y 1).
		if (mChild0 == null) mChild0 = AddChild(0, 0);
		if (mChild1 == null) mChild1 = AddChild(1, 0);
		if (mChild2 == null) mChild2 = AddChild(0, 1);
		if (mChild3 == null) mChild3 = AddChild(1, 1);

		mChild0.mIsValid = true;
		mChild1.mIsValid = true;
		mChild2.mIsValid = true;
		mChild3.mIsValid = true;
	}

	/// <summary>
	/// Retrieve a child, possibly by creating one if missing.
	/// </summary>

	public QuadPatch GetChildByPosition (int desiredLevel, double fx, double fy, bool createIfMissing = false)
	{
		// Descends by comparing face coordinates (0 to 1) with this patch's midpoint; fx 0.7 at a
		// level 0 patch goes to mChild1 or mChild3. It stops when a needed child is missing but
		// does not check validity.
		if (level >= desiredLevel) return this;

		double half = halfMeshSize;

		if (fx < xOffset + half)
		{
			if (fy < yOffset + half)
			{
				if (createIfMissing) CreateChildren();
				return (mChild0 != null) ? mChild0.GetChildByPosition(desiredLevel, fx, fy, createIfMissing) : this;
			}
			else
			{
				if (createIfMissing) CreateChildren();
				return (mChild2 != null) ? mChild2.GetChildByPosition(desiredLevel, fx, fy, createIfMissing) : this;
			}
		}
		else
		{
			if (fy < yOffset + half)
			{
				if (createIfMissing) CreateChildren();
				return (mChild1 != null) ? mChild1.GetChildByPosition(desiredLevel, fx, fy, createIfMissing) : this;
			}
			else
			{
				if (createIfMissing) CreateChildren();
				return (mChild3 != null) ? mChild3.GetChildByPosition(desiredLevel, fx, fy, createIfMissing) : this;
			}
		}
	}
	
	/// <summary>
	/// Add a child to the current node.
	/// </summary>

	QuadPatch AddChild (int x, int y)
	{
		// Without a sphere, no child is made and null is returned.
		if (sphere == null)
		{
			Debug.LogError("Sphere is missing on " + name);
			return null;
		}

		QuadPatch child = new QuadPatch();
		child.parent = this;
		// The child takes the lower or upper half: x = 1 at xOffset 0.25 and level 1 gives 0.25 +
		// 0.25 = 0.5. Its column becomes sideX * 2 + 1.
		child.xOffset = ((x == 0) ? xOffset : xOffset + halfMeshSize);
		child.yOffset = ((y == 0) ? yOffset : yOffset + halfMeshSize);
		child.sphere = sphere;
		child.side = side;
		child.sideX = sideX * 2 + x;
		child.sideY = sideY * 2 + y;
		child.level = level + 1;
		child.mIsValid = true;
		child.isNew = true;
		child.CachePosition();
		return child;
	}

	/// <summary>
	/// Invalidate the quad. It can no longer be rendered. This is much faster than having to recursively delete everything.
	/// </summary>
	
	public void Invalidate ()
	{
		// Roots stay valid. Every other patch in the subtree is marked invalid but keeps its
		// geometry and links until FillArrays releases and detaches it, or until Subdivide,
		// MarkAsValid or PropagateSubdivisions marks it valid again.
		mIsValid = parent == null;
		mDeepestGeometry = -1;

		if (mChild0 != null) mChild0.Invalidate();
		if (mChild1 != null) mChild1.Invalidate();
		if (mChild2 != null) mChild2.Invalidate();
		if (mChild3 != null) mChild3.Invalidate();
	}

	/// <summary>
	/// Calculate the distance to the camera and see how deep we need to subdivide.
	/// </summary>

	int GetExpectedSubdivisionLevel (ref Vector3D localPos, ref Vector3D dir)
	{
		if (sphere == null) return 0;
		// Takes the closest of the four child centers to localPos, using GetChildPosition for
		// children that do not exist yet. The sphere then maps that squared distance to a level.
		Vector3D d0 = ((mChild0 != null) ? mChild0.position : GetChildPosition(0, 0)) - localPos;
		Vector3D d1 = ((mChild1 != null) ? mChild1.position : GetChildPosition(1, 0)) - localPos;
		Vector3D d2 = ((mChild2 != null) ? mChild2.position : GetChildPosition(0, 1)) - localPos;
		Vector3D d3 = ((mChild3 != null) ? mChild3.position : GetChildPosition(1, 1)) - localPos;

		double sqrMag = d0.sqrMagnitude;
		double d1Mag = d1.sqrMagnitude;
		if (sqrMag > d1Mag) sqrMag = d1Mag;

		double d2Mag = d2.sqrMagnitude;
		if (sqrMag > d2Mag) sqrMag = d2Mag;

		double d3Mag = d3.sqrMagnitude;
		if (sqrMag > d3Mag) sqrMag = d3Mag;

		return sphere.GetObservedLevelByDistanceSquared(sqrMag);
	}

	/// <summary>
	/// Mark this patch as valid.
	/// </summary>

	public void MarkAsValid ()
	{
		// Marks this patch valid, and marks all four children of each ancestor valid, so the
		// siblings along the path stay in the tree and the ancestors' areas stay covered.
		mIsValid = true;

		for (QuadPatch parent = this.parent; parent != null; parent = parent.parent)
		{
			parent.mChild0.mIsValid = true;
			parent.mChild1.mIsValid = true;
			parent.mChild2.mIsValid = true;
			parent.mChild3.mIsValid = true;
		}
	}

	/// <summary>
	/// Mark this patch as valid and make sure the neighbors of its parent are subdivided as well.
	/// </summary>

	public void PropagateSubdivisions()
	{
		// Makes the four same-level neighbours of this patch's parent exist and be valid, through
		// GetSibling with createIfMissing, then repeats upward from each of them. This keeps the
		// area around this patch available no more than one level coarser.
		mIsValid = true;

		if (parent != null)
		{
			int deepest = level - 1;
			parent.GetSibling(-1, 0, true).PropagateSubdivisions(deepest);
			parent.GetSibling( 1, 0, true).PropagateSubdivisions(deepest);
			parent.GetSibling(0, -1, true).PropagateSubdivisions(deepest);
			parent.GetSibling(0,  1, true).PropagateSubdivisions(deepest);
		}
	}

	void PropagateSubdivisions(int deepest)
	{
		// mDeepestGeometry acts as a visited marker: a patch already reached with this level or a
		// deeper one is skipped, which ends the spread. From a level 5 patch, the parent's
		// neighbours get 4, their parents' neighbours get 3, and so on.
		if (mDeepestGeometry < deepest)
		{
			mIsValid = true;
			mDeepestGeometry = deepest;

			if (parent != null)
			{
				int parentLevel = level - 1;
				parent.GetSibling(-1, 0, true).PropagateSubdivisions(parentLevel);
				parent.GetSibling( 1, 0, true).PropagateSubdivisions(parentLevel);
				parent.GetSibling(0, -1, true).PropagateSubdivisions(parentLevel);
				parent.GetSibling(0,  1, true).PropagateSubdivisions(parentLevel);
			}
		}
	}

	/// <summary>
	/// Collect a list of patches that are still visible on the cube sides. O(N) recursive function.
	/// </summary>

	public bool FillArrays (TNet.List<QuadPatch> needsVertices, TNet.List<QuadPatch> needsNormals, TNet.List<QuadPatch> needsRelease)
	{
		// Check to see if there are possible children that need to be removed
		if (mChild0 != null && !mChild0.FillArrays(needsVertices, needsNormals, needsRelease)) mChild0 = null;
		// Post-order pass: a child that returns false has already been listed for release and is
		// dropped from the tree here.
		if (mChild1 != null && !mChild1.FillArrays(needsVertices, needsNormals, needsRelease)) mChild1 = null;
		if (mChild2 != null && !mChild2.FillArrays(needsVertices, needsNormals, needsRelease)) mChild2 = null;
		if (mChild3 != null && !mChild3.FillArrays(needsVertices, needsNormals, needsRelease)) mChild3 = null;

		if (mIsValid)
		{
			// A valid leaf without raw vertices needs both generation and smoothing; one with
			// changed indices only needs smoothing again. A valid patch that has children but
			// still holds geometry is listed for release.
			if (mChild0 == null && mChild1 == null && mChild2 == null && mChild3 == null)
			{
				if (mGeometry == null) mGeometry = new Geometry();
				if (mGeometry.rawVertices == null)
				{
					needsVertices.Add(this);
					needsNormals.Add(this);
				}
				else if (mGeometry.indicesChanged)
				{
					needsNormals.Add(this);
				}
			}
			else if (mGeometry != null)
			{
				needsRelease.Add(this);
			}
		}
		else if (parent != null)
		{
			// An invalid non-root patch is listed for release and returns false, so its parent
			// drops it; invalid roots remain in place.
			needsRelease.Add(this);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Collect the deepest valid patches, falling back to the parent when this patch is no longer valid.
	/// </summary>

	internal void CollectValidPatches(TNet.List<QuadPatch> list)
	{
		// When mChild0 is valid, the valid children are visited. Otherwise this patch is added if
		// it is valid or a root, and an invalid non-root patch defers to its parent.
		if (mChild0 != null && mChild0.mIsValid)
		{
			if (mChild0.mIsValid) mChild0.CollectValidPatches(list);
			if (mChild1.mIsValid) mChild1.CollectValidPatches(list);
			if (mChild2.mIsValid) mChild2.CollectValidPatches(list);
			if (mChild3.mIsValid) mChild3.CollectValidPatches(list);
		}
		else if (mIsValid || parent == null)
		{
			list.Add(this, true);
		}
		else parent.CollectValidPatches(list);
	}

	/// <summary>
	/// Retrieve the specified sibling patch. X and Y parameters are relative here, so you need to specify -1, 0 and 1 as values.
	/// </summary>

	public QuadPatch GetSibling (int x, int y, bool createIfMissing)
	{
		// The offsets are added to this patch's column and row at its own level. The sphere does
		// the lookup, including any creation, so sphere must be set.
		return sphere.GetPatch(side, level, x + sideX, y + sideY, createIfMissing);
	}

	/// <summary>
	/// Shared scratch patch that every GetChildPosition call overwrites.
	/// </summary>
	static QuadPatch mDummy = new QuadPatch();

	/// <summary>
	/// Position the child would have if it were subdivided.
	/// </summary>

	Vector3D GetChildPosition (int x, int y)
	{
		// Fills the scratch patch the way AddChild fills a new child, without allocating, and
		// returns its cached center.
		mDummy.xOffset = ((x == 0) ? xOffset : xOffset + halfMeshSize);
		mDummy.yOffset = ((y == 0) ? yOffset : yOffset + halfMeshSize);
		mDummy.sphere = sphere;
		mDummy.side = side;
		mDummy.sideX = sideX * 2 + x;
		mDummy.sideY = sideY * 2 + y;
		mDummy.level = level + 1;
		mDummy.CachePosition();
		return mDummy.position;
	}

	/// <summary>
	/// Update the patch's position based on the camera's local position. Returns the deepest level it had to go.
	/// </summary>

	public int Subdivide (ref Vector3D localPos, ref Vector3D dir, TNet.List<QuadPatch> deepestPatchList, int deepest)
	{
		// Marks this patch valid and clamps the wanted level to deepest. It then either creates
		// four children and recurses, or becomes a leaf added to deepestPatchList. The result is
		// the deepest leaf level below, so children reaching 4, 5, 5 and 4 give 5. Children left
		// from earlier calls below a leaf are not visited here.
		mIsValid = true;

		// Desired subdivision level
		int wantedLevel = GetExpectedSubdivisionLevel(ref localPos, ref dir);
		if (wantedLevel > deepest) wantedLevel = deepest;

		// Since the result is valid, we want children and specify that we are interested in them
		if (level < wantedLevel)
		{
			CreateChildren();

			int deepest0 = mChild0.Subdivide(ref localPos, ref dir, deepestPatchList, deepest);
			int deepest1 = mChild1.Subdivide(ref localPos, ref dir, deepestPatchList, deepest);
			int deepest2 = mChild2.Subdivide(ref localPos, ref dir, deepestPatchList, deepest);
			int deepest3 = mChild3.Subdivide(ref localPos, ref dir, deepestPatchList, deepest);

			// Stored as mDeepestGeometry, which PropagateSubdivisions compares against.
			mDeepestGeometry = deepest0;
			if (mDeepestGeometry < deepest1) mDeepestGeometry = deepest1;
			if (mDeepestGeometry < deepest2) mDeepestGeometry = deepest2;
			if (mDeepestGeometry < deepest3) mDeepestGeometry = deepest3;
			return mDeepestGeometry;
		}
		else
		{
			mDeepestGeometry = level;
			if (deepestPatchList != null) deepestPatchList.Add(this, true);
		}
		return mDeepestGeometry;
	}
}

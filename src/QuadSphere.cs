using UnityEngine;
using System.Threading;
using TNet;
using System;

/// <summary>
/// Simple quad sphere renderer. Spits out 6 quads that have subdivided versions if they get close to the observer's position.
/// </summary>

public class QuadSphere : MonoBehaviour
{
	public enum VertexRelative
	{
		Sphere,
		Mesh,
	}

	[Tooltip("Whether the terrain meshes will cast shadows or not")]
	public bool castShadows = false;

	[Tooltip("How many deepest levels will generate colliders. For example '2' means 2 deepest levels. 0 means no colliders will be generated.")]
	public int colliderLevels = 0;

	[Tooltip("Generating colliders instantly is likely to add a notable stutter")]
	public bool instantColliders = false;

	[Tooltip("Generally this will be either the player's avatar, spaceship, or the camera itself")]
	public Transform observer = null;

	[Tooltip("Add extra density to meshes close to the observer")]
	public bool extraDensity = false;

	[Tooltip("Ideally, planetary materials should be unique per planet. In such cases, it's much more efficient to update material properties per material rather than per renderer.")]
	public bool useOnRender = false;

	[Tooltip("When two materials are used, the second material is assumed to be water. By default, terrain tiles below the water plane are not rendered. This bias lets you adjust the height at which the terrain tiles are no longer rendered. This value is multiplied by the radius.")]
	public double waterBias = 0.0;

	[Header("Materials")]

	[Tooltip("Main material used by the entire sphere. If desired, optional custom materials will be used per side instead.")]
	public Material material;

	public Material[] materialsNX;
	public Material[] materialsPX;
	public Material[] materialsNY;
	public Material[] materialsPY;
	public Material[] materialsNZ;
	public Material[] materialsPZ;

	public delegate void OnCreatePatch (QuadPatch patch);
	public delegate double TransformVertexFunc (int side, double fx, double fy, ref Vector3D normal);

	[Header("Configuration")]

	[Tooltip("Radius of the generated sphere")]
	public double radius = 1.0;

	[Tooltip("Maximum number of subdivision levels")]
	public int levels = 10;

	[Header("Advanced")]
	[Tooltip("Whether mesh vertices will be generated relative to the center of the sphere, or the center of the generated mesh.")]
	public VertexRelative vertsRelativeTo = VertexRelative.Mesh;

	[Tooltip("Whether triangles will be optimized, reducing long triangles and improving the jagginess of the coast lines")]
	public QuadPatch.MeshOptimization meshOptimization = QuadPatch.MeshOptimization.Triangles;

	[Tooltip("Simple optimization: hide the sun while inside a thick atmosphere")]
	public bool hideSunInAtmosphere = true;

	[Tooltip("Scaling factor applied to the UV0.xy coordinates. Keep this power-of-two.")]
	public double uvScaleXY = 1.0;

	[Tooltip("Scaling factor applied to the UV0.zw coordinates. Keep this power-of-two.")]
	public double uvScaleZW = 1.0;

	[NonSerialized] public double heightUnderObserver;
	[NonSerialized] public Vector3D localObserverDirection = Vector3D.back;
	[NonSerialized] public double localObserverDistance = 1.0;
	[NonSerialized] public Vector2D altitudeRange;

	List<QuadPatch> mVisible = new List<QuadPatch>();
	List<QuadPatch> mOldVisible = new List<QuadPatch>();
	List<QuadPatch> mDeepestPatchList = new List<QuadPatch>();
	List<QuadPatch> mNeedsVertices = new List<QuadPatch>();
	List<QuadPatch> mNeedsNormals = new List<QuadPatch>();
	List<QuadPatch> mNeedsRelease = new List<QuadPatch>();
	List<IUpdateable> mUpdateable = new List<IUpdateable>();

	Transform mTrans;
	Rigidbody mRb;
	AffectedByFloatingOrigin mAFO;
	[NonSerialized] Material[] mTemp;

	QuadPatch[] mPatches;
	[NonSerialized] int mLastLevel = -1;
	double[] mSubdivisions = null;
	double[] mSubdivisions2 = null;
	static int mCPUCores = Mathf.Max(2, System.Environment.ProcessorCount);
	bool mFirstVertexUpdate = false;
	int mUpdateState = 0;
	bool mNeedsUpdate = false;
	int mGenVerticesThreads = 0;
	int mGenNormalsThreads = 0;
	[NonSerialized] float mNextVisUpdate = 0f;
	[NonSerialized] float mNextHeightUpdate = 0f;
	[NonSerialized] bool mStarted = false;

	static QuaternionD[] mSideRotations = new QuaternionD[]
	{
		(QuaternionD)Quaternion.Euler(-90f, 90f, 0f),
		(QuaternionD)Quaternion.Euler(-90f, -90f, 0f),
		(QuaternionD)Quaternion.Euler(0, 180f, 180f),
		(QuaternionD)Quaternion.Euler(0, 0f, 0f),
		(QuaternionD)Quaternion.Euler(-90f, 0f, 0f),
		(QuaternionD)Quaternion.Euler(-90f, 180f, 0f),
	};

	[NonSerialized] public CustomMaterialBlock.OnWillRenderBlock onCustomRender;

	public OnCreatePatch onCreatePatch;
	public TransformVertexFunc onSampleHeight;

	/// <summary>
	/// Observer's local height above the ground beneath it.
	/// </summary>

	public double localObserverHeight { get { return localObserverDistance - heightUnderObserver; } }

	/// <summary>
	/// Observer's height above the sphere's surface, relative to the radius and clamped to the 0-1 range.
	/// </summary>

	public double observerRelativeHeight
	{
		get
		{
			// One atmosphere equals 2.5% of the radius. For example, with radius 1000, a distance
			// of 1012.5 gives 0.5. A flat surface uses 25000 units instead.
			double height = radius;
			if (height != 0)
				return MathD.Clamp01((localObserverDistance - height) / (height * 0.025));
			return MathD.Clamp01(localObserverDistance / 25000.0);
		}
	}

	/// <summary>
	/// Cached transform's position.
	/// </summary>

	public Vector3 localPosition { get { if (mTrans == null) mTrans = transform; return mTrans.position; } }

	/// <summary>
	/// Cached object's true position. Should ALWAYS be used instead of transform.position.
	/// </summary>

	public Vector3D position { get { return (mAFO != null) ? mAFO.truePosition : (Vector3D)(mTrans.position); } }

	/// <summary>
	/// Cached transform's rotation.
	/// </summary>

	public QuaternionD rotation { get { return (QuaternionD)mTrans.rotation; } }

	/// <summary>
	/// Number of patches currently in existence.
	/// </summary>

	public int nodes { get; private set; }

	/// <summary>
	/// Get a material block of the specified side (0 = NX, 1 = PX, 2 = NY, 3 = PY, 4 = NZ, 5 = PZ)
	/// </summary>

	public Material[] GetMaterials (int side)
	{
		if (material != null && mTemp == null)
		{
			mTemp = new Material[1];
			mTemp[0] = material;
		}

		switch (side)
		{
			case 0: return materialsNX != null && materialsNX.Length > 0 ? materialsNX : mTemp;
			case 1: return materialsPX != null && materialsPX.Length > 0 ? materialsPX : mTemp;
			case 2: return materialsNY != null && materialsNY.Length > 0 ? materialsNY : mTemp;
			case 3: return materialsPY != null && materialsPY.Length > 0 ? materialsPY : mTemp;
			case 4: return materialsNZ != null && materialsNZ.Length > 0 ? materialsNZ : mTemp;
			case 5: return materialsPZ != null && materialsPZ.Length > 0 ? materialsPZ : mTemp;
		}
		return null;
	}

	public static Vector3 GetSideDirection (int side)
	{
		switch (side)
		{
			case 0: return new Vector3(-1, 0, 0);
			case 1: return new Vector3(1, 0, 0);
			case 2: return new Vector3(0, -1, 0);
			case 3: return new Vector3(0, 1, 0);
			case 4: return new Vector3(0, 0, -1);
		}
		return new Vector3(0, 0, 1);
	}

	/// <summary>
	/// Determine the observed level by squared distance.
	/// </summary>

	public int GetObservedLevelByDistanceSquared (double distance)
	{
		if (levels > 0)
		{
			// Thresholds are built once from the radius and levels. Changing either after the
			// first call has no effect.
			if (mSubdivisions == null)
			{
				mSubdivisions = new double[levels];
				mSubdivisions2 = new double[levels];

				double size = radius;
				if (size == 0)
					size = 1000000.0;
				double sizeD = size * 2.0;

				for (int i = 0; i < levels; ++i)
				{
					// Level i starts below a distance of 2*radius/2^i. For example, with radius
					// 1000, the thresholds are 2000, 1000, 500, and so on. The squared values are
					// compared, so the caller must pass a squared distance.
					mSubdivisions[i] = sizeD;
					mSubdivisions2[i] = sizeD * sizeD;
					sizeD *= 0.5;
				}
			}

			for (int i = 0; i < levels; ++i)
			{
				if (distance > mSubdivisions2[i]) return i;
			}

			// Anything closer than the last threshold is clamped to the deepest level.
			return levels - 1;
		}
		return 0;
	}

	/// <summary>
	/// Determine the observed level based on the observer's position.
	/// </summary>

	public int observedLevel 
	{
		get
		{
			double dist = localObserverHeight;
			return GetObservedLevelByDistanceSquared(dist * dist);
		}
	}

	/// <summary>
	/// Patch the observer is currently above. This patch will have its normals generated first.
	/// </summary>

	public QuadPatch observedPatch { get; private set; }

	/// <summary>
	/// Determine which side the observer is currently underneath.
	/// </summary>

	int GetObservedSide()
	{
		// A flat surface (radius 0) always uses side 3, the +Y face.
		if (radius == 0f) return 3;

		// Determine which side the observer is currently facing
		double x = MathD.Abs(localObserverDirection.x);
		double y = MathD.Abs(localObserverDirection.y);
		double z = MathD.Abs(localObserverDirection.z);

		// On ties between axes this resolves differently from GetSide, so the two can disagree
		// exactly on cube edges.
		if (x > y)
		{
			if (x > z) return localObserverDirection.x < 0f ? 0 : 1;
			else return localObserverDirection.z < 0f ? 4 : 5;
		}
		else if (z > y) return localObserverDirection.z < 0f ? 4 : 5;
		return localObserverDirection.y < 0f ? 2 : 3;
	}

	/// <summary>
	/// Add an object that the sphere should update every frame. You can also implement IUpdateable.
	/// </summary>

	public void AddUpdate (IUpdateable update)
	{
		mUpdateable.Add(update);
	}

	/// <summary>
	/// Remove an object that the sphere should update every frame.
	/// </summary>

	public void RemoveUpdate (IUpdateable update)
	{
		mUpdateable.Remove(update);
	}

	public bool patchesNeedRB { get; private set; }

	void Start ()
	{
		mTrans = transform;
		mAFO = GetComponent<AffectedByFloatingOrigin>();
		mRb = GetComponent<Rigidbody>();
		patchesNeedRB = (mRb != null && vertsRelativeTo == VertexRelative.Mesh);

		// A kinematic-off, gravity-free Rigidbody is added only when none exists.
		if (mRb == null && !patchesNeedRB)
		{
			mRb = gameObject.AddComponent<Rigidbody>();
			mRb.isKinematic = false;
			mRb.useGravity = false;
		}
	}

	void OnDestroy ()
	{
		if (mPatches != null)
		{
			for (int i = 0; i < 6; ++i)
			{
				QuadPatch patch = mPatches[i];
				if (patch != null) patch.Destroy();
			}
			mPatches = null;
		}
	}

	/// <summary>
	/// Frame flow: refresh the observer about every 0.05s, then finish vertex jobs, then normal
	/// jobs, then upload meshes, and only then start a new visibility pass. Each stage returns
	/// early so they never overlap.
	/// </summary>
	void Update ()
	{
		if (!mStarted)
		{
			mStarted = true;
			if (mPatches == null) CreatePatches();
		}

		float realtime = Time.time;

		// The observer fields are read by the visibility thread, so they are not refreshed while it runs.
		if (mNextHeightUpdate < realtime && mUpdateState != 1)
		{
			mNextHeightUpdate = realtime + 0.05f;
			Transform obs = (observer != null) ? observer : null;

			if (obs == null)
			{
				Camera cam = NGUITools.FindCameraForLayer(gameObject.layer);
				if (cam != null) obs = cam.transform;
			}

			if (obs != null)
			{
				float scale = mTrans.lossyScale.x;

				if (scale > 0.001f)
				{
					// The observer is taken into sphere space, then the distance is divided by the
					// x scale, so the radius and heights stay in unscaled units. A scale at or
					// below 0.001 leaves the previous values in place.
					localObserverDirection = (Vector3D)(Quaternion.Inverse(mTrans.rotation) * (obs.position - mTrans.position));
					localObserverDistance = localObserverDirection.magnitude;
					localObserverDirection /= localObserverDistance;
					localObserverDistance /= scale;

					double size = (radius == 0f) ? 1000000.0 : radius;

					// Height is sampled only within 1.25 radii, or 1.25 of 1000000 for a flat
					// surface. Farther away, the ground is treated as exactly the radius.
					if (onSampleHeight != null && localObserverDistance < size * 1.25)
					{
						int side = GetObservedSide();
						double fx, fy;
						NormalToUVs(side, localObserverDirection, out fx, out fy);
						heightUnderObserver = radius + onSampleHeight(side, fx, fy, ref localObserverDirection);
					}
					else heightUnderObserver = radius;
				}
			}
		}

		if (hideSunInAtmosphere)
		{
			bool reveal = observerRelativeHeight < 0.25;
			for (int i = 0; i < Sun.list.size; ++i) Sun.list.buffer[i].SetActive(!reveal);
		}

		// State 1 means CheckVisibilityThread is still rewriting the patch tree, so nothing else
		// may touch patches this frame.
		if (mUpdateState == 1) return;

		// Normals are not started until every vertex worker has exited, because smoothing reads
		// neighbouring vertices.
		if (mNeedsVertices.size != 0)
		{
			// Worker count is the queue size capped at the core count, which is at least 2. For
			// example, 3 queued patches on 8 cores gives 3 workers.
			int threads = mNeedsVertices.size;
			if (threads > mCPUCores) threads = mCPUCores;

			if (mGenVerticesThreads < threads)
			{
				// The counter is decremented by workers under the same lock, so increments must
				// take it too.
				lock (this)
				{
					while (mGenVerticesThreads < threads)
					{
						++mGenVerticesThreads;
						WorkerThread.Create(GenerateVerticesThread);
					}
				}
			}
			return;
		}
		else if (mGenVerticesThreads != 0) return;

		if (mNeedsNormals.size != 0)
		{
			int threads = mNeedsNormals.size;
			if (threads > mCPUCores) threads = mCPUCores;

			if (mGenNormalsThreads < threads)
			{
				lock (this)
				{
					while (mGenNormalsThreads < threads)
					{
						++mGenNormalsThreads;
						WorkerThread.Create(GenerateNormalsThread);
					}
				}
			}
			return;
		}
		else if (mGenNormalsThreads != 0) return;

		if (mNeedsUpdate)
		{
			// Old geometry is released only after all new vertices and normals exist, which avoids
			// a frame where a region has no mesh.
			if (mNeedsRelease.size != 0)
			{
				for (int i = 0; i < mNeedsRelease.size; ++i)
				{
					mNeedsRelease.buffer[i].ReleaseGeometry();
				}
				mNeedsRelease.Clear();
			}

			mNeedsUpdate = false;

			int frame = Time.frameCount;

			for (int side = 0; side < 6; ++side)
			{
				// UpdateMeshData returning true keeps mNeedsUpdate set, so uploads continue over
				// later frames.
				if (mPatches[side].UpdateMeshData(frame))
				{
					mNeedsUpdate = true;
				}
			}
		}
		else if (mUpdateState == 0)
		{
			if (mUpdateable.size != 0)
			{
				for (int i = 0; i < mUpdateable.size; ++i)
				{
					mUpdateable.buffer[i].OnUpdate();
				}
			}

			if (mNextVisUpdate < realtime)
			{
				mNextVisUpdate = realtime + 0.05f;

				if (DidVisibilityChange())
				{
					mUpdateState = 1;
					WorkerThread.Create(CheckVisibilityThread);
				}
			}
		}
		else if (mUpdateState == 2)
		{
			// State 2 is set by the visibility thread when it finishes. Here the work queues are
			// rebuilt on the main thread, taking the locks in the same order as the workers: this,
			// then vertices, then normals.
			lock (this)
			{
				lock (mNeedsVertices)
				{
					lock (mNeedsNormals)
					{
						// This makes the first vertex worker also queue neighbour normals for new
						// and released patches.
						mFirstVertexUpdate = true;
						mNeedsVertices.Clear();
						mNeedsNormals.Clear();
						mNeedsRelease.Clear();
						mNeedsUpdate = true;

						for (int i = 0; i < 6; ++i)
						{
							mPatches[i].FillArrays(mNeedsVertices, mNeedsNormals, mNeedsRelease);
						}

						if (mNeedsVertices.size != 0 && onCreatePatch != null)
						{
							for (int i = 0; i < mNeedsVertices.size; ++i)
							{
								QuadPatch patch = mNeedsVertices.buffer[i];

								// isNew ensures that onCreatePatch fires only once per patch, even
								// if the patch is queued again later.
								if (patch.isNew)
								{
									patch.isNew = false;
									onCreatePatch(patch);
								}
							}
						}
					}
				}
			}
			// This is set after the queues are filled, so the next Update starts the worker
			// threads.
			mUpdateState = 0;
		}
	}

	/// <summary>
	/// Return the spherical side (0-5) for the specified normal.
	/// </summary>

	static public int GetSide (Vector3D normal)
	{
		double x = (normal.x < 0.0) ? -normal.x : normal.x;
		double y = (normal.y < 0.0) ? -normal.y : normal.y;
		double z = (normal.z < 0.0) ? -normal.z : normal.z;

		// Ties fall through to the z axis.
		if (x > y)
		{
			if (x > z) return (normal.x < 0.0 ? 0 : 1);
		}
		else if (y > z)
		{
			return (normal.y < 0.0 ? 2 : 3);
		}
		return (normal.z < 0.0 ? 4 : 5);
	}

	/// <summary>
	/// In order to be faithful to the original sphere, UVs must go through the inverse transform.
	/// </summary>

	static public double SkewUV (double ux)
	{
		double x = ux * 2.0 - 1.0;
		// This forward skew matches the one in UVsToNormal. For example, 0.75 maps to x=0.5, which
		// becomes 0.425 and is returned as 0.7125.
		x = (x < 0) ? x * 0.7 - x * x * 0.3 : x * 0.7 + x * x * 0.3;
		return x * 0.5 + 0.5;
	}

	/// <summary>
	/// Convert a vertex to a normal.
	/// </summary>

	static public Vector3D UVsToNormal (int side, double x, double y)
	{
		x = x * 2.0 - 1.0;
		y = y * 2.0 - 1.0;

		x = (x < 0) ? x * 0.7 - x * x * 0.3 : x * 0.7 + x * x * 0.3;
		y = (y < 0) ? y * 0.7 - y * y * 0.3 : y * 0.7 + y * y * 0.3;

		// The face is built on the +Y plane and then rotated to its side by mSideRotations. The
		// side must be in the range 0–5.
		Vector3D normal = new Vector3D(x, 1.0, y);
		normal.Normalize();
		return mSideRotations[side] * normal;
	}

	/// <summary>
	/// Convert a vertex to UVs.
	/// </summary>

	static public Vector2D NormalToUVs (Vector3D v)
	{
		int side = GetSide(v);
		Vector2D uvs = new Vector2D();
		NormalToUVs(side, v, out uvs.x, out uvs.y);
		return uvs;
	}

	/// <summary>
	/// Convert a vertex to UVs.
	/// </summary>

	static public void NormalToUVs (int side, Vector3D v, out double x, out double y)
	{
		v = mSideRotations[side].fastInverse * v;
		// This rescales v before projecting so the result lands on the y=1 plane. The projected x
		// and y divide by v.y, so points on the face centre axis are well defined.
		double d = v.y - 1.0;
		v -= v * (d * d);

		x = v.x / v.y;
		y = v.z / v.y;

		x = InverseTransform(x);
		y = InverseTransform(y);

		x = x * 0.5 + 0.5;
		y = y * 0.5 + 0.5;
	}

	/// <summary>
	/// Inverse of the skew x = 0.7 * v + 0.3 * v * v (mirrored for negative values). Solving for 'v'.
	/// </summary>

	static double InverseTransform (double x)
	{
		// This solves 0.3v² + 0.7v = x for v: v = sqrt(x/0.3 + (0.7/0.6)²) − 0.7/0.6. For example,
		// x=1 gives v=1. The sign is mirrored for negative values.
		if (x < 0)
		{
			x = -x;
			x /= 0.3;
			x += 1.3611111111111114;
			x = System.Math.Sqrt(x);
			x -= 1.1666666666666667;
			return -x;
		}
		x /= 0.3;
		x += 1.3611111111111114;
		x = System.Math.Sqrt(x);
		x -= 1.1666666666666667;
		return x;
	}

	/// <summary>
	/// Create the initial 6 faces of the tessellated cube.
	/// </summary>

	void CreatePatches()
	{
		mPatches = new QuadPatch[6];
		nodes = 6;
		for (int i = 0; i < 6; ++i)
		{
			QuadPatch patch = new QuadPatch();
			mPatches[i] = patch;
			patch.sphere = this;
			patch.side = i;
			patch.sideX = 0;
			patch.sideY = 0;
			patch.CachePosition();
		}
	}

	/// <summary>
	/// Calculate the height for the specified point. The 'vertex' value should be the height as well.
	/// </summary>

	public double SampleVertex (int side, int x, int z, ref Vector3D vertex)
	{
		double fx = vertex.x;
		double fy = vertex.z;

		if (radius != 0f)
		{
			// Convert the local vertex position to a normal
			Vector3D normal = UVsToNormal(side, vertex.x, vertex.z);

			// This is the same vertex, offset by the height
			if (onSampleHeight != null)
			{
				// Both branches pass x and z as the sampling coordinates. Callers are expected to
				// hold the height in y, per the summary.
				double height = onSampleHeight(side, fx, fy, ref normal);
				double offsetRadius = height + radius;
				vertex = normal * offsetRadius;
				return height;
			}
			else
			{
				vertex = normal * radius;
				return 0.0;
			}
		}
		else
		{
			Vector3D normal = Vector3D.up;

			if (onSampleHeight != null)
			{
				double height = onSampleHeight(side, fx, fy, ref normal);
				vertex.y += height;
				return height;
			}
		}
		return 0.0;
	}

	/// <summary>
	/// Get a patch sitting at the specified location.
	/// </summary>

	public QuadPatch GetPatch (int side)
	{
		return mPatches[side];
	}

	/// <summary>
	/// Convert the new coordinates to a new cubemap side, it if has wandered off the edge.
	/// </summary>

	static public void CubemapWrap (ref int side, ref int x, ref int y, int width)
	{
		if (side == 0)
		{
			if (x < 0)
			{
				// Coordinates can be several widths outside the face, so the loops wrap
				// repeatedly. Only one axis is handled per call, so an input that is off both axes
				// leaves the second axis unwrapped.
				do x += width; while (x < 0);
				side = 5;
			}
			else if (x >= width)
			{
				do x -= width; while (x >= width);
				side = 4;
			}
			else if (y < 0)
			{
				do y += width; while (y < 0);
				// Neighbouring faces are rotated relative to each other, so the axes are swapped
				// or mirrored to keep adjacency continuous.
				int a = x; x = width - 1 - y; y = a;
				side = 2;
			}
			else if (y >= width)
			{
				do y -= width; while (y >= width);
				int a = x; x = y; y = width - 1 - a;
				side = 3;
			}
		}
		else if (side == 1)
		{
			if (x < 0)
			{
				do x += width; while (x < 0);
				side = 4;
			}
			else if (x >= width)
			{
				do x -= width; while (x >= width);
				side = 5;
			}
			else if (y < 0)
			{
				do y += width; while (y < 0);
				int a = x; x = y; y = width - 1 - a;
				side = 2;
			}
			else if (y >= width)
			{
				do y -= width; while (y >= width);
				int a = x; x = width - 1 - y; y = a;
				side = 3;
			}
		}
		else if (side == 2)
		{
			if (x < 0)
			{
				do x += width; while (x < 0);
				int a = x; x = y; y = width - 1 - a;
				side = 0;
			}
			else if (x >= width)
			{
				do x -= width; while (x >= width);
				int a = x; x = width - 1 - y; y = a;
				side = 1;
			}
			else if (y < 0)
			{
				do y += width; while (y < 0);
				x = width - 1 - x; y = width - 1 - y;
				side = 5;
			}
			else if (y >= width)
			{
				do y -= width; while (y >= width);
				side = 4;
			}
		}
		else if (side == 3)
		{
			if (x < 0)
			{
				do x += width; while (x < 0);
				int a = x; x = width - 1 - y; y = a;
				side = 0;
			}
			else if (x >= width)
			{
				do x -= width; while (x >= width);
				int a = x; x = y; y = width - 1 - a;
				side = 1;
			}
			else if (y < 0)
			{
				do y += width; while (y < 0);
				side = 4;
			}
			else if (y >= width)
			{
				do y -= width; while (y >= width);
				x = width - 1 - x; y = width - 1 - y;
				side = 5;
			}
		}
		else if (side == 4)
		{
			if (x < 0)
			{
				do x += width; while (x < 0);
				side = 0;
			}
			else if (x >= width)
			{
				do x -= width; while (x >= width);
				side = 1;
			}
			else if (y < 0)
			{
				do y += width; while (y < 0);
				side = 2;
			}
			else if (y >= width)
			{
				do y -= width; while (y >= width);
				side = 3;
			}
		}
		else if (side == 5)
		{
			if (x < 0)
			{
				do x += width; while (x < 0);
				side = 1;
			}
			else if (x >= width)
			{
				do x -= width; while (x >= width);
				side = 0;
			}
			else if (y < 0)
			{
				do y += width; while (y < 0);
				x = width - 1 - x; y = width - 1 - y;
				side = 2;
			}
			else if (y >= width)
			{
				do y -= width; while (y >= width);
				x = width - 1 - x; y = width - 1 - y;
				side = 3;
			}
		}
	}

	/// <summary>
	/// Determine what patches should be visible from the center of the patch immediately below the observer.
	/// </summary>

	bool DidVisibilityChange()
	{
		int level = observedLevel;

		// The two lists are swapped so the previous result can be compared without allocating.
		List<QuadPatch> temp = mOldVisible;
		mOldVisible = mVisible;
		mVisible = temp;
		mVisible.Clear();

		double offsetX, offsetY;
		int side = GetObservedSide();

		NormalToUVs(side, localObserverDirection, out offsetX, out offsetY);
		QuadPatch center = mPatches[side].GetChildByPosition(level, offsetX, offsetY, true);
		mVisible.Add(center);

		double halfPatchSize = center.halfMeshSize;

		// Besides the centre patch, the three siblings in the quadrant the observer is nearest to
		// are added, making a 2×2 block.
		if (offsetX < (center.xOffset + halfPatchSize))
		{
			if (offsetY < (center.yOffset + halfPatchSize))
			{
				mVisible.Add(center.GetSibling(-1, 0, true), true);
				mVisible.Add(center.GetSibling(0, -1, true), true);
				mVisible.Add(center.GetSibling(-1, -1, true), true);
			}
			else
			{
				mVisible.Add(center.GetSibling(-1, 0, true), true);
				mVisible.Add(center.GetSibling(0, 1, true), true);
				mVisible.Add(center.GetSibling(-1, 1, true), true);
			}
		}
		else if (offsetY < (center.yOffset + halfPatchSize))
		{
			mVisible.Add(center.GetSibling(1, 0, true), true);
			mVisible.Add(center.GetSibling(0, -1, true), true);
			mVisible.Add(center.GetSibling(1, -1, true), true);
		}
		else
		{
			mVisible.Add(center.GetSibling(1, 0, true), true);
			mVisible.Add(center.GetSibling(0, 1, true), true);
			mVisible.Add(center.GetSibling(1, 1, true), true);
		}

		if (level != mLastLevel)
		{
			mLastLevel = level;
			return true;
		}
		else if (mVisible.size != mOldVisible.size)
		{
			return true;
		}
		else
		{
			for (int i = 0; i < mVisible.size; ++i)
			{
				// The comparison is by order, so the same set in a different order still counts as
				// a change.
				if (mVisible.buffer[i] != mOldVisible.buffer[i]) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Subdivide the selected tree as necessary and begin generating the new mesh data.
	/// </summary>

	void CheckVisibilityThread()
	{
		// The sphere's patches are gone if it was destroyed (its scene unloaded) while this waited for a worker
		QuadPatch[] patches = mPatches;
		if (patches == null) return;

		// Invalidate all patches and set their subdivision levels to 0
		for (int i = 0; i < 6; ++i) patches[i].Invalidate();
		mDeepestPatchList.Clear();

		// For every visible patch
		for (int i = 0; i < mVisible.size; ++i)
		{
			mVisible.buffer[i].MarkAsValid();
			mDeepestPatchList.Add(mVisible.buffer[i]);
		}

		// Extra density will subdivide extra quads on the ground nearby, smoothing out the projections
		if (extraDensity && observerRelativeHeight < 0.25f)
		{
			Vector3D localPos = localObserverDirection * localObserverDistance;
			double localObserverH = localObserverHeight;
			int maxLevel = GetObservedLevelByDistanceSquared(localObserverH * localObserverH);

			for (int i = 0; i < 6; ++i)
			{
				patches[i].Subdivide(ref localPos, ref localObserverDirection, mDeepestPatchList, maxLevel);
			}
		}

		// Propagate the subdivisions, generating edge triangles as necessary
		for (int i = 0; i < mDeepestPatchList.size; ++i)
			mDeepestPatchList.buffer[i].PropagateSubdivisions();

		// This tells the main thread that we're done subdividing
		mUpdateState = 2;
	}

	/// <summary>
	/// Note: All patches added to mNeedsVertices have geometry marked as dirty.
	/// </summary>

	void GenerateVerticesThread()
	{
		for (; ; )
		{
			QuadPatch patch;

			lock (mNeedsVertices)
			{
				if (mNeedsVertices.size == 0) break;

				if (mFirstVertexUpdate)
				{
					mFirstVertexUpdate = false;

					lock (mNeedsNormals)
					{
						// Now that new patches have been created, let's update their neighbors' normals
						for (int i = 0; i < mNeedsVertices.size; ++i)
						{
							patch = mNeedsVertices.buffer[i];
							QuadPatch sibling = patch.GetSibling(-1, 0, false);
							if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
							sibling = patch.GetSibling(1, 0, false);
							if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
							sibling = patch.GetSibling(0, -1, false);
							if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
							sibling = patch.GetSibling(0, 1, false);
							if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
						}

						for (int i = 0; i < mNeedsRelease.size; ++i)
						{
							patch = mNeedsRelease.buffer[i];

							if (patch.hasGeometry)
							{
								QuadPatch sibling = patch.GetSibling(-1, 0, false);
								if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
								sibling = patch.GetSibling(1, 0, false);
								if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
								sibling = patch.GetSibling(0, -1, false);
								if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
								sibling = patch.GetSibling(0, 1, false);
								if (sibling != null) sibling.CollectValidPatches(mNeedsNormals);
							}
						}
					}
				}
				// Patches are taken from the end of the list, so removal is cheap.
				int last = mNeedsVertices.size - 1;
				patch = mNeedsVertices.buffer[last];
				mNeedsVertices.RemoveAt(last);
			}

			// Generation runs outside the lock so other workers can dequeue in parallel.
			patch.GenerateVertices(true);
			Thread.Sleep(0);
		}

		lock (this) { --mGenVerticesThreads; }
	}

	void GenerateNormalsThread()
	{
		for (; ; )
		{
			QuadPatch patch;

			lock (mNeedsNormals)
			{
				if (mNeedsNormals.size == 0) break;
				// A normal worker exits if vertex work has been queued again, because smoothing
				// needs final vertices.
				if (mNeedsVertices.size > 0) break;
				int last = mNeedsNormals.size - 1;
				patch = mNeedsNormals.buffer[last];
				mNeedsNormals.RemoveAt(last);
			}

			patch.SmoothVertexData();
			Thread.Sleep(0);
		}

		lock (this) { --mGenNormalsThreads; }
	}

	/// <summary>
	/// Convenience function that retrieves the specified patch. Will create missing patches if asked to.
	/// </summary>

	public QuadPatch GetPatch (int side, int level, int x, int y, bool createIfMissing)
	{
		// The width at a given level is 2^level. For example, level 3 gives 8 patches per face
		// edge.
		CubemapWrap(ref side, ref x, ref y, 1 << level);
		return GetPatch(side).GetChild(level, x, y, createIfMissing);
	}

	/// <summary>
	/// Get the position and direction for the specified point on the specified patch.
	/// </summary>

	public void GetPatchPosition (int side, double x, double y, out Vector3D pos, out Vector3D dir)
	{
		if (radius != 0f)
		{
			dir = UVsToNormal(side, x, y);
			pos = dir * radius;
		}
		else
		{
			dir = Vector3D.up;
			pos.x = x;
			pos.y = 0;
			pos.z = y;
		}
	}
}

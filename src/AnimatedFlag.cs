using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Animated flag class used to create animated flags using pre-prepped frames.
/// </summary>

[RequireComponent(typeof(MeshFilter))]
public class AnimatedFlag : MonoBehaviour
{
	/// <summary>
	/// The desired framerate is fairly high. The reason is that for some meshes there may not be enough frames to be able
	/// to blend them. So what we do is create as many frames as needed to satisfy our desired framerate instead.
	/// </summary>

	const int desiredFramerate = 100;

	/// <summary>
	/// Individual animation frames.
	/// </summary>

	[Tooltip("Individual animation frames")]
	public Mesh[] meshes;

	/// <summary>
	/// How long it takes to loop through all the frames.
	/// </summary>

	[Tooltip("How long it takes to loop through all the frames")]
	public float animationLength = 1.5f;

	/// <summary>
	/// Cached frames.
	/// </summary>

	[System.NonSerialized] static Dictionary<Mesh, Mesh[]> mCache = new Dictionary<Mesh, Mesh[]>();

	/// <summary>
	/// Sets the initial values.
	/// </summary>

	void Update ()
	{
		// Frame generation is deferred to the first Update rather than Awake, so the component can
		// be disabled and skipped when no source meshes are assigned.
		if (!mStarted)
		{
			mStarted = true;

			if (meshes == null || meshes.Length == 0)
			{
				enabled = false;
				return;
			}
			else
			{
				CreateBlendFrames();
				mFilter = GetComponent<MeshFilter>();
				// A random starting frame, time and slightly varied length keep flags that share
				// the same cached frames from waving in lockstep.
				mIndex = Random.Range(0, mNewFrames.Length);
				mTime = Random.value * animationLength;
				animationLength *= Random.Range(0.95f, 1.05f);
			}
		}

		if (mNewFrames == null)
		{
			enabled = false;
			return;
		}

		int count = mNewFrames.Length;

		if (count == 0)
		{
			enabled = false;
			return;
		}

		// The blended frames are built once from the first instance's length, so a later 0.95x to
		// 1.05x length change alters playback speed but not the frame count.
		mTime += Time.deltaTime;

		if (mTime > animationLength)
		{
			mTime = MathD.Fract(mTime, animationLength);
		}

		// Maps elapsed time onto a frame index; with 149 frames and a length of 1.5, a time of
		// 0.75 gives round(0.5 * 148) = 74.
		int i = Mathf.RoundToInt(mTime / animationLength * (count - 1));

		// The mesh is swapped only when the index changes, so consecutive updates that land on the
		// same frame do no work.
		if (i != mIndex)
		{
			mIndex = i;
			mFilter.sharedMesh = mNewFrames[mIndex];
		}
	}

	private MeshFilter mFilter;
	private int mIndex;
	private float mTime;
	private Mesh[] mNewFrames;
	private bool mStarted;

	/// <summary>
	/// Helper class that contains all interesting mesh information.
	/// </summary>

	class Frame
	{
		public List<Vector3> verts;
		public List<Vector3> norms;
		public List<Vector4> tans;
		public List<Vector2> uvs;

		public static Frame Extract (Mesh mesh)
		{
			Frame f = new Frame();

			f.verts = new List<Vector3>();
			f.norms = new List<Vector3>();
			f.tans	= new List<Vector4>();
			f.uvs	= new List<Vector2>();

			if (mesh != null)
			{
				mesh.GetVertices(f.verts);
				mesh.GetNormals(f.norms);
				mesh.GetTangents(f.tans);
				mesh.GetUVs(0, f.uvs);
			}
			return f;
		}

		public static Frame Blend (Frame a, Frame b, float factor)
		{
			Frame f = new Frame();

			f.verts = new List<Vector3>();
			f.norms = new List<Vector3>();
			f.tans	= new List<Vector4>();
			f.uvs	= new List<Vector2>();

			for (int i = 0, imax = a.verts.Count; i < imax; ++i)
			{
				f.verts.Add(Vector3.Lerp(a.verts[i], b.verts[i], factor));
				f.norms.Add(Vector3.Lerp(a.norms[i], b.norms[i], factor));
				f.tans.Add( Vector4.Lerp(a.tans[i], b.tans[i], factor));
				f.uvs.Add(  Vector2.Lerp(a.uvs[i], b.uvs[i], factor));
			}
			return f;
		}

		/// <summary>
		/// Factor runs from 0 to 1 over the whole loop; with 4 source frames, 0.6 gives offset 2.4,
		/// blending frame 2 into 3 at 0.4.
		/// </summary>
		public static Frame Blend (List<Frame> frames, float factor)
		{
			int count = frames.Count;
			float step = 1f / count;

			float offset = factor / step;
			int boundary = Mathf.FloorToInt(offset);
			factor = offset - boundary;

			int next = boundary + 1;
			// The last source frame blends back into the first, so the loop wraps smoothly.
			if (next >= count) next = 0;
			return Blend(frames[boundary], frames[next], factor);
		}
	}

	/// <summary>
	/// Create frames for blending.
	/// </summary>

	void CreateBlendFrames()
	{
		// The cache is keyed only by the first mesh, so every flag starting from that mesh reuses
		// the same blended frames regardless of its own length or later meshes.
		if (mCache.TryGetValue(meshes[0], out mNewFrames))
			return;

		List<Frame> frames = new List<Frame>();

		for (int i = 0, imax = (meshes.Length); i < imax; ++i)
			frames.Add(Frame.Extract(meshes[i]));

		// At 100 frames per second a 1.5 length gives 150 frames and a step of 1/149; the loop
		// builds 149 of them.
		int newFrameCount = Mathf.RoundToInt(animationLength * desiredFramerate);
		float step = 1f / (newFrameCount - 1);

		List<Frame> newFrames = new List<Frame>();

		for (int i = 0, imax = newFrameCount - 1; i < imax; ++i)
			newFrames.Add(Frame.Blend(frames, i * step));

		// Every generated frame reuses submesh 0's triangles from the first mesh, so all source
		// meshes must share vertex count and order.
		int[] tris = meshes[0].GetTriangles(0);
		mNewFrames = new Mesh[newFrames.Count];

		for (int i = 0, imax = (newFrames.Count); i < imax; ++i)
		{
			Mesh m = new Mesh();
			mNewFrames[i] = m;
			m.name = "Frame " + (i + 1) + "/" + imax;
			Frame f = newFrames[i];
			m.SetVertices(f.verts);
			m.SetNormals(f.norms);
			m.SetTangents(f.tans);
			m.SetUVs(0, f.uvs);
			m.SetTriangles(tris, 0);
		}
		mCache[meshes[0]] = mNewFrames;
	}
}

/*
 * Combines the depth and motion-vector requests of any number of scripts into one camera's
 * depthTextureMode, and renders a depth-normals texture when any script asks for normals. The
 * static Add and Remove find or attach this component on the camera and keep one Entry per source.
 * Every change calls Refresh, which ORs the entries with the inspector flags. In play mode,
 * OnPreCull renders a hidden copy of the camera with a replacement shader and publishes the result
 * as a global shader texture.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Additional optimization -- depth modes only get set when Unity needs them,
/// so we're going to be clever about it and set/restore depth modes as needed.
/// </summary>

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class CameraDepthMode : MonoBehaviour
{
	/// <summary>
	/// One request per source script; its flags are ORed with all others, so a request can only
	/// switch a mode on, never off.
	/// </summary>
	class Entry
	{
		public MonoBehaviour source;
		public bool depth;
		public bool normals;
		public bool motion;
	}

	/// <summary>
	/// Used to detect when rendering depth normals to avoid unnecessary rendering.
	/// </summary>

	static public bool isRenderingDepthNormals = false;

	public bool forceDepth = false;
	public bool forceDepthNormals = false;
	public bool forceMotion = false;
	public Shader depthNormalsShader;

	[System.NonSerialized] Camera mCam;
	[System.NonSerialized] RenderTexture mDNTex;
	[System.NonSerialized] Camera mDNCam;
	[System.NonSerialized] GameObject mDNGO;
	[System.NonSerialized] Transform mDNT;
	[System.NonSerialized] List<Entry> mList = new List<Entry>();

	/// <summary>
	/// Entries are matched by source reference, so a repeat call from the same script overwrites
	/// its flags instead of adding a duplicate.
	/// </summary>
	void Set (MonoBehaviour source, bool depth, bool normals, bool motion)
	{
		for (int i = 0; i < mList.size; ++i)
		{
			Entry ent = mList.buffer[i];

			if (ent.source == source)
			{
				ent.depth = depth;
				ent.normals = normals;
				ent.motion = motion;
				Refresh();
				return;
			}
		}

		Entry e = new Entry();
		e.source = source;
		e.depth = depth;
		e.normals = normals;
		e.motion = motion;
		mList.Add(e);
		Refresh();
	}

	void OnEnable () { Refresh(); }

	void OnPreCull ()
	{
		// Outside play mode no depth-normals texture is made; only the modes written by Refresh
		// apply.
		if (!Application.isPlaying) return;

		bool depthNormals = forceDepthNormals;

		if (!depthNormals)
		{
			for (int i = 0; i < mList.size; ++i)
			{
				Entry ent = mList.buffer[i];

				if (ent.normals)
				{
					depthNormals = true;
					break;
				}
			}
		}

		if (mCam != null && depthNormals)
		{
			// Create the depth-normals camera
			if (mDNGO == null)
			{
				mDNGO = new GameObject("DepthNormal Camera");
				mDNCam = mDNGO.AddComponent<Camera>();
				mDNT = mDNGO.transform;
				mDNGO.hideFlags = HideFlags.HideInHierarchy;
				mDNCam.backgroundColor = new Color(0.5f, 0.5f, 1f, 1f);
				mDNCam.enabled = false;
			}

			var go = mCam.gameObject;
			var tr = mCam.transform;

			mDNGO.layer = go.layer;
			mDNT.position = tr.position;
			mDNT.rotation = tr.rotation;

			mDNCam.CopyFrom(mCam);
			mDNCam.clearFlags = CameraClearFlags.SolidColor;
			mDNCam.backgroundColor = new Color(0.5f, 0.5f, 1f);

			if (mDNTex)
			{
				// The texture must match the camera's pixel size; resizing from 1920x1080 to
				// 1280x720 releases the old one so a new one is allocated below.
				if (mDNTex.width != mCam.pixelWidth || mDNTex.height != mCam.pixelHeight)
				{
					RenderTexture.ReleaseTemporary(mDNTex);
					mDNTex = null;
				}
			}

			if (!mDNTex)
				mDNTex = RenderTexture.GetTemporary(mCam.pixelWidth, mCam.pixelHeight, 24,
					RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);

			if (depthNormalsShader == null) depthNormalsShader = Shader.Find("Hidden/Internal-DepthNormalsTexture");

			ScorchMark.SetActive(false);
			// The static flag stays true only for this render, so other code can tell the
			// depth-normals pass apart; ScorchMark is switched off for the same span.
			isRenderingDepthNormals = true;
			mDNCam.targetTexture = mDNTex;
			// Only objects whose shader has a RenderType tag matched by a subshader of the
			// replacement shader are drawn.
			mDNCam.RenderWithShader(depthNormalsShader, "RenderType");
			mDNCam.targetTexture = null;
			isRenderingDepthNormals = false;
			ScorchMark.SetActive(true);
			Shader.SetGlobalTexture("_CameraDepthNormalsTexture", mDNTex);
		}
	}

	/// <summary>
	/// Cleanup.
	/// </summary>

	void OnDestroy ()
	{
		if (mDNTex != null)
		{
			RenderTexture.ReleaseTemporary(mDNTex);
			mDNTex = null;
		}

		if (mDNGO != null)
		{
			DestroyImmediate(mDNGO);
			mDNGO = null;
			mDNCam = null;
			mDNT = null;
		}
	}

	void Refresh ()
	{
		// While disabled, the force flags are ignored but requests still count; with forceDepth
		// set, the component disabled and no entries, the mode becomes None.
		bool depth = enabled ? forceDepth : false;
		bool motion = enabled ? forceMotion : false;

		for (int i = 0; i < mList.size; ++i)
		{
			Entry ent = mList.buffer[i];
			if (ent.depth) depth = true;
			if (ent.motion) motion = true;
		}

		if (mCam == null) mCam = GetComponent<Camera>();

		if (mCam != null)
		{
			DepthTextureMode dtm = DepthTextureMode.None;
			if (depth) dtm |= DepthTextureMode.Depth;
			if (motion) dtm |= DepthTextureMode.MotionVectors;
			mCam.depthTextureMode = dtm;
		}
	}

	/// <summary>
	/// Register a request to set the specified parameter.
	/// </summary>

	static public void Add (Camera cam, MonoBehaviour source, bool depth, bool normals = false, bool motion = false)
	{
		if (cam && source)
		{
			var comp = cam.GetComponent<CameraDepthMode>();
			if (comp == null) comp = cam.gameObject.AddComponent<CameraDepthMode>();
			comp.Set(source, depth, normals, motion);
		}
	}

	/// <summary>
	/// Remove the registered setting.
	/// </summary>

	static public void Remove (Camera cam, MonoBehaviour source)
	{
		if (cam)
		{
			var comp = cam.GetComponent<CameraDepthMode>();

			if (comp != null)
			{
				// Only the first entry for this source is removed; the component stays on the
				// camera even once the list is empty.
				for (int i = 0; i < comp.mList.size; ++i)
				{
					Entry ent = comp.mList.buffer[i];
					if (ent.source == source)
					{
						comp.mList.RemoveAt(i);
						comp.Refresh();
						break;
					}
				}
			}
		}
	}
}

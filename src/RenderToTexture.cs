using UnityEngine;
using TNet;

/// <summary>
/// You can create a render texture using this script. 
/// Objects that use shaders receiving the texture created in this script as input will receive it from its center of view.
/// Example: water that reflects, turbines that generate electricity from water.
/// </summary>

[RequireComponent(typeof(Camera))]
public class RenderToTexture : MonoBehaviour
{
	/// <summary>
	/// Texture resolution in pixels.
	/// </summary>
	
	[Tooltip("Texture resolution in pixels")]
	public int textureSize = 512;

	/// <summary>
	/// Maximum distance from the origin.
	/// </summary>

	[Tooltip("Maximum distance from the origin")]
	public float renderDistance = 128f;

	/// <summary>
	/// Distance the player must travel before the texture gets updated. If '0', updates will happen every frame.
	/// </summary>

	[Tooltip("Distance the player must travel before the texture gets updated. If '0', updates will happen every frame.")]
	public float updateDistance = 32f;

	/// <summary>
	/// Whether the render texture will be updated every frame. If 'false', the updateDistance should be above 0.
	/// </summary>

	[Tooltip("Whether the render texture will be updated every frame. If 'false', the updateDistance should be above 0.")]
	public bool updateEveryFrame = false;

	/// <summary>
	/// If true, this object will follow the FloatingOrigin. If false, it will stay where it is.
	/// </summary>

	[Tooltip("If true, this object will follow the FloatingOrigin. If false, it will stay where it is.")]
	public bool followOrigin = true;

	/// <summary>
	/// Whether the position values will be rounded to whole integers
	/// </summary>

	[Tooltip("Whether the position values will be rounded to whole integers")]
	public bool roundToInt = true;

	/// <summary>
	/// If true, the vertical component of the position will be ignored
	/// </summary>

	[Tooltip("If true, the vertical component of the position will be ignored")]
	public bool ignoreY = true;

	[Header("Replacement Shader")]

	/// <summary>
	/// Replacement shader to use, if any.
	/// Note that whatever is rendered should NOT be lit. Lighting must not be used when drawing the color mask.
	/// </summary>

	[Tooltip("Replacement shader to use, if any. Note that whatever is rendered should NOT be lit. Lighting must not be used when drawing the color mask.")]
	public Shader shader;

	/// <summary>
	/// Name of the shader replacement pass, if any
	/// </summary>

	[Tooltip("Name of the shader replacement pass, if any")]
	public string replacementTag = "RenderType";

	/// <summary>
	/// Format to use for the render texture
	/// </summary>

	[Tooltip("Format to use for the render texture")]
	public RenderTextureFormat textureFormat = RenderTextureFormat.ARGB32;

	/// <summary>
	/// If turned off, this texture will be used instead of the render texture
	/// </summary>

	[Tooltip("If turned off, this texture will be used instead of the render texture")]
	public Texture2D offTexture;

	[Header("Shader Output Parameters")]

	/// <summary>
	/// Name of the texture property in the shaders
	/// </summary>

	[Tooltip("Name of the texture property in the shaders")]
	public string textureName = "_RenderTexture";

	/// <summary>
	/// Name of the texture parameter property in the shaders
	/// </summary>

	[Tooltip("Name of the texture parameter property in the shaders")]
	public string paramsName = "_RenderParams";

	/// <summary>
	/// Type of the rendered texture
	/// </summary>

	[Tooltip("Type of the rendered texture")]
	public RenderTextureReadWrite textureType = RenderTextureReadWrite.Linear;

	protected Camera mCam;
	protected Transform mTrans;
	protected RenderTexture mTex;
	protected Vector3D mTruePos;
	protected Vector3 mLocalPos;
	protected Vector4 mParams;
	protected int mTexID;
	protected int mParamsID;

	/// <summary>
	/// Whether an update is needed.
	/// </summary>

	protected virtual bool needsToUpdate
	{
		get
		{
			if (updateDistance > 0f)
			{
				Vector3D pos = GetCurrentIdealPosition();

				// Squared distances avoid a square root. At 32 units, a move past 1024 squared
				// units triggers an update.
				if (Vector3D.SqrDistance(pos, mTruePos) > updateDistance * updateDistance)
				{
					mTruePos = pos;
					return true;
				}
				// Below the threshold, the texture only re-renders when updateEveryFrame is set.
				return updateEveryFrame;
			}

			// A zero or negative updateDistance renders every frame.
			mTruePos = GetCurrentIdealPosition();
			return true;
		}
	}

	protected virtual void OnEnable () { FloatingOrigin.onPreReposition += OnReposition; }
	protected virtual void OnDisable ()
	{
		FloatingOrigin.onPreReposition -= OnReposition;
		// Restores the fallback texture so shaders do not sample a stale render, skipped while the
		// game is shutting down.
		if (mTexID != -1 && !Game.isShuttingDown) Shader.SetGlobalTexture(mTexID, offTexture);
	}

	protected virtual void OnDestroy ()
	{
		// Detach before destroying so the camera never targets a destroyed texture.
		if (mCam != null) mCam.targetTexture = null;
		if (mTex != null) Object.Destroy(mTex);
	}

	protected virtual void Start ()
	{
		mTrans = transform;
		mLocalPos = mTrans.position;

		mCam = GetComponent<Camera>();
		// The camera is rendered manually from LateUpdate, never by Unity's own loop.
		mCam.enabled = false;
		mCam.orthographic = true;
		mCam.orthographicSize = renderDistance;

		mTexID = Shader.PropertyToID(textureName);
		mParamsID = Shader.PropertyToID(paramsName);
	}

	/// <summary>
	/// Get the ideal position of the camera, taking into account the FloatingOrigin's offset and whether the position is supposed to be rounded.
	/// </summary>

	protected virtual Vector3D GetCurrentIdealPosition ()
	{
		Vector3D ip = followOrigin ? FloatingOrigin.truePosition : FloatingOrigin.positionOffset + mTrans.position;

		if (roundToInt)
		{
			ip.x = MathD.Round(ip.x);
			// With ignoreY, height is zeroed so vertical movement alone never triggers an update.
			ip.y = ignoreY ? 0 : MathD.Round(ip.y);
			ip.z = MathD.Round(ip.z);
		}
		return ip;
	}

	/// <summary>
	/// Perform the render whenever an update is needed.
	/// </summary>

	protected virtual void LateUpdate ()
	{
		// Evaluated first because the getter also updates mTruePos.
		bool wasEnabled = needsToUpdate;

		if (!mTex)
		{
			mTex = new RenderTexture(textureSize, textureSize, 24, textureFormat, textureType);
			mTex.useMipMap = false;
			mTex.wrapMode = TextureWrapMode.Clamp;
			mCam.targetTexture = mTex;
			// A freshly created texture is empty, so it is always rendered once.
			wasEnabled = true;
		}

		if (wasEnabled)
		{
			OnRender();
			// Zero offset places the camera at mTruePos relative to the current origin.
			OnReposition(Vector3D.zero);

			// Shaders get offTexture during the render so mTex is not sampled while it is being
			// drawn to.
			Shader.SetGlobalTexture(mTexID, offTexture);
			Color bk = mCam.backgroundColor;
			// The background colour is converted to gamma for this render and restored right
			// after.
			mCam.backgroundColor = NGUITools.LinearToGammaSpace(bk);

			if (shader != null)
			{
				mCam.RenderWithShader(shader, replacementTag);
			}
			else
			{
				mCam.Render();
			}
			mCam.backgroundColor = bk;
			Shader.SetGlobalTexture(mTexID, mTex);
		}
	}

	/// <summary>
	/// Update the values that will be submitted to the shader, right before rendering.
	/// </summary>

	protected virtual void OnRender () { }

	/// <summary>
	/// Update the camera's position and the parameters submitted to the shader.
	/// </summary>

	void OnReposition (Vector3D offset)
	{
		if (mTex == null) return;

		// NOTE: This doesn't consider the FloatingOrigin's rotation.
		Vector3 pos = mTruePos - FloatingOrigin.positionOffset + offset;

		// With ignoreY, the camera keeps its own height and only moves horizontally.
		if (ignoreY)
		{
			mLocalPos.x = pos.x;
			mLocalPos.z = pos.z;
		}
		else mLocalPos = pos;

		if (followOrigin) mTrans.position = mLocalPos;

		// The w component gives shaders the half-extent of the orthographic view.
		mParams = new Vector4(mLocalPos.x, mLocalPos.y, mLocalPos.z, renderDistance);
		Shader.SetGlobalVector(mParamsID, mParams);
	}

	void OnApplicationFocus (bool focus)
	{
		if (focus)
		{
			Shader.SetGlobalTexture(mTexID, offTexture);
			// On regaining focus, the texture is dropped and the next LateUpdate rebuilds and
			// re-renders it.
			OnDestroy();
			mTex = null;
		}
	}
}

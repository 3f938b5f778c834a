using UnityEngine;

/// <summary>
/// Creates a rendered cubemap inside Unity automatically. Reflects all 
/// shaders with a _Cube variable that are made for it. Attached to the camera.
/// </summary>

[RequireComponent(typeof(Camera))]
[AddComponentMenu("Common/Realtime Cubemap")]
public class RealtimeCubemap : MonoBehaviour
{
	public enum Size
	{
		Tiny32,
		Small64,
		Medium128,
		Large256,
		Huge512,
	}

	public delegate void OnUpdate (RenderTexture tex);
	public OnUpdate onUpdate;

	public Size cubemapSize = Size.Medium128;
	public RenderTextureFormat format = RenderTextureFormat.Default;
	public string textureFieldToUpdate = "_Cube";
	public Material materialToUpdate;
	public float updateFrequency = 0f;

	Camera mCam;
	RenderTexture mTex;
	Texture mPrevious;
	float mNextUpdate;

	public RenderTexture texture { get { return mTex; } }

	/// <summary>
	/// Cache the camera.
	/// </summary>

	void Start ()
	{
		mCam = GetComponent<Camera>();
		LateUpdate();
	}

	/// <summary>
	/// Create and update the cubemap.
	/// </summary>

	void LateUpdate ()
	{
		// An updateFrequency of 0 re-renders the cubemap every frame.
		if (Time.time < mNextUpdate) return;
		mNextUpdate = Time.time + updateFrequency;

		if (mTex == null)
		{
			// Each enum step doubles the size: Tiny32 gives 32 << 0 = 32, Huge512 gives 32 << 4 =
			// 512.
			int size = 32 << (int)cubemapSize;
			mTex = new RenderTexture(size, size, 24);
			// Default turns into DefaultHDR when the camera allows HDR, so reflections keep bright
			// values.
			mTex.format = (format == RenderTextureFormat.Default && mCam.allowHDR) ? RenderTextureFormat.DefaultHDR : format;
			mTex.isPowerOfTwo = true;
			mTex.dimension = UnityEngine.Rendering.TextureDimension.Cube;
			// HideAndDontSave keeps the texture out of the scene and unsaved, so OnDisable must
			// destroy it explicitly.
			mTex.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

			if (materialToUpdate != null && !string.IsNullOrEmpty(textureFieldToUpdate))
			{
				// Remember the material's texture so OnDisable can put it back.
				mPrevious = materialToUpdate.GetTexture(textureFieldToUpdate);
				materialToUpdate.SetTexture(textureFieldToUpdate, mTex);
			}
		}

		mCam.RenderToCubemap(mTex);

		if (onUpdate != null) onUpdate(mTex);
	}

	/// <summary>
	/// When disabled, remove cubemap texture link from the material.
	/// </summary>

	void OnDisable ()
	{
		if (materialToUpdate != null && !string.IsNullOrEmpty(textureFieldToUpdate))
		{
			// Restores the saved texture; it stays null if none was captured.
			materialToUpdate.SetTexture(textureFieldToUpdate, mPrevious);
		}

		// mTex is not set to null, so it must not be reused after this.
		if (mTex != null) DestroyImmediate(mTex);
	}
}

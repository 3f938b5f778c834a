using UnityEngine;
using TNet;

/// <summary>
/// Script used to establish a mask of where the grass can grow, and where it can't.
/// All renderers in this mask will be rendered with an alpha value of 255. The rest will be a shade of red.
/// </summary>

[RequireComponent(typeof(Camera))]
public class GrassColorMask : RenderToTexture
{
	static float mLastPollution = -1f;

	/// <summary>
	/// Schedule this as needing to be updated.
	/// </summary>

	static public void MarkAsChanged () { mLastPollution = -1f; }

	[System.NonSerialized] Vector2 mHeightRange;

	protected override bool needsToUpdate
	{
		get
		{
			// Grass updates are suppressed entirely while grass cannot update, including pollution
			// changes.
			if (!Drararix.Grass.canUpdate) return false;

			float pol = Pollution.amount;

			if (base.needsToUpdate)
			{
				mLastPollution = pol;
				return true;
			}
			
			// Re-render when pollution drifts by more than 0.01 since the last render.
			// MarkAsChanged sets the stored value to -1, which forces this branch for any
			// pollution at or above zero.
			if (Mathf.Abs(mLastPollution - pol) > 0.01f)
			{
				// The base check did not move the camera, so refresh the position here or the
				// render would reuse the stale one.
				mTruePos = GetCurrentIdealPosition();
				mLastPollution = pol;
				return true;
			}
			
			return false;
		}
	}

	protected override void OnEnable ()
	{
		base.OnEnable();
		Drararix.MeshTerrain.onRendererChanged += MarkAsChanged;
	}

	protected override void OnDisable ()
	{
		base.OnDisable();
		Drararix.MeshTerrain.onRendererChanged -= MarkAsChanged;
	}

	protected override void LateUpdate ()
	{
		// It is possible for the terrain data to be in an invalid state at this point
		// resulting in the camera height being weird and grass not rendering.
		if (UILoadingScreen.isVisible) { mLastPollution = -1f; return; }
		base.LateUpdate();
	}

	protected override void Start ()
	{
		base.Start();
		// The camera's clip range is taken as the starting height range, negated so it covers the
		// heights the clip planes span.
		mHeightRange.x = -mCam.farClipPlane;
		mHeightRange.y = -mCam.nearClipPlane;
	}

	[System.NonSerialized] int mSizeProp = -1;

	/// <summary>
	/// Set the shader parameters.
	/// </summary>

	protected override void OnRender ()
	{
		if (mSizeProp == -1) mSizeProp = Shader.PropertyToID("_TerrainSize");

		if (Drararix.MeshTerrain.isValid)
		{
			Vector2 tr = Drararix.MeshTerrain.GetHeightRange();

			// The range only ever widens, so terrain that shrinks never tightens it again.
			if (tr.x < mHeightRange.x) mHeightRange.x = tr.x;
			if (tr.y > mHeightRange.y) mHeightRange.y = tr.y;
		}

		float min = mHeightRange.x + 0.1f;
		// Keeps the span at 0.1 or more so the reciprocal below never divides by zero.
		if (mHeightRange.y < min) mHeightRange.y = min;

		mCam.nearClipPlane = Mathf.Min(mCam.nearClipPlane, -mHeightRange.y);
		mCam.farClipPlane = Mathf.Max(mCam.farClipPlane, -mHeightRange.x);

		// Packs min, max, span and 1/span. With -50 and 30, that gives (-50, 30, 80, 0.0125).
		Vector4 v = new Vector4(mHeightRange.x, mHeightRange.y, mHeightRange.y - mHeightRange.x, 1f / (mHeightRange.y - mHeightRange.x));
		Shader.SetGlobalVector(mSizeProp, v);
	}
}

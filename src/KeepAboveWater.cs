using UnityEngine;

/// <summary>
/// Attach this script to any model that should not pass below the ocean surface.
/// </summary>

public class KeepAboveWater : MonoBehaviour
{
	public Vector3 topPos;
	public Vector3 bottomPos;

	[Tooltip("Height sampling interval")]
	public float interval = 0.1f;
	[Tooltip("Simplified means assume water height of 0")]
	public bool simplified = false;
	[Tooltip("If set, water will only be sampled if the specified transform is below height of 1")]
	public Transform waterLevel;

	Transform mTrans;
	
	void Awake ()
	{
		mTrans = transform;
		InvokeRepeating("KeepAbove", interval, interval);
	}
	
	void KeepAbove ()
	{
		// Local Y size of this object
		float size = topPos.y - bottomPos.y;

		// A zero or inverted span would divide by zero below, so nothing moves.
		if (size > 0f)
		{
			Transform parent = mTrans.parent;
			Vector3 cp = Vector3.Lerp(topPos, bottomPos, 0.5f);
			Vector3 wp = (parent != null) ? parent.TransformPoint(cp) : cp;
			
			if (simplified)
			{
				wp.y = 0f;
			}
			else if (waterLevel != null)
			{
				// Use a simplified height if the water level transform indicates deep water
				if (waterLevel.position.y > 1f) wp.y = 1f;
				else wp.y = BuoyantObject.SampleWaterHeight(wp.x, wp.z);
			}
			else
			{
				wp.y = BuoyantObject.SampleWaterHeight(wp.x, wp.z);
			}

			// The water point is brought back into parent space so it can be compared with the
			// local top and bottom.
			Vector3 lp = (parent != null) ? parent.InverseTransformPoint(wp) : wp;

			// Factor 0 rests at the bottom, 1 at the top; water halfway up the span gives 0.5.
			float factor = Mathf.Clamp01((lp.y - bottomPos.y) / size);
			mTrans.localPosition = Vector3.Lerp(bottomPos, topPos, factor);
		}
	}
}

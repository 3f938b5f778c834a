using UnityEngine;
using TNet;

[RequireComponent(typeof(Cloth))]
[RequireComponent(typeof(SkinnedMeshRenderer))]
public class ClothRenderer : MonoBehaviour
{
	Cloth mCloth;
	Transform mTrans;
	SkinnedMeshRenderer mRen;
	Bounds mBounds;

	[Range(0f, 500f), Tooltip("How much wind affects the cloth when blowing at full strength.")]
	public float windStrength = 250f;

	[Range(0f, 50f), Tooltip("Wind's random range when the wind is at maximum strength.")]
	public float windVariance = 25f;

	[Tooltip("Distance at which the cloth will stop being cloth and turn into a static mesh")]
	public float clothDistance = 100f;

	/// <summary>
	/// After the floating origin shifts, the cloth would treat the jump as motion, so the motion is
	/// cleared.
	/// </summary>
	void OnEnable () { FloatingOrigin.onPostReposition += PostReposition; }
	void OnDisable () { FloatingOrigin.onPostReposition -= PostReposition; }

	/// <summary>
	/// Cache the components.
	/// </summary>

	void Start ()
	{
		mTrans = transform;
		mCloth = GetComponent<Cloth>();
		mRen = GetComponent<SkinnedMeshRenderer>();
		mBounds = mRen.localBounds;

		var rootObj = GetComponentInParent<TNObject>();

		// The periodic check runs only on enabled network objects with a nonzero uid. Otherwise
		// the cloth stays in its starting state.
		if (rootObj != null && rootObj.uid != 0 && rootObj.enabled)
		{
			InvokeRepeating("PeriodicUpdate", 0f, 1f);
		}
	}

	/// <summary>
	/// Floating origin post-reposition event -- clear the cloth's velocity.
	/// </summary>

	void PostReposition ()
	{
		if (mCloth != null) mCloth.ClearTransformMotion();
	}

	/// <summary>
	/// Update the cloth's velocity based on the wind factor.
	/// </summary>

	void FixedUpdate ()
	{
		if (mCloth != null)
		{
			Vector3 dir;
			float factor;
			GameWind.GetAt(out dir, out factor);
			// Wind strength scales both the steady push and the random part.
			var force = dir * factor;
			mCloth.externalAcceleration = force * windStrength;
			mCloth.randomAcceleration = force * windVariance;
		}
	}

	/// <summary>
	/// Periodic update that tries to detect whether cloth simulation is needed.
	/// </summary>

	void PeriodicUpdate ()
	{
		bool cloth = !UILoadingScreen.isVisible && gameObject.activeInHierarchy;

		if (cloth)
		{
			// Distance is measured flat from the floating origin. Example: at 100 the cloth turns
			// static at 100 units and beyond.
			float dist = GameTools.GetFlatDistance(FloatingOrigin.localPosition, mTrans.position);
			cloth = dist < clothDistance;
		}

		if (mCloth.enabled != cloth)
		{
			mCloth.enabled = cloth;
			// Resets the bounds saved at start whenever simulation is switched on or off.
			mRen.localBounds = mBounds;
		}
	}
}

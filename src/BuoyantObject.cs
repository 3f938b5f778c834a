using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// All objects that want to be floating should have a BuoyantObject attached to them.
/// </summary>

[RequireComponent(typeof(AdvancedDrag))]
public class BuoyantObject : MonoBehaviour
{
	static public float airDensity = 1.225f;
	static public float liquidDensity = 1000f;

	public delegate float SampleFunc (float x, float z);

	/// <summary>
	/// Editable function for sampling the water height. By default the ocean's height is sampled, limited to no less than -1.
	/// Scripts can supply a faster or more accurate wave height function here.
	/// </summary>

	static public SampleFunc SampleWaterHeight = delegate (float x, float z)
	{
		// Default implementation uses Ceto
		float height = Ceto.Ocean.SampleHeight(x, z);
		// The sampled water height never goes below -1.
		return (height < -1f) ? -1f : height;
	};

	/// <summary>
	/// Simplified buoyancy uses water height of 0. This will result in better performance.
	/// </summary>

	[Tooltip("Simplified buoyancy uses water height of 0. Non-simplified will sample the actual water height (very slow)")]
	public bool simplified = false;

	/// <summary>
	/// Buoyancy effect. 0 means the object will sink.
	/// </summary>

	[Tooltip("Buoyancy effect -- 0 means the object will sink")]
	[Range(0f, 1f)]
	public float buoyancy = 1f;

	/// <summary>
	/// Buoyancy spring's strength. Works the same as a physical spring would -- the higher the value, the harder the object is pushed up.
	/// </summary>

	[Header("Spring")]
	[Tooltip("Buoyancy spring's strength -- higher value means the force pushing at the rigidbody will be more stiff")]
	public float springStrength = 20f;

	/// <summary>
	/// Buoyancy spring's length. Larger numbers mean the object floats higher. Smaller numbers mean it will sink further down.
	/// </summary>

	[Tooltip("Buoyancy spring's length -- higher value means the rigidbody will be allowed to sink deeper")]
	public float springLength = 1f;

	/// <summary>
	/// How submerged the object is. Used to determine the object's resistance inside the liquid.
	/// NOTE: Don't set this value -- it's automatically calculated and you will always have it readily available.
	/// </summary>

	[System.NonSerialized]
	public float submersionFactor = 0f;

	/// <summary>
	/// Buoyancy sampling points. If there are none, the object's position is sampled instead.
	/// </summary>

	[Header("Buoyancy Points")]
	[Tooltip("Buoyancy sampling points -- at least one point is needed for buoyancy to work")]
	public List<Transform> points = new List<Transform>();

	Transform mTrans;
	Rigidbody mRb;
	AdvancedDrag mDrag;
	float mIdeal;

	/// <summary>
	/// Cache the transform and rigidbody.
	/// </summary>

	void Awake ()
	{
		mTrans = transform;
		mRb = GetComponent<Rigidbody>();
		mDrag = GetComponent<AdvancedDrag>();
		SeaVehicle sv = GetComponent<SeaVehicle>();
		// Sea vehicles use their ideal mass so cargo weight doesn't increase lift, and the force
		// later uses the smaller of ideal and actual mass.
		mIdeal = (sv != null) ? sv.idealMass : mRb.mass;
	}

	/// <summary>
	/// Calculate the submersion factor and apply buoyant force.
	/// </summary>

	void FixedUpdate ()
	{
		// A minimum spring length keeps the later division by springLength from blowing up.
		if (springLength < 0.001f) springLength = 0.001f;

		// Static objects may not have a rigidbody yet
		if (mRb == null) mRb = GetComponent<Rigidbody>();

		// Kinematic bodies ignore forces, so they are skipped.
		if (mRb == null || mRb.isKinematic) return;

		// The fallback sample point is the transform position whenever points is not null,
		// including when it is empty.
		Vector3 pts = (points == null) ? mRb.worldCenterOfMass : mTrans.position;

		// Ensure the object has not gone insane
		if (MathD.IsNanOrInfinity(pts)) return;

		// List of points to sample against
		if (Drararix.MeshTerrain.isValid)
		{
			if (points != null && points.Count > 0)
			{
				int pointsCount = points.Count;
				submersionFactor = 0f;

				// Sample the height at each point -- more accurate for larger objects
				for (int i = 0; i < pointsCount; ++i)
				{
					// Submersion starts from zero each frame; each Sample returns its share
					// already averaged over the points and also adds its own buoyant force.
					submersionFactor += Sample(points[i].position);
				}
			}
			else
			{
				submersionFactor = Sample(pts);
			}
		}

		// Set the drag's density to be a blend of the liquid and air density
		mDrag.density = Mathf.Lerp(airDensity, liquidDensity, Mathf.Clamp01(submersionFactor));
		mDrag.forcePositionBias = buoyancy;
	}

	/// <summary>
	/// Apply buoyant force to the specified point.
	/// </summary>

	float Sample (Vector3 pos)
	{
		float subFactor = 0f;

		if (Drararix.MeshTerrain.isValid)
		{
			float terHeight = (float)Drararix.MeshTerrain.SampleHeight(FloatingOrigin.positionOffset.x + pos.x, FloatingOrigin.positionOffset.z + pos.z);

		    // Buoyancy applies only where the terrain is below 0.5; on higher ground the factor
		    // stays zero.
		    if (terHeight < 0.5f)
			{
				float wHeight = simplified ? 0f : SampleWaterHeight(pos.x, pos.z);
				// At a depth equal to half the spring length the factor is 0. For a spring length
				// of 1, a point at the water surface scores 0.5 and a point 0.5 below scores 1.
				subFactor = Mathf.Max(0f, (wHeight - pos.y + springLength * 0.5f) / springLength);

				// Average the submersion factor across iterations
				if (points != null && points.Count > 0) subFactor /= points.Count;

				// Only push the submerged parts
				subFactor *= Mathf.Clamp01(wHeight - terHeight);
			}
		}

		if (subFactor != 0f && buoyancy > 0f)
 	       	mRb.AddForceAtPosition(Vector3.up * ((subFactor * Mathf.Min(mIdeal, mRb.mass)) * springStrength * buoyancy), pos);

		return subFactor;
	}
}

using UnityEngine;
using TNet;

/// <summary>
/// A place or object in the world that a stage of the tutorial is about, such as where to fly or what to mine.
/// </summary>

public class TutorialPOI : MonoBehaviour
{
	/// <summary>
	/// Tutorial stage this point belongs to.
	/// </summary>

	public int stage;

	static List<TutorialPOI> mList = new List<TutorialPOI>();

	void OnEnable () { mList.Add(this); }
	void OnDisable () { mList.Remove(this); }

	/// <summary>
	/// First point of the specified stage, or null.
	/// </summary>

	static public TutorialPOI Find (int stage)
	{
		for (int i = 0; i < mList.size; ++i) if (mList.buffer[i].stage == stage) return mList.buffer[i];
		return null;
	}

	/// <summary>
	/// Distance from the player's vehicle to the point of the specified stage; float.MaxValue if either is missing.
	/// </summary>

	static public float GetDistanceTo (int stage)
	{
		TutorialPOI poi = Find(stage);
		ControllableEntity ce = ControllableEntity.mine;
		if (poi == null || ce == null) return float.MaxValue;
		return ce.GetDistanceTo(poi.transform.position);
	}

	/// <summary>
	/// Mark the points of the specified stage with an arrow, and take the arrows off the others.
	/// </summary>

	static public void Highlight (int stage)
	{
		for (int i = 0; i < mList.size; ++i)
		{
			TutorialPOI p = mList.buffer[i];
			PointOfInterest marker = p.GetComponent<PointOfInterest>();
			if (p.stage == stage) { if (marker == null) p.gameObject.AddComponent<PointOfInterest>(); }
			else if (marker != null) Destroy(marker);
		}
	}
}

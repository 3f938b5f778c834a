/*
 * Keeps a static list of enabled markers, so callers can set visibility per stage number and pass
 * each visible marker of a stage to UIPointOfInterest.Add with its rotation.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Tutorial POI point.
/// </summary>

public class UITutorialPOI : MonoBehaviour
{
	public int stage;
	public float rotation;
	public bool visible = true;

	static List<UITutorialPOI> list = new List<UITutorialPOI>();

	void OnEnable () { list.Add(this); }
	void OnDisable () { list.Remove(this); }

	static public void SetActive (int stage, bool val)
	{
		// Only enabled markers are in the list, so a disabled marker keeps its old flag and misses
		// later changes.
		foreach (UITutorialPOI p in list) if (p.stage == stage) p.visible = val;
	}

	static public void Highlight (int stage)
	{
		foreach (UITutorialPOI p in list)
		{
			if (p.visible && p.stage == stage)
			{
				UIPointOfInterest.Add(p.transform, Vector3.zero, p.rotation);
			}
		}
	}
}

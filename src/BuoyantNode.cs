using UnityEngine;

/// <summary>
/// Buoyant node: Automatically ties into the BuoyantObject script.
/// </summary>

public class BuoyantNode : MonoBehaviour
{
	BuoyantObject mNode;

	void OnEnable ()
	{
		// The node registers with the nearest BuoyantObject in its parents and unregisters when
		// disabled, so the points list only holds enabled nodes.
		if (mNode == null)
		{
			mNode = GetComponentInParent<BuoyantObject>();

			if (mNode != null)
			{
				mNode.points.Add(transform);
			}
		}
	}

	void OnDisable ()
	{
		if (mNode != null)
		{
			mNode.points.Remove(transform);
			mNode = null;
		}
	}
}

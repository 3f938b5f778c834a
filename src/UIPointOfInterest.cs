using UnityEngine;

/// <summary>
/// Flash a marker on the player indicator, then destroy it.
/// </summary>

public class UIPointOfInterest : MonoBehaviour
{
	static UIPointOfInterest mInst;

	public GameObject prefab;
	public float lifetime = 4f;

	void OnEnable () { mInst = this; }
	/// <summary>
	/// Clears the static only if it still points here, so a newer instance is not unset.
	/// </summary>
	void OnDisable () { if (mInst == this) mInst = null; }

	static public void Add (Transform parent, Vector3 localPos, float rotation)
	{
		if (mInst)
		{
			GameObject go = NGUITools.AddChild(parent, mInst.prefab);
			Transform trans = go.transform;
			trans.localPosition = localPos;

			// Automatically set the panel's depth to be something reasonable
			UIPanel panel = parent.GetComponentInParent<UIPanel>();

			if (panel != null)
			{
				UIPanel myPanel = go.GetComponent<UIPanel>();
				// Sits two depths above the enclosing panel so the marker draws over it.
				myPanel.depth = panel.depth + 2;
			}

			UIRoot root = parent.GetComponentInParent<UIRoot>();
			// Moved under the root after taking its local position, so the marker is placed
			// relative to the parent yet not carried by it or clipped by its panels.
			if (root != null) trans.parent = root.transform;
			trans.localRotation = Quaternion.Euler(0f, 0f, rotation);

			// Destroyed after the configured lifetime, 4 seconds by default.
			Destroy(go, mInst.lifetime);
		}
	}
}

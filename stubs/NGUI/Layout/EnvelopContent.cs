// Stand-in for the UI library's EnvelopContent: resizes its widget to enclose the widgets under a target.
using UnityEngine;

/// <summary>
/// Sizes the widget on this object to cover the content under targetRoot.
/// </summary>

[RequireComponent(typeof(UIWidget))]
public class EnvelopContent : MonoBehaviour
{
	/// <summary>
	/// Root of the content to enclose.
	/// </summary>

	public Transform targetRoot;

	/// <summary>
	/// Whether disabled widgets and inactive objects are left out.
	/// </summary>

	public bool ignoreDisabled = true;

	void Start () { Execute(); }

	/// <summary>
	/// Resize and move the widget to the content's extents.
	/// </summary>

	public void Execute ()
	{
		UIWidget w = GetComponent<UIWidget>();
		Transform parent = transform.parent;
		Vector3 min, max;
		if (targetRoot == null || parent == null || !NGUIMath.GetWidgetExtents(parent, targetRoot, ignoreDisabled, w, out min, out max)) return;
		w.SetRect(min.x, min.y, max.x - min.x, max.y - min.y);
	}
}

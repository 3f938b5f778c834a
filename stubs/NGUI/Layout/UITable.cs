// Stand-in for the UI library's UITable: places its children in rows and columns sized by the widgets each child holds.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays its children out as a table whose cells are as large as their content.
/// </summary>

public class UITable : MonoBehaviour
{
	public enum Direction { Down, Up }

	/// <summary>
	/// Children per row (0 = all in one row).
	/// </summary>

	public int columns = 0;

	/// <summary>
	/// Whether rows go down or up from the first.
	/// </summary>

	public Direction direction = Direction.Down;

	/// <summary>
	/// Order of the children.
	/// </summary>

	public UIGrid.Sorting sorting = UIGrid.Sorting.None;

	/// <summary>
	/// Whether inactive children are left out.
	/// </summary>

	public bool hideInactive = true;

	/// <summary>
	/// Space around each cell's content.
	/// </summary>

	public Vector2 padding = Vector2.zero;

	/// <summary>
	/// Comparison used by Sorting.Custom.
	/// </summary>

	public System.Comparison<Transform> onCustomSort;

	/// <summary>
	/// The children to lay out, in sorting order.
	/// </summary>

	public List<Transform> GetChildList ()
	{
		Transform t = transform;
		List<Transform> list = new List<Transform>();

		for (int i = 0; i < t.childCount; ++i)
		{
			Transform ch = t.GetChild(i);
			if (!hideInactive || ch.gameObject.activeSelf) list.Add(ch);
		}

		if (sorting == UIGrid.Sorting.Alphabetic) UIGrid.SortStable(list, delegate (Transform a, Transform b) { return string.CompareOrdinal(a.name, b.name); });
		else if (sorting == UIGrid.Sorting.Horizontal) UIGrid.SortStable(list, delegate (Transform a, Transform b) { return a.localPosition.x.CompareTo(b.localPosition.x); });
		else if (sorting == UIGrid.Sorting.Vertical) UIGrid.SortStable(list, delegate (Transform a, Transform b) { return b.localPosition.y.CompareTo(a.localPosition.y); });
		else if (sorting == UIGrid.Sorting.Custom && onCustomSort != null) UIGrid.SortStable(list, onCustomSort);
		return list;
	}

	/// <summary>
	/// Place the children: each column as wide as its widest content, each row as tall as its tallest,
	/// content's top-left at its cell's top-left plus padding.
	/// </summary>

	public void Reposition ()
	{
		List<Transform> list = GetChildList();
		int cols = (columns > 0) ? columns : Mathf.Max(1, list.Count);
		int rows = (list.Count + cols - 1) / cols;
		Vector3[] mins = new Vector3[list.Count];
		float[] colW = new float[cols];
		float[] rowH = new float[rows];

		for (int i = 0; i < list.Count; ++i)
		{
			Vector3 min, max;
			if (!NGUIMath.GetWidgetExtents(list[i], list[i], hideInactive, null, out min, out max)) min = max = Vector3.zero;
			mins[i] = new Vector3(min.x, max.y, 0f);
			colW[i % cols] = Mathf.Max(colW[i % cols], max.x - min.x + padding.x * 2f);
			rowH[i / cols] = Mathf.Max(rowH[i / cols], max.y - min.y + padding.y * 2f);
		}

		float y = 0f;

		for (int r = 0; r < rows; ++r)
		{
			float x = 0f;

			for (int c = 0; c < cols && r * cols + c < list.Count; ++c)
			{
				int i = r * cols + c;
				Transform t = list[i];
				float top = (direction == Direction.Down) ? -y : y + rowH[r];
				t.localPosition = new Vector3(x + padding.x - mins[i].x, top - padding.y - mins[i].y, t.localPosition.z);
				x += colW[c];
			}
			y += rowH[r];
		}
	}
}

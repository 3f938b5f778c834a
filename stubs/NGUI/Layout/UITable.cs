// Stand-in for the UI library's UITable: places its active children in rows and columns sized by the widgets each child holds.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays its children out as a table whose cells are as large as their content.
/// </summary>

public class UITable : MonoBehaviour
{
	/// <summary>
	/// Children per row (0 = all in one row).
	/// </summary>

	public int columns = 0;

	/// <summary>
	/// Place the active children in hierarchy order: each column as wide as its widest content, each row as tall as its
	/// tallest, rows going down, content's top-left at its cell's top-left.
	/// </summary>

	public void Reposition ()
	{
		Transform tr = transform;
		List<Transform> list = new List<Transform>();

		for (int i = 0; i < tr.childCount; ++i)
		{
			Transform ch = tr.GetChild(i);
			if (ch.gameObject.activeSelf) list.Add(ch);
		}

		int cols = (columns > 0) ? columns : Mathf.Max(1, list.Count);
		int rows = (list.Count + cols - 1) / cols;
		Vector3[] mins = new Vector3[list.Count];
		float[] colW = new float[cols];
		float[] rowH = new float[rows];

		for (int i = 0; i < list.Count; ++i)
		{
			Vector3 min, max;
			if (!NGUIMath.GetWidgetExtents(list[i], list[i], true, null, out min, out max)) min = max = Vector3.zero;
			mins[i] = new Vector3(min.x, max.y, 0f);
			colW[i % cols] = Mathf.Max(colW[i % cols], max.x - min.x);
			rowH[i / cols] = Mathf.Max(rowH[i / cols], max.y - min.y);
		}

		float y = 0f;

		for (int r = 0; r < rows; ++r)
		{
			float x = 0f;

			for (int c = 0; c < cols && r * cols + c < list.Count; ++c)
			{
				int i = r * cols + c;
				Transform t = list[i];
				t.localPosition = new Vector3(x - mins[i].x, -y - mins[i].y, t.localPosition.z);
				x += colW[c];
			}
			y += rowH[r];
		}
	}
}

// Stand-in for the UI library's UIGrid: places its children in fixed-size cells, in sorted order, rows of maxPerLine.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays its children out on a grid of cellWidth x cellHeight cells.
/// </summary>

public class UIGrid : MonoBehaviour
{
	public enum Sorting { None, Alphabetic, Custom }

	/// <summary>
	/// Order of the children.
	/// </summary>

	public Sorting sorting = Sorting.None;

	/// <summary>
	/// Cells per row before a new one starts (0 = one row).
	/// </summary>

	public int maxPerLine = 0;

	public float cellWidth = 200f;
	public float cellHeight = 200f;

	/// <summary>
	/// Whether inactive children are left out (and take no cell).
	/// </summary>

	public bool hideInactive = false;

	/// <summary>
	/// Comparison used by Sorting.Custom.
	/// </summary>

	public System.Comparison<Transform> onCustomSort;

	[System.NonSerialized] bool mStarted = false;

	/// <summary>
	/// The children to lay out (active ones only with hideInactive), in sorting order.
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

		if (sorting == Sorting.Alphabetic) SortStable(list, delegate (Transform a, Transform b) { return string.CompareOrdinal(a.name, b.name); });
		else if (sorting == Sorting.Custom && onCustomSort != null) SortStable(list, onCustomSort);
		return list;
	}

	/// <summary>
	/// Insertion sort: keeps equal children in their hierarchy order.
	/// </summary>

	static void SortStable (List<Transform> list, System.Comparison<Transform> cmp)
	{
		for (int i = 1; i < list.Count; ++i)
		{
			Transform t = list[i];
			int j = i - 1;
			for (; j >= 0 && cmp(list[j], t) > 0; --j) list[j + 1] = list[j];
			list[j + 1] = t;
		}
	}

	/// <summary>
	/// Place every child in its cell: the first at the grid's origin, then right by one cell, rows going down.
	/// </summary>

	public void Reposition ()
	{
		List<Transform> list = GetChildList();

		for (int i = 0; i < list.Count; ++i)
		{
			int x = (maxPerLine > 0) ? i % maxPerLine : i;
			int y = (maxPerLine > 0) ? i / maxPerLine : 0;
			Transform t = list[i];
			t.localPosition = new Vector3(x * cellWidth, -y * cellHeight, t.localPosition.z);
		}
	}

	void Start ()
	{
		if (mStarted) return;
		mStarted = true;
		Reposition();
	}
}

/*
 * Shows a per-player stat table for the current instance. InfrequentUpdate refreshes it once per
 * second while enabled and stops on disable. Each update rebuilds rows when the player count
 * changes, otherwise rebinds them. It then updates and sorts them descending by the selected
 * column, and names them so the grid's alphabetic sort keeps that order. Turning a column toggle
 * on forces an update. Leave exits the instance, asking first if it is unfinished.
 */
using UnityEngine;

/// <summary>
/// Mid-game progress indicator.
/// </summary>

public class UISimSumWindow : MonoBehaviour
{
	public GameObject linePrefab;
	public UILabel elapsedTime;
	public UIGrid grid;
	public UIScrollView scrollView;
	public UIButton btnLeave;
	public UIToggle[] columns;

	/// <summary>
	/// Null until the first update creates it.
	/// </summary>
	TNet.List<UISimSumLine> mLines;
	int mSelectedColumn = 0;

	void OnEnable ()
	{
		InfrequentUpdate();
		// One update runs at once, then one per second after a one-second delay.
		InvokeRepeating("InfrequentUpdate", 1f, 1f);
		// Leave is shown only inside an instance, meaning a nonzero instance ID.
		btnLeave.gameObject.SetActive(WorldGenerator.instanceID != 0);
	}

	void Start ()
	{
		foreach (var col in columns)
		{
			// Each delegate captures its own toggle.
			var c = col;

			EventDelegate.Set(col.onChange, delegate ()
			{
				// Reacts only to the toggle being turned on.
				if (c.value) InfrequentUpdate();
			});
		}

		EventDelegate.Set(btnLeave.onClick, LeaveInstance);
	}

	void LeaveInstance ()
	{
		if (WorldGenerator.instanceID == 0) return;

		if (!WorldGenerator.instanceIsFinished)
		{
			// LeaveNow runs only if the dialog is confirmed.
			UIDialogWindow.Show(Localization.Get("LeaveInst", true), Localization.Get("LeaveConf", true), LeaveNow, null);
		}
		else LeaveNow();
	}

	void LeaveNow ()
	{
		btnLeave.gameObject.SetActive(false);
		WorldGenerator.LeaveInstance();
	}

	void OnDisable ()
	{
		CancelInvoke("InfrequentUpdate");
	}

	/// <summary>
	/// Don't update the stats every frame.
	/// </summary>

	void InfrequentUpdate ()
	{
		elapsedTime.text = "(T) " + GameTools.FormatTime(WorldGenerator.instanceTime);

		// Adjust the list
		bool reposition = false;
		int size = InstancePlayerRecord.list.size;

		// Rows are rebuilt only when the player count differs; otherwise the existing rows just
		// get their players rebound.
		if (mLines == null || mLines.size != size)
		{
			if (scrollView != null)
			{
				reposition = true;
				scrollView.ResetPosition();
			}

			if (mLines != null)
			{
				for (int i = 0; i < mLines.size; ++i)
					NGUITools.Destroy(mLines.buffer[i].gameObject);
				mLines.Clear();
			}
			else mLines = new TNet.List<UISimSumLine>();

			var parent = grid.gameObject;

			for (int i = 0; i < size; ++i)
			{
				var obj = NGUITools.AddChild(parent, linePrefab);
				var line = obj.GetComponent<UISimSumLine>();
				line.player = InstancePlayerRecord.list.buffer[i];
				mLines.Add(line);
			}
		}
		else for (int i = 0; i < size; ++i) mLines.buffer[i].player = InstancePlayerRecord.list.buffer[i];

		// Find the currently selected column
		mSelectedColumn = 0;

		// The first toggle that is on wins; column 0 is used when none is on.
		for (int i = 0; i < columns.Length; ++i)
		{
			if (columns[i].value)
			{
				mSelectedColumn = i;
				break;
			}
		}

		// Update all list entries
		for (int i = 0; i < mLines.size; ++i)
			mLines.buffer[i].UpdateData(mSelectedColumn);

		// Sort the entries
		if (mLines.size != 0) mLines.Sort(Compare);

		// Names 'A', 'B', 'C' and so on follow the sorted order, so the grid's alphabetic sort
		// keeps the ranking.
		for (int i = 0; i < mLines.size; ++i)
			mLines.buffer[i].name = ((char)('A' + i)).ToString();

		grid.sorting = UIGrid.Sorting.Alphabetic;
		grid.Reposition();
		// Reset again after the new rows are placed.
		if (reposition) scrollView.ResetPosition();
	}

	int Compare (UISimSumLine a, UISimSumLine b)
	{
		// The comparison is reversed, so the order is descending and 300 comes before 120.
		return b.data[mSelectedColumn].CompareTo(a.data[mSelectedColumn]);
	}

	static public void Show ()
	{
		var gw = GameWindows.instance;
		if (gw != null && gw.simulationSummary != null) UIWindow.Show(gw.simulationSummary, false);
	}

	static public void Hide ()
	{
		var gw = GameWindows.instance;
		if (gw != null && gw.simulationSummary != null) UIWindow.Hide(gw.simulationSummary);
	}
}

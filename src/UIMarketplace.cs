using UnityEngine;
using System.Collections.Generic;
using TNet;

/// <summary>
/// Logic for the marketplace window.
/// </summary>

public class UIMarketplace : MonoBehaviour
{
	public UIPopupList buySell;
	public GameObject linePrefab;
	public UIGrid grid;
	public UIScrollView view;
	public UILabel label;
	public UILabel creditsLabel;

	enum Choice { Buy, Sell }

	/// <summary>
	/// All visible item records associated with their lines.
	/// </summary>

	class Record
	{
		public UIMarketplaceLine line;
		public bool isValid = true;
	}

	Choice mChoice = Choice.Buy;
	Dictionary<string, Record> mRecords = new Dictionary<string, Record>();
	TNet.List<string> mTemp = new TNet.List<string>();
	bool mStarted = false;
	bool mIgnore = false;

	/// <summary>
	/// Make sure to refresh the marketplace visual info when it becomes active.
	/// </summary>

	void OnEnable ()
	{
		// Start sets mStarted and then calls OnEnable itself, so the first enable before Start
		// does no work and the refresh loop is never scheduled twice.
		if (mStarted)
		{
			Clear();
			Refresh();
			InvokeRepeating("Refresh", 1f, 1f);
		}
	}

	/// <summary>
	/// Stops the once-per-second refresh while hidden; OnEnable rebuilds everything from scratch.
	/// </summary>
	void OnDisable () { CancelInvoke("Refresh"); }

	/// <summary>
	/// Mark this script and refresh the marketplace.
	/// </summary>

	void Start ()
	{
		mStarted = true;
		buySell.value = mChoice.ToString();
		EventDelegate.Add(buySell.onChange, delegate()
		{
			// mIgnore guards against reacting to programmatic popup changes.
			if (!mIgnore)
			{
				Choice newChoice = (UIPopupList.current.value == "Buy") ? Choice.Buy : Choice.Sell;

				if (newChoice != mChoice)
				{
					mChoice = newChoice;
					// Switching between buying and selling discards all lines, since the same
					// resource name means a different listing in each mode.
					Clear();
					Refresh();
				}
			}
		});

		OnEnable();
	}

	/// <summary>
	/// Destroy all created children objects.
	/// </summary>

	void Clear()
	{
		NGUITools.DestroyChildren(grid.transform);
		mRecords.Clear();
		label.alpha = 1f;
	}

	/// <summary>
	/// Refresh the outpost listings.
	/// </summary>

	void Refresh ()
	{
		// Mark-and-sweep: every record starts invalid, GetRecord revalidates those still listed,
		// and the rest are destroyed below.
		foreach (var ent in mRecords) ent.Value.isValid = false;
		ControllableEntity ce = ControllableEntity.mine;
		FactionOutpost fo = FactionOutpost.closestToPlayer;

		bool isNew = false;

		if (fo != null && ce != null)
		{
			// When buying, the player's credits limit the deal; when selling, the outpost's
			// credits do.
			double cash = (mChoice == Choice.Buy) ? ce.GetAvailableResource("Credits") : fo.GetAvailableResource("Credits");

			creditsLabel.text = Compound.GetResourceSymbol("Credits") + " " +
				Compound.GetAmountText("Credits", cash, false);

			if (mChoice == Choice.Buy)
			{
				var list = fo.sellList;

				if (list != null && list.children.size > 0)
				{
					for (int i = 0; i < list.children.size; ++i)
					{
						var dn = list.children.buffer[i];
						var visible = dn.Get<Vector3>();

						// The listing's x component is used as its visibility test; only positive
						// values produce a line.
						if (visible.x > 0f)
						{
							Record r = GetRecord(dn.name, ref isNew);
							r.line.Set(fo, dn.name, true);
						}
					}
				}
			}
			else if (mChoice == Choice.Sell)
			{
				var list = fo.buyList;

				if (list != null && list.children.size > 0)
				{
					for (int i = 0; i < list.children.size; ++i)
					{
						var dn = list.children.buffer[i];
						var visible = dn.Get<Vector3>();

						if (visible.x > 0f)
						{
							Record r = GetRecord(dn.name, ref isNew);
							r.line.Set(fo, dn.name, false);
						}
					}
				}
			}
		}

		// Clean out all invalid entries
		foreach (var ent in mRecords)
		{
			if (!ent.Value.isValid)
			{
				NGUITools.Destroy(ent.Value.line.gameObject);
				ent.Value.line = null;
				// Keys are collected and removed afterwards because a Dictionary cannot be
				// modified while it is being enumerated.
				mTemp.Add(ent.Key);
			}
		}

		// Is anything marked for deletion?
		if (mTemp.size > 0)
		{
			// Delete the entries
			foreach (string str in mTemp) mRecords.Remove(str);
			mTemp.Clear();
		}

		// The label is shown only when nothing is listed, so it acts as an empty-list message.
		if (mRecords.Count == 0)
		{
			label.alpha = 1f;
		}
		else
		{
			label.alpha = 0f;
		}

		// Repositioning and scrolling back to the top happen only when lines were added, so the
		// periodic refresh does not jump the view.
		if (isNew)
		{
			grid.hideInactive = true;
			grid.sorting = UIGrid.Sorting.Alphabetic;
			grid.Reposition();
			view.ResetPosition();
		}
	}

	/// <summary>
	/// Add a new record or retrieve an existing one for the specified item.
	/// </summary>

	Record GetRecord (string resName, ref bool isNew)
	{
		Record rec;

		if (mRecords.TryGetValue(resName, out rec))
		{
			rec.isValid = true;
			return rec;
		}

		// The grid is repositioned once before the first new child of this pass is added; isNew
		// stays true for the rest of the pass.
		if (!isNew) grid.Reposition();
		isNew = true;

		rec = new Record();
		rec.isValid = true;
		mRecords[resName] = rec;

		var go = NGUITools.AddChild(grid.gameObject, linePrefab);
		// The object is named after the localized resource so the alphabetic grid sorting follows
		// the displayed name.
		go.name = Localization.Get(resName);
		rec.line = go.GetComponent<UIMarketplaceLine>();
		return rec;
	}
}

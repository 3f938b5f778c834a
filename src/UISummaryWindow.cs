using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Resource summary of the outpost the player is at: for each resource, how many buildings make or use it,
/// how much it changes by per second, and how much of it is stored out of how much room.
/// </summary>

public class UISummaryWindow : MonoBehaviour
{
	/// <summary>
	/// Summary of one resource.
	/// </summary>

	public class Record
	{
		public int count;
		public double perSecond;
		public double stored;
		public double capacity;
	}

	public GameObject linePrefab;
	public UIGrid grid;

	Dictionary<string, UISummaryLine> mLines = new Dictionary<string, UISummaryLine>();
	Dictionary<string, Record> mRecords = new Dictionary<string, Record>();

	void OnEnable ()
	{
		Refresh();
		InvokeRepeating("Refresh", 1f, 1f);
	}

	void OnDisable () { CancelInvoke("Refresh"); }

	Record GetRecord (string resName)
	{
		Record rec;
		if (!mRecords.TryGetValue(resName, out rec)) mRecords[resName] = rec = new Record();
		return rec;
	}

	/// <summary>
	/// Gather the records of the closest outpost and show one line for each.
	/// </summary>

	void Refresh ()
	{
		mRecords.Clear();
		var op = FactionOutpost.closestToPlayer;

		if (op != null)
		{
			var stored = op.stored;

			for (int i = 0; i < stored.size; ++i)
			{
				var rec = GetRecord(stored.buffer[i].name);
				rec.stored = stored.buffer[i].available;
				rec.capacity = stored.buffer[i].capacity;
			}

			foreach (var gen in GeneratorObject.list)
			{
				if (gen.outpost != op || gen.resources == null) continue;

				for (int i = 0; i < gen.resources.Length; ++i)
				{
					var res = gen.resources[i];
					if (!res.isValid) continue;
					var rec = GetRecord(res.name);
					++rec.count;
					rec.perSecond += res.value * gen.activeUtilization * (res.value > 0.0 ? gen.production : gen.consumption);
				}
			}
		}

		var parent = grid.gameObject;
		bool reposition = false;

		foreach (var pair in mRecords)
		{
			UISummaryLine line;

			if (!mLines.TryGetValue(pair.Key, out line))
			{
				line = NGUITools.AddChild(parent, linePrefab).GetComponent<UISummaryLine>();
				line.name = Localization.Get(pair.Key);
				mLines[pair.Key] = line;
				reposition = true;
			}
			line.record = pair.Value;
			line.Refresh(Localization.Get(pair.Key), pair.Key);
		}

		var gone = new List<string>();
		foreach (var pair in mLines) if (!mRecords.ContainsKey(pair.Key)) gone.Add(pair.Key);

		foreach (var key in gone)
		{
			NGUITools.Destroy(mLines[key].gameObject);
			mLines.Remove(key);
			reposition = true;
		}

		if (reposition)
		{
			grid.sorting = UIGrid.Sorting.Alphabetic;
			grid.Reposition();
		}
	}
}

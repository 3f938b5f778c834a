// Stand-in for the UI library's EventDelegate: a callback kept in a list that a widget runs when its event fires.
using System.Collections.Generic;

/// <summary>
/// One entry of a widget's event list (onClick, onChange, onSubmit, onFinished...).
/// </summary>

[System.Serializable]
public class EventDelegate
{
	/// <summary>
	/// The callback signature every event list uses.
	/// </summary>

	public delegate void Callback ();

	// Serialized, as the library keeps its target and method: a cloned entry calls the clone's copy of its target.
	[UnityEngine.SerializeField] Callback mCallback;

	public EventDelegate (Callback call) { mCallback = call; }

	/// <summary>
	/// Whether the entry holds a callback.
	/// </summary>

	public bool isValid { get { return mCallback != null; } }

	/// <summary>
	/// Run the callback. Returns false if there is none.
	/// </summary>

	public bool Execute ()
	{
		if (mCallback == null) return false;
		mCallback();
		return true;
	}

	/// <summary>
	/// Run every entry the list holds when called, in order (a callback may change the list).
	/// </summary>

	static public void Execute (List<EventDelegate> list)
	{
		if (list == null) return;
		EventDelegate[] copy = list.ToArray();
		for (int i = 0; i < copy.Length; ++i) if (copy[i] != null) copy[i].Execute();
	}

	/// <summary>
	/// Replace the list's contents with the one callback.
	/// </summary>

	static public EventDelegate Set (List<EventDelegate> list, Callback callback)
	{
		if (list == null) return null;
		list.Clear();
		if (callback == null) return null;
		EventDelegate del = new EventDelegate(callback);
		list.Add(del);
		return del;
	}

	/// <summary>
	/// Append the callback to the list unless it is already there.
	/// </summary>

	static public EventDelegate Add (List<EventDelegate> list, Callback callback)
	{
		if (list == null || callback == null) return null;

		for (int i = 0; i < list.Count; ++i)
			if (list[i] != null && list[i].mCallback == callback) return list[i];

		EventDelegate del = new EventDelegate(callback);
		list.Add(del);
		return del;
	}
}

using System.Collections.Generic;
using UnityEngine;

namespace Drararix
{
/// <summary>
/// Unlike OnTriggerEnter/Exit, TriggerListener provides information about colliders inside it at any given time,
/// and the game object ID is based on the rigidbody the collider is attached to, not the collider itself.
/// </summary>

public class TriggerListener : MonoBehaviour
{
	public delegate void OnHitCollider (Collider mine, Collider other, bool enter);
	public delegate void OnHitRigidbody (Rigidbody other, bool enter);

	public OnHitCollider onHitCollider;
	public OnHitRigidbody onHitRigidbody;

	class Entry
	{
		public Rigidbody remoteRB;
		/// <summary>
		/// Parallel to localCols: index i in both lists is one contact pair, so both must always be
		/// added to and removed from together.
		/// </summary>
		public List<Collider> localCols;
		public List<Collider> remoteCols;
	}

	/// <summary>
	/// One entry per remote rigidbody; colliders without a rigidbody are never recorded.
	/// </summary>
	List<Entry> mCollisions = new List<Entry>();

	/// <summary>
	/// Get an entry for the specified remote rigidbody.
	/// </summary>

	Entry GetEntry (Rigidbody otherRB)
	{
		for (int i = 0, imax = mCollisions.Count; i < imax; ++i)
		{
			Entry ent = mCollisions[i];
			if (ent.remoteRB == otherRB) return ent;
		}
		return null;
	}

	/// <summary>
	/// Remove the contact pair matching both colliders from the entry, keeping the lists aligned.
	/// </summary>

	bool RemovePair (Entry ent, Collider mine, Collider other)
	{
		for (int i = 0, imax = ent.localCols.Count; i < imax; ++i)
		{
			if (ent.localCols[i] == mine && ent.remoteCols[i] == other)
			{
				ent.localCols.RemoveAt(i);
				ent.remoteCols.RemoveAt(i);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Number of rigidbodies currently inside this trigger.
	/// </summary>

	public int triggerCount { get { return mCollisions.Count; } }

	/// <summary>
	/// Whether this listener is currently covering the specified remote rigidbody.
	/// </summary>

	public bool IntersectsWith (Rigidbody remote)
	{
		if (remote == null) return false;

		for (int i = 0, imax = mCollisions.Count; i < imax; ++i)
		{
			Entry ent = mCollisions[i];
			if (ent.remoteRB == remote) return true;
		}
		return false;
	}

	/// <summary>
	/// Whether this listener is currently covering the specified remote collider.
	/// </summary>

	public bool IntersectsWith (Collider col)
	{
		if (col == null) return false;

		var rb = col.attachedRigidbody;

		for (int i = 0, imax = mCollisions.Count; i < imax; ++i)
		{
			Entry ent = mCollisions[i];
			// Only the first entry with this rigidbody is checked, which is enough because
			// GetEntry keeps rigidbodies unique.
			if (ent.remoteRB == rb) return ent.remoteCols.Contains(col);
		}
		return false;
	}

	/// <summary>
	/// Report an OnTrigger event. Expected to be called by Trigger and not from elsewhere.
	/// </summary>

	public void OnTrigger (Collider mine, Collider other, bool enter)
	{
		// Contacts are keyed by the other collider's rigidbody, so several colliders on one body
		// share a single entry.
		var rb = other.attachedRigidbody;
		if (rb == null) return;

		// Find the entry matching this rigidbody
		var ent = GetEntry(rb);

		if (enter)
		{
			// True if this is the first time this rigidbody is seen
			bool start = false;

			// Create a new entry if coming into contact with a new rigidbody
			if (ent == null)
			{
				start = true;
				ent = new Entry();
				ent.remoteRB = rb;
				ent.localCols = new List<Collider>();
				ent.remoteCols = new List<Collider>();
				// The rigidbody enter callback fires only for this first contact; later colliders
				// of the same body only raise the collider callback.
				mCollisions.Add(ent);
			}

			// Record the colliders involved
			ent.localCols.Add(mine);
			ent.remoteCols.Add(other);

			// The contact is still recorded while disabled, so the tracked state stays correct and
			// only the notifications are skipped.
			if (enabled)
			{
				if (onHitCollider != null) onHitCollider(mine, other, true);
				if (start && onHitRigidbody != null) onHitRigidbody(rb, true);
			}
		}
		else if (ent != null && RemovePair(ent, mine, other))
		{
			// Only notify if enabled
			bool on = enabled;

			// Notify of the collider exiting
			if (on && onHitCollider != null) onHitCollider(mine, other, false);

			// If we have no more colliders remaining, we have completed the task of leaving this rigidbody
			if (ent.localCols.Count == 0 && ent.remoteCols.Count == 0)
			{
				// Removal happens even when disabled, so the entry never outlives its last
				// collider pair.
				if (on && onHitRigidbody != null) onHitRigidbody(rb, false);
				mCollisions.Remove(ent);
			}
		}
	}

	/// <summary>
	/// Remove all triggers that have been disabled or destroyed.
	/// </summary>

	void FixedUpdate ()
	{
		for (int i = 0, imax = mCollisions.Count; i < imax; ++i)
		{
			Entry ent = mCollisions[i];

			// Unity's overloaded bool test catches a destroyed rigidbody even though the reference
			// is non-null. No exit callback is raised here because there is no valid body to pass.
			if (!ent.remoteRB)
			{
				// Rigidbody has been destroyed
				mCollisions.RemoveAt(i--);
				--imax;
			}
			else if (Cleanup(ent.localCols, ent.remoteCols) && ent.localCols.Count == 0)
			{
				// No more colliders inside
				if (onHitRigidbody != null) onHitRigidbody(ent.remoteRB, false);
				// Decrementing i and imax keeps the loop on the element that shifted into this
				// slot.
				mCollisions.RemoveAt(i--);
				--imax;
			}
		}
	}

	/// <summary>
	/// Clean up the collider entries, removing elements that are disabled or destroyed.
	/// </summary>

	bool Cleanup (List<Collider> localCols, List<Collider> remoteCols)
	{
		bool changed = false;

		for (int i = 0, imax = localCols.Count; i < imax; ++i)
		{
			Collider local = localCols[i];
			Collider remote = remoteCols[i];

			// A disabled or inactive collider never raises an exit trigger, so without this sweep
			// it would stay inside forever.
			if (!local || !local.enabled || !remote || !remote.enabled ||
				!local.gameObject.activeInHierarchy || !remote.gameObject.activeInHierarchy)
			{
				changed = true;
				// Removing at the same index from both lists keeps the pairs aligned.
				localCols.RemoveAt(i);
				remoteCols.RemoveAt(i);
				--i;
				--imax;
			}
		}
		return changed;
	}
}

/// <summary>
/// Convenience functions for subscribing to rigidbody trigger events.
/// </summary>

static public class TriggerListenerExtensions
{
	/// <summary>
	/// Reused buffer so repeated calls do not allocate a new list.
	/// </summary>
	static List<Collider> mTempCols;

	/// <summary>
	/// Add a rigidbody trigger callback, setting up the listener and the triggers of child colliders if needed.
	/// </summary>

	static public void AddOnTrigger (this GameObject go, TriggerListener.OnHitRigidbody onTrigger)
	{
		var listener = go.GetComponent<TriggerListener>();

		// Child triggers are wired only when the listener is first created; triggers added later
		// are not hooked up by this method.
		if (listener == null)
		{
			listener = go.AddComponent<TriggerListener>();
			if (mTempCols == null) mTempCols = new List<Collider>();
			go.GetComponentsInChildren<Collider>(mTempCols);

			foreach (var col in mTempCols)
			{
				if (!col.isTrigger) continue;

				var trigger = col.GetComponent<Trigger>();
				if (trigger == null) trigger = col.gameObject.AddComponent<Trigger>();
				trigger.listener = listener;
			}
		}
		listener.onHitRigidbody += onTrigger;
	}

	/// <summary>
	/// Remove a previously added rigidbody trigger callback.
	/// </summary>

	static public void RemoveOnTrigger (this GameObject go, TriggerListener.OnHitRigidbody onTrigger)
	{
		var listener = go.GetComponent<TriggerListener>();
		if (listener != null) listener.onHitRigidbody -= onTrigger;
	}
}
}

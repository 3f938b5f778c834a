using UnityEngine;
using TNet;
using System.IO;

/// <summary>
/// Helper component that tracks in-game stat changes.
/// </summary>

public class InstancePlayerRecord : TNBehaviour
{
	/// <summary>
	/// Statistics tracked in instances.
	/// </summary>

	public enum ID
	{
		Kills,
		Deaths,

		DamageDealt,
		DamageReceived,

		HealingDealt,
		HealingReceived,

		Power,
	}

	/// <summary>
	/// Data packet containing stat increments.
	/// </summary>

	public struct Record : IBinarySerializable
	{
		public ID id;
		public double val;

		public void Serialize (BinaryWriter writer)
		{
			// The id is written as a single byte, so the ID enum must stay below 256 entries.
			// Reordering the enum changes the meaning of records that are already in flight.
			writer.Write((byte)id);
			writer.Write(val);
		}

		public void Deserialize (BinaryReader reader)
		{
			id = (ID)reader.ReadByte();
			val = reader.ReadDouble();
		}
	}

	[System.NonSerialized] static InstancePlayerRecord mMine;
	[System.NonSerialized] public static List<InstancePlayerRecord> list = new List<InstancePlayerRecord>();
	[System.NonSerialized] static System.Collections.Generic.Dictionary<ulong, InstancePlayerRecord> mDict = new System.Collections.Generic.Dictionary<ulong, InstancePlayerRecord>();

	// Only the data on the server is authoritative. No need to replicate the accountID or the name.
	// Once a player leaves, their PlayerRecord is destroyed.
	[System.NonSerialized] public ulong accountID;
	[System.NonSerialized] public string playerName;
	[System.NonSerialized] bool mChanged;
	[System.NonSerialized] public List<Record> data = new List<Record>();

	void OnEnable () { list.Add(this); }
	void OnDisable () { list.Remove(this); mDict.Remove(accountID); }

	/// <summary>
	/// Only the local player's own record pushes updates, every 3 seconds starting 3 seconds after
	/// Start.
	/// </summary>
	void Start () { if (accountID == MyPlayer.accountID) InvokeRepeating("PeriodicSync", 3f, 3f); }

	void PeriodicSync ()
	{
		if (mChanged)
		{
			mChanged = false;
			// OthersSaved keeps the last list on the server, so players who join later receive the
			// current totals.
			tno.Send("OnSPRD", Target.OthersSaved, data);
		}
	}

	/// <summary>
	/// Incoming data replaces the whole list rather than merging with it; the sender's copy is the
	/// one that counts.
	/// </summary>
	[RFC] protected void OnSPRD (List<Record> data) { this.data = data; }

	public double GetData (ID id)
	{
		for (int i = 0; i < data.size; ++i)
		{
			if (data.buffer[i].id == id)
				return data.buffer[i].val;
		}
		// A stat that was never recorded reads as zero.
		return 0.0;
	}

	/// <summary>
	/// Called when we join an instance.
	/// </summary>

	static public void OnJoinInstance ()
	{
		if (mMine == null)
		{
			// The record is created through the network so every client runs OnIPR, and each one
			// registers the object by account.
			TNManager.Instantiate(WorldGenerator.instanceID, "OnIPR", null, true, MyPlayer.accountID, TNManager.playerName);
		}
	}

	/// <summary>
	/// Called when we leave an instance.
	/// </summary>

	static public void OnLeaveInstance ()
	{
		list.Clear();
		mDict.Clear();
		// mMine is cleared so that the next OnJoinInstance creates a fresh record.
		mMine = null;
	}

	static public void DoFinalSync ()
	{
		if (mMine)
		{
			mMine.PeriodicSync();
			// This flushes any pending change once, then stops the timer so no later increments
			// get sent.
			mMine.CancelInvoke("PeriodicSync");
		}
	}

	/// <summary>
	/// Invoked when a player's stats tracking object gets created.
	/// </summary>

	[RCC]
	static public GameObject OnIPR (GameObject prefab, ulong account, string name)
	{
		var go = DynamicRoot.CreateEmpty("IPR: " + name);
		var rp = go.AddComponent<InstancePlayerRecord>();
		rp.accountID = account;
		rp.playerName = name;
		if (account == MyPlayer.accountID) mMine = rp;
		mDict[account] = rp;
		return go;
	}

	/// <summary>
	/// Increase the score for the specified player.
	/// </summary>

	static public void Add (ulong accountID, ID id, double val)
	{
		if (accountID == 0ul || WorldGenerator.instanceID == 0) return;
		// Updates for accounts without a record are dropped silently. A zero increment does not
		// mark the record as changed.
		if (WorldGenerator.instanceIsFinished || val == 0.0) return;

		InstancePlayerRecord rp;

		if (mDict.TryGetValue(accountID, out rp))
		{
			rp.mChanged = true;

			for (int i = 0; i < rp.data.size; ++i)
			{
				if (rp.data.buffer[i].id == id)
				{
					// The element in the buffer is edited in place; a copy of the struct would
					// discard the addition.
					rp.data.buffer[i].val += val;
					return;
				}
			}

			Record rec = new Record();
			rec.id = id;
			rec.val = val;
			rp.data.Add(rec);
		}
	}

	static public InstancePlayerRecord Get (ulong accountID)
	{
		InstancePlayerRecord rp;
		if (mDict.TryGetValue(accountID, out rp)) return rp;
		return null;
	}
}

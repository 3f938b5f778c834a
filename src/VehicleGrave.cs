/*
 * Turns a vehicle into a grave its owner can raise later. Create exports the vehicle's network
 * object, rewrites it with ReplaceVehicle and instantiates it through OnVG, which keeps the
 * rewritten data on the new object. Enabled graves sit in a static list that Retrieve scans by
 * account.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Vehicle piece script -- flag it as a grave that can be raised by the player later.
/// </summary>

public class VehicleGrave : TNBehaviour
{
	/// <summary>
	/// Filled by OnEnable and emptied by OnDisable, so only enabled graves can be retrieved.
	/// </summary>
	[System.NonSerialized] static List<VehicleGrave> mList = new List<VehicleGrave>();

	[Tooltip("Player's account ID that this grave belongs to")]
	public ulong account;

	[System.NonSerialized] DataNode mData = null;

	void OnEnable () { mList.Add(this); }
	void OnDisable () { mList.Remove(this); }

	static public void Create (Vehicle ent)
	{
		// Nothing is created when instanceID is nonzero, when ent.CC() is true, or when the
		// vehicle has no owner account.
		if (WorldGenerator.instanceID != 0 || ent.CC()) return;
		ulong account = ent.mainAccount;
		if (account == 0) return;

		Vector3D pos = ent.truePosition;
		int channel = ent.tno.channelID;
		string wreckReplacement = ent.wreckReplacement;

		// The callback uses the position, channel and prefab copied above rather than reading them
		// from ent.
		GameTools.ExportObject(ent.tno, delegate (DataNode node)
		{
			ReplaceVehicle(node, wreckReplacement);
			TNManager.Instantiate(channel, "OnVG", null, true, account, pos, node);
		});
	}

	static public void ReplaceVehicle (DataNode node, string prefab)
	{
		if (string.IsNullOrEmpty(prefab)) return;
		// The exported creation call is changed to spawn the wreck prefab, both in its own prefab
		// entry and in the nested argument data, which drops the scripts it attached to the vehicle and what it assaulted.
		DataNode rcc = node.GetChild("RCC", false);
		if (rcc != null)
		{
			rcc.SetChild("prefab", prefab);
			DataNode da = rcc.GetHierarchy("Args/data");
			if (da != null && da.Get<object>() is DataNode)
			{
				DataNode tmp = (da.Get<object>() as DataNode);
				tmp.SetChild("prefab", prefab);
				tmp.RemoveChild("Attach");
				tmp.RemoveChild("assault");
			}
			// Item data scattered over OnSetItem/ and SetInv calls is gathered, every RFC is
			// dropped, and a single SetInv carrying the gathered items is added back.
			DataNode rfcs = rcc.GetChild("RFCs", false);
			if (rfcs != null)
			{
				System.Collections.Generic.List<InventoryItem> items = new System.Collections.Generic.List<InventoryItem>();

				foreach (DataNode child in rfcs.children)
				{
					if (!(child.Get<object>() is string) || child.children.size == 0) continue;

					string fnc = child.Get<string>();

					if (fnc.StartsWith("OnSetItem/"))
					{
						DataNode test = child.children.buffer[0];
						InventoryItem item = test.Get<InventoryItem>();
						if (item != null) items.Add(item);
					}
					else if (fnc == "SetInv")
					{
						if (child.children.size == 0) continue;
						var arr = child.children.buffer[0].Get<System.Collections.Generic.List<InventoryItem>>();
						if (arr == null) continue;
						foreach (var item in arr) items.Add(item);
					}
				}

				// With no items found, the wreck keeps no RFC at all.
				rfcs.Clear();

				if (items.Count > 0)
				{
					rfcs.AddChild("RFC", "SetInv").AddChild("items", items);
				}
			}
		}
	}

	[RCC]
	static public GameObject OnVG (GameObject prefab, ulong account, Vector3D pos, DataNode data)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		go.name = "Grave: " + account;
		VehicleGrave grave = go.AddComponent<VehicleGrave>();
		grave.account = account;
		grave.mData = data;
		go.AddComponent<AffectedByFloatingOrigin>().truePosition = pos;
		return go;
	}

	static public DataNode Retrieve (ulong accountID)
	{
		// The first grave of the account wins: its data is returned and the grave destroyed; with
		// none found the result is null.
		for (int i = 0; i < mList.size; ++i)
		{
			VehicleGrave grave = mList.buffer[i];
			if (grave.account == accountID)
			{
				DataNode node = grave.mData;
				grave.DestroySelf();
				return node;
			}
		}
		return null;
	}
}

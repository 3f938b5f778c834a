using UnityEngine;
using TNet;

/// <summary>
/// Place where players start and come back after losing their vehicle. A point belongs to a faction, or to no one.
/// </summary>

public class RespawnPoint : FactionObject
{
	/// <summary>
	/// All respawn points.
	/// </summary>

	[System.NonSerialized] static public new List<RespawnPoint> list = new List<RespawnPoint>();

	[System.NonSerialized] float mRadius = 0f;

	/// <summary>
	/// Create a respawn point of the faction (0 for no faction) in the server's main channel, where the world map finds it.
	/// A point that isn't persistent goes away with the player who made it. Distances to it are measured from the edge of its radius.
	/// </summary>

	static public void Create (Vector3D pos, uint factionID, bool persistent, float radius = 0f)
	{
		TNManager.Instantiate(int.MaxValue, "OnRespawnPoint", null, persistent, pos, factionID, radius);
	}

	[RCC]
	static GameObject OnRespawnPoint (GameObject prefab, Vector3D pos, uint factionID, float radius)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		go.name = "Respawn Point";
		DontDestroyOnLoad(go);
		// With no floating origin (the world map) the offset is only the position it will take: the scene isn't shifted
		go.transform.position = FloatingOrigin.isActive ? pos - FloatingOrigin.positionOffset : pos;
		go.AddComponent<AffectedByFloatingOrigin>();

		TNObject tno = go.GetComponent<TNObject>();
		tno.dataNode = new DataNode("ObjectData");
		tno.dataNode.SetChild("faction", factionID);

		RespawnPoint rp = go.AddComponent<RespawnPoint>();
		rp.mRadius = radius;
		return go;
	}

	/// <summary>
	/// Find the respawn point closest to the position among those of the faction and those of no faction, within 'maxDistance'.
	/// With 'flat' set, heights are left out of the distance.
	/// </summary>

	static public bool Find (Vector3D pos, uint factionID, out Vector3D found, out float distance, bool flat, double maxDistance = double.MaxValue)
	{
		found = pos;
		distance = float.MaxValue;
		bool success = false;

		for (int i = 0; i < list.size; ++i)
		{
			RespawnPoint rp = list.buffer[i];
			uint fid = rp.factionID;
			if (fid != 0 && fid != factionID) continue;

			float dist = Mathf.Max(0f, (flat ? rp.GetFlatDistanceTo(pos) : rp.GetDistanceTo(pos)) - rp.mRadius);

			if (dist < distance && dist <= maxDistance)
			{
				distance = dist;
				found = rp.truePosition;
				success = true;
			}
		}
		return success;
	}

	protected override void OnEnable ()
	{
		base.OnEnable();
		list.Add(this);
	}

	protected override void OnDisable ()
	{
		list.Remove(this);
		base.OnDisable();
	}
}

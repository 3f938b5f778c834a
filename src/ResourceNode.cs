using UnityEngine;
using TNet;

/// <summary>
/// A deposit of a natural resource in the world (its object is named after the resource). Mining within its radius
/// takes from it, and it's gone once empty. The local player discovers it by coming near.
/// </summary>

public class ResourceNode : TNBehaviour
{
	/// <summary>
	/// All the resource nodes present.
	/// </summary>

	[System.NonSerialized] static public List<ResourceNode> list = new List<ResourceNode>();

	// How close the player's entity has to come to the node's area to discover it
	const double discoveryRange = 50.0;

	/// <summary>
	/// The node's resource and how much of it is left (its value).
	/// </summary>

	[System.NonSerialized] public ExtractableResource resource;

	/// <summary>
	/// Radius of the deposit, within which it can be mined.
	/// </summary>

	[System.NonSerialized] public float radius = 30f;

	/// <summary>
	/// Channel of the outpost whose area the node is in (the outpost counts it as its own), or 0.
	/// </summary>

	[System.NonSerialized] public int outpostID = 0;

	/// <summary>
	/// Whether the local player has been near the node.
	/// </summary>

	[System.NonSerialized] public bool discoveredByPlayer = false;

	/// <summary>
	/// Amount of the resource left.
	/// </summary>

	public double value { get { return resource.value; } }

	/// <summary>
	/// Position of the node in the world.
	/// </summary>

	public Vector3D truePosition { get { return FloatingOrigin.positionOffset + transform.position; } }

	void OnEnable () { list.Add(this); }

	void OnDisable () { list.Remove(this); }

	void Start ()
	{
		FactionOutpost fo = FactionOutpost.Find(truePosition);
		if (fo != null) outpostID = fo.tno.channelID;
		InvokeRepeating("DiscoveryCheck", 0f, 1f);
	}

	[DoNotObfuscate]
	void DiscoveryCheck ()
	{
		ControllableEntity ce = ControllableEntity.mine;
		if (ce == null) return;
		double range = radius + discoveryRange;

		if (Vector3D.FlatSqrDistance(ce.truePosition, truePosition) < range * range)
		{
			discoveredByPlayer = true;
			CancelInvoke("DiscoveryCheck");
		}
	}

	/// <summary>
	/// Take the specified amount from the node (no more than what's left), letting everyone know.
	/// An emptied node is destroyed. Returns the amount taken.
	/// </summary>

	public double Extract (double amount)
	{
		if (amount > resource.value) amount = resource.value;
		resource.value -= amount;

		if (resource.value <= 0.0) tno.DestroySelf();
		else tno.Send("OnSetValue", Target.OthersSaved, resource.value);
		return amount;
	}

	[RFC] protected void OnSetValue (double val) { resource.value = val; }

	/// <summary>
	/// Collect the nodes whose area lies within the range of the specified point into the list, no more than
	/// 'max' of them (0 for all), optionally sorted closest first. Returns how many were collected.
	/// </summary>

	static public int Collect (double x, double z, List<ResourceNode> result, double range, int max, bool sort)
	{
		result.Clear();

		for (int i = 0; i < list.size; ++i)
		{
			ResourceNode node = list.buffer[i];
			Vector3D pos = node.truePosition;
			double dx = pos.x - x;
			double dz = pos.z - z;
			double r = range + node.radius;
			if (dx * dx + dz * dz < r * r) result.Add(node);
		}

		if (sort)
		{
			result.Sort(delegate (ResourceNode a, ResourceNode b)
			{
				return GetSqrDistance(a, x, z).CompareTo(GetSqrDistance(b, x, z));
			});
		}

		if (max > 0 && result.size > max) result.size = max;
		return result.size;
	}

	static double GetSqrDistance (ResourceNode node, double x, double z)
	{
		Vector3D pos = node.truePosition;
		return (pos.x - x) * (pos.x - x) + (pos.z - z) * (pos.z - z);
	}

	/// <summary>
	/// The node closest to the specified point within the range, or null.
	/// </summary>

	static public ResourceNode GetClosest (double x, double z, double range)
	{
		ResourceNode best = null;
		double bestDist = range * range;

		for (int i = 0; i < list.size; ++i)
		{
			double dist = GetSqrDistance(list.buffer[i], x, z);

			if (dist < bestDist)
			{
				bestDist = dist;
				best = list.buffer[i];
			}
		}
		return best;
	}

	/// <summary>
	/// Create a node of the resource at the specified point (radius 0 for the usual one), kept in the channel of
	/// the terrain there, or of the instance.
	/// </summary>

	static public void Create (double x, double z, string resName, double amount, float rate, float radius)
	{
		int channelID = (WorldGenerator.instanceID == 0) ? Drararix.MeshTerrain.GetPatchID(x, z) : WorldGenerator.instanceID;
		if (TNManager.IsInChannel(channelID) || !TNManager.isConnected)
			TNManager.Instantiate(channelID, "OnResNode", null, true, x, z, resName, amount, rate, radius);
	}

	[RCC]
	static GameObject OnResNode (GameObject prefab, double x, double z, string resName, double amount, float rate, float radius)
	{
		GameObject go = UnityTools.Instantiate(prefab);
		go.name = resName;
		go.transform.position = (Vector3)(new Vector3D(x, Drararix.MeshTerrain.SampleHeight(x, z), z) - FloatingOrigin.positionOffset);
		go.AddComponent<AffectedByFloatingOrigin>();

		ResourceNode node = go.AddComponent<ResourceNode>();
		node.resource = new ExtractableResource(resName, amount, rate);
		if (radius > 0f) node.radius = radius;
		return go;
	}
}

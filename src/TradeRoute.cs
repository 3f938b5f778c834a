using TNet;

/// <summary>
/// Route between two outposts, opened by a player who drove a vehicle from one to the other: its capacity is
/// the volume the vehicle carried divided by the time the trip took, per second. Trade agreements between
/// the two outposts can move that much. Routes are kept in the data of the outpost the trip started from.
/// The static members follow the local player's trip in progress.
/// </summary>

public class TradeRoute
{
	/// <summary>
	/// Outpost the route starts from.
	/// </summary>

	public FactionOutpost source;

	/// <summary>
	/// Outpost the route leads to.
	/// </summary>

	public FactionOutpost target;

	/// <summary>
	/// Volume the route can carry per second.
	/// </summary>

	public double capacity;

	/// <summary>
	/// Name of the player who opened the route.
	/// </summary>

	public string player;

	/// <summary>
	/// Outpost the local player's trip started from, 0 if there's no trip in progress.
	/// </summary>

	static ulong sourceID { get { return TNManager.GetPlayerData<ulong>("route/source"); } }

	/// <summary>
	/// Name of the outpost the local player's trip started from.
	/// </summary>

	static public string sourceOutpostName
	{
		get
		{
			var op = FactionOutpost.Find(sourceID);
			return (op != null) ? op.name : TNManager.GetPlayerData<string>("route/name");
		}
	}

	/// <summary>
	/// Milliseconds since the local player's trip started.
	/// </summary>

	static public long elapsedTime { get { return TNManager.serverTime - TNManager.GetPlayerData<long>("route/start"); } }

	/// <summary>
	/// Whether the local player can start a trip: one isn't in progress, and the player controls a vehicle that can carry goods.
	/// </summary>

	static public bool canStart
	{
		get
		{
			var ce = ControllableEntity.controlled;
			return sourceID == 0 && ce != null && ce.maxCargoCapacity > 0.0;
		}
	}

	/// <summary>
	/// Whether the local player has a trip in progress.
	/// </summary>

	static public bool canCancel { get { return sourceID != 0; } }

	/// <summary>
	/// Start a trip from the specified outpost.
	/// </summary>

	static public void Start (ulong outpostID)
	{
		var op = FactionOutpost.Find(outpostID);
		if (op == null) return;
		TNManager.SetPlayerData("route/name", op.name);
		TNManager.SetPlayerData("route/start", TNManager.serverTime);
		TNManager.SetPlayerData("route/source", outpostID);
	}

	/// <summary>
	/// Abandon the trip in progress.
	/// </summary>

	static public void Cancel () { TNManager.SetPlayerData("route", null); }

	/// <summary>
	/// Check the trip in progress: once the player's vehicle stands at another friendly outpost, the route between the two
	/// is opened and the trip ends. Returns whether there's no trip in progress any more.
	/// </summary>

	static public bool End ()
	{
		ulong src = sourceID;
		if (src == 0) return true;

		var ce = ControllableEntity.controlled;
		var op = FactionOutpost.closestToPlayer;
		var from = FactionOutpost.Find(src);

		if (from == null)
		{
			Cancel();
			return true;
		}

		if (ce == null || op == null || op == from || op.reactionToPlayer != GameFaction.Reaction.Friendly ||
			ce.GetDistanceTo(op.pos.x, op.pos.z) > 75f) return false;

		double seconds = MathD.Max(1.0, elapsedTime / 1000.0);
		double cap = ce.maxCargoCapacity / seconds;
		var existing = Get(src, op.uid);
		if (existing == null || existing.capacity < cap) from.Set("routes/" + op.uid, cap);
		from.Set("routes/" + op.uid + "/player", TNManager.playerName);
		Cancel();
		if (FactionOutpost.onTradeChange != null) FactionOutpost.onTradeChange(from);
		return true;
	}

	/// <summary>
	/// Route between the two outposts, whichever of them it started from. Null if there is none.
	/// </summary>

	static public TradeRoute Get (ulong a, ulong b)
	{
		var list = new List<TradeRoute>();
		Collect(list, a);

		for (int i = 0; i < list.size; ++i)
		{
			var tr = list.buffer[i];
			if (tr.source.uid == b || tr.target.uid == b) return tr;
		}
		return null;
	}

	/// <summary>
	/// Add all routes starting or ending at the specified outpost to the list.
	/// </summary>

	static public void Collect (List<TradeRoute> list, ulong outpostID)
	{
		for (int i = 0; i < FactionOutpost.list.size; ++i)
		{
			var op = FactionOutpost.list.buffer[i];
			var routes = op.Get("routes");
			if (routes == null) continue;

			for (int b = 0; b < routes.children.size; ++b)
			{
				var node = routes.children.buffer[b];
				ulong id;
				if (!ulong.TryParse(node.name, out id)) continue;
				if (op.uid != outpostID && id != outpostID) continue;
				var other = FactionOutpost.Find(id);
				if (other == null) continue;

				var tr = new TradeRoute();
				tr.source = op;
				tr.target = other;
				tr.capacity = node.Get<double>();
				tr.player = node.GetChild<string>("player");
				list.Add(tr);
			}
		}
	}
}

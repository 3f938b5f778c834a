using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// An outpost: the area around a faction's base. The buildings standing in it share its storage, and once a second
/// its owner runs them: generators and converters turn their inputs into outputs as far as the inputs, the power
/// and the room for the outputs allow, science labs advance the faction's research, containers draw their power,
/// trees take in CO2, trade agreements move goods, and a faction standing close enough takes the outpost over.
/// </summary>

public class FactionOutpost : FactionEntity
{
	/// <summary>
	/// All active outposts.
	/// </summary>

	[System.NonSerialized] static public new List<FactionOutpost> list = new List<FactionOutpost>();

	/// <summary>
	/// Changes whenever an outpost comes or goes, so that buildings know to look for theirs again.
	/// </summary>

	[System.NonSerialized] static public int listVersion = 0;

	/// <summary>
	/// Notification of a change in an outpost's trade offers, agreements or routes.
	/// </summary>

	[System.NonSerialized] static public System.Action<FactionOutpost> onTradeChange;

	[Tooltip("Radius of the outpost's area")]
	public float radius = 200f;

	/// <summary>
	/// Colour scheme shown instead of the outpost's own while the player tries colours out.
	/// </summary>

	[System.NonSerialized] public ColorScheme overrideColorScheme;

	/// <summary>
	/// Which scheme the override stands in for.
	/// </summary>

	[System.NonSerialized] public ColorScheme.Type overrideColorType = ColorScheme.Type.Structure;

	[System.NonSerialized] List<StoredCompound> mStored = new List<StoredCompound>();
	[System.NonSerialized] List<ExtractableResource> mEnv = new List<ExtractableResource>();
	[System.NonSerialized] List<TradeAgreement> mOffers;
	[System.NonSerialized] List<TradeAgreement> mAgreements;
	[System.NonSerialized] List<GeneratorObject> mGens = new List<GeneratorObject>();
	[System.NonSerialized] bool mLoaded = false;
	[System.NonSerialized] bool mChanged = false;
	[System.NonSerialized] int mTradeVersion = 0;
	[System.NonSerialized] uint mFactionID = uint.MaxValue;
	[System.NonSerialized] int mTrees = -1;
	[System.NonSerialized] int mTick = 0;
	[System.NonSerialized] string mResearch;
	[System.NonSerialized] bool mMining;

	[System.NonSerialized] static FactionOutpost mClosest;
	[System.NonSerialized] static int mClosestFrame = -1;
	[System.NonSerialized] static int mClosestVersion = -1;

	#region Finding outposts

	/// <summary>
	/// Outpost the player is in.
	/// </summary>

	static public FactionOutpost closestToPlayer
	{
		get
		{
			if (mClosestFrame != Time.frameCount || mClosestVersion != listVersion)
			{
				mClosestFrame = Time.frameCount;
				mClosestVersion = listVersion;
				var ce = ControllableEntity.controlled;
				if (ce == null) ce = ControllableEntity.mine;
				mClosest = Find(ce != null ? ce.truePosition : FloatingOrigin.truePosition);
			}
			return mClosest;
		}
	}

	/// <summary>
	/// Find an active outpost by its ID.
	/// </summary>

	static public new FactionOutpost Find (ulong uid) { return FactionObject.Find(uid) as FactionOutpost; }

	/// <summary>
	/// Outpost whose area contains the specified true position.
	/// </summary>

	static public FactionOutpost Find (Vector3D pos) { double dist; return Find(pos, out dist); }

	/// <summary>
	/// Outpost whose area contains the specified true X and Z coordinates.
	/// </summary>

	static public FactionOutpost Find (double x, double z) { return Find(new Vector3D(x, 0.0, z)); }

	/// <summary>
	/// Closest outpost (of the faction, unless it's 0) whose centre is within the range of the position, or if the range is 0,
	/// whose area contains it. The distance is measured on the ground.
	/// </summary>

	static public FactionOutpost Find (Vector3D pos, out double dist, uint factionID = 0, double range = 0.0)
	{
		FactionOutpost found = null;
		dist = double.MaxValue;

		for (int i = 0; i < list.size; ++i)
		{
			var op = list.buffer[i];
			if (factionID != 0 && op.factionID != factionID) continue;
			double d = op.GetFlatDistanceTo(pos);
			if (d > (range > 0.0 ? range : op.radius) || d >= dist) continue;
			dist = d;
			found = op;
		}
		return found;
	}

	/// <summary>
	/// Outpost closest to the entity: only the one it's in if 'mustBeInside' is set, otherwise whichever is nearest.
	/// </summary>

	static public FactionOutpost FindClosest (ControllableEntity ent, bool mustBeInside)
	{
		if (ent == null) return null;
		double dist;
		return Find(ent.truePosition, out dist, 0, mustBeInside ? 0.0 : double.MaxValue);
	}

	/// <summary>
	/// Number of outposts the local player owns, besides the faction's headquarters.
	/// </summary>

	static public int CountPlayerOutposts ()
	{
		int count = 0;
		for (int i = 0; i < list.size; ++i)
			if (list.buffer[i].ownerAccount == MyPlayer.accountID && !list.buffer[i].isHQ) ++count;
		return count;
	}

	#endregion
	#region Who owns it

	/// <summary>
	/// Centre of the outpost, in true coordinates.
	/// </summary>

	public Vector3D pos { get { return truePosition; } }

	/// <summary>
	/// Whether the outpost is allied to the local player.
	/// </summary>

	public bool isAlliedToPlayer { get { return reactionToPlayer == GameFaction.Reaction.Allied; } }

	/// <summary>
	/// Whether the local player may run the outpost: it belongs to the player's faction (or the game is in creative mode).
	/// </summary>

	[DoNotObfuscate] public bool canBeManagedByPlayer { get { return GameOptions.creativeMode || (faction != null && faction == GameFaction.mine); } }

	/// <summary>
	/// Account of the player who owns the outpost.
	/// </summary>

	public ulong ownerAccount { get { return Get<ulong>("owner"); } }

	/// <summary>
	/// Name of the player who founded the outpost.
	/// </summary>

	public string founder { get { return Get<string>("founder", Localization.Get("Unknown")); } }

	/// <summary>
	/// Whether the local player founded the outpost.
	/// </summary>

	public bool wasFoundedByMe { get { ulong acc = Get<ulong>("fAcc"); return acc != 0 && acc == MyPlayer.accountID; } }

	/// <summary>
	/// Whether the outpost is its faction's headquarters.
	/// </summary>

	public bool isHQ { get { return Get<bool>("hq"); } }

	/// <summary>
	/// Whether the outpost guards a restricted region: it can't be captured.
	/// </summary>

	public bool isRestricted { get { return Get<bool>("restricted"); } }

	/// <summary>
	/// Outpost's name, which its managers can change.
	/// </summary>

	[GameOption(0, true), Validator("canBeManagedByPlayer"), DoNotObfuscate]
	public string outpostName
	{
		get { return name; }
		set { if (!string.IsNullOrEmpty(value) && value != name) Set("name", value); }
	}

	/// <summary>
	/// Whether any player may travel to the outpost.
	/// </summary>

	[GameOption(1, true), Validator("canBeManagedByPlayer"), DoNotObfuscate]
	public bool isPublic
	{
		get { return Get<bool>("public"); }
		set { if (value != isPublic) Set("public", value); }
	}

	/// <summary>
	/// Whether the outpost runs a market: it lists goods to buy or sell.
	/// </summary>

	public bool isMarket { get { return HasListings(sellList) || HasListings(buyList); } }

	static bool HasListings (DataNode node) { return node != null && node.children.size > 0; }

	/// <summary>
	/// The outpost's own colour scheme, the one being tried out, or its faction's.
	/// </summary>

	public override ColorScheme GetColorScheme (ColorScheme.Type type)
	{
		if (overrideColorScheme != null && type == overrideColorType) return overrideColorScheme;
		var cs = base.GetColorScheme(type);
		if (cs == null && faction != null) cs = faction.GetColorScheme(type);
		return cs;
	}

	/// <summary>
	/// Append who founded the outpost to its tooltip.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		base.AppendTooltipText(sb);
		if (sb.Length != 0) sb.Append("\n");
		sb.Append(Localization.Format("FoundedBy", founder));
	}

	#endregion
	#region Visits

	/// <summary>
	/// Whether the local player has found the outpost.
	/// </summary>

	public bool isKnownToPlayer
	{
		get { return TNManager.GetPlayerData<bool>("known/" + uid); }
		set { TNManager.SetPlayerData("known/" + uid, value ? (object)true : null); }
	}

	/// <summary>
	/// Let the local player's faction know about the outpost.
	/// </summary>

	public void MarkAsKnownToPlayerFaction ()
	{
		var f = GameFaction.mine;
		if (f != null && !f.Get<bool>("Known/" + uid)) f.Set("Known/" + uid, true);
	}

	/// <summary>
	/// Whether the outpost shows on the local player's map: the player or their faction knows it, it's theirs, or it's public.
	/// </summary>

	public bool isVisibleToPlayer
	{
		get
		{
			if (isKnownToPlayer || isPublic) return true;
			var f = GameFaction.mine;
			return f != null && (faction == f || f.Get<bool>("Known/" + uid));
		}
	}

	/// <summary>
	/// Record a visit by the named player; a visit by an ally restarts the outpost's protection from other players.
	/// </summary>

	public void AddVisitor (string playerName)
	{
		var visitors = Get<List<string>>("visitors");

		if (visitors == null || !visitors.Contains(playerName))
		{
			var copy = new List<string>();
			if (visitors != null) for (int i = 0; i < visitors.size; ++i) copy.Add(visitors.buffer[i]);
			copy.Add(playerName);
			Set("visitors", copy);
		}
		if (isAlliedToPlayer) Set("visit", TNManager.serverTime / 1000L);
	}

	/// <summary>
	/// Seconds since an ally of the outpost last visited it.
	/// </summary>

	public long timeSinceAlliedVisit { get { return TNManager.serverTime / 1000L - Get<long>("visit"); } }

	/// <summary>
	/// Ask whether to abandon the outpost.
	/// </summary>

	[GameOption(100), Validator("canBeManagedByPlayer"), DoNotObfuscate]
	public void Abandon ()
	{
		UIDialogWindow.Show(Localization.Get("Abandon"), Localization.Format("AbandonConfirm", name), AbandonNow);
	}

	/// <summary>
	/// Tear the outpost down, with all of its buildings and turrets.
	/// </summary>

	public void AbandonNow ()
	{
		for (int i = FactionObject.list.size; i > 0; )
		{
			var fo = FactionObject.list.buffer[--i];
			var oo = fo as OutpostObject;
			var ot = fo as OutpostTurret;
			if ((oo != null && oo.outpost == this) || (ot != null && ot.outpost == this)) fo.DestroySelf();
		}
		DestroySelf();
	}

	#endregion
	#region Defences

	/// <summary>
	/// Whether any of the outpost's turrets still works.
	/// </summary>

	public bool hasDefenses
	{
		get
		{
			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				var t = ControllableEntity.list.buffer[i] as OutpostTurret;
				if (t != null && t.isActive && !t.forTrade && t.outpost == this) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Whether any of the outpost's turrets is fighting.
	/// </summary>

	public bool isInCombat
	{
		get
		{
			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				var t = ControllableEntity.list.buffer[i] as OutpostTurret;
				if (t != null && t.isInCombat && t.outpost == this) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Turn the outpost's turrets on the specified entity.
	/// </summary>

	public void Aggro (ControllableEntity ent)
	{
		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			var t = ControllableEntity.list.buffer[i] as OutpostTurret;
			if (t != null && t.outpost == this) t.Aggro(ent);
		}
	}

	/// <summary>
	/// Whether the outpost and the entity may fight: they aren't allied, the outpost's faction can be attacked,
	/// and, between players' factions, the server allows fighting players.
	/// </summary>

	public bool CanEnterCombat (ControllableEntity ent)
	{
		if (ent == null || GetReaction(ent) == GameFaction.Reaction.Allied) return false;
		if (!GameFaction.CanBeAttacked(factionID)) return false;
		var f = ent.faction;
		return !isPlayerFaction || f == null || !f.isPlayerFaction || GameServerConfig.pvp != GameServerConfig.PvP.None;
	}

	/// <summary>
	/// Whether building may go on: not while the outpost is fighting.
	/// </summary>

	public bool CheckBuildTimer ()
	{
		if (!isInCombat) return true;
		UIStatusBar.ShowLocalizedError("buildInCombat", 3f);
		return false;
	}

	/// <summary>
	/// Number of buildings in the outpost.
	/// </summary>

	public int CountBuildings ()
	{
		int count = 0;

		for (int i = 0; i < FactionObject.list.size; ++i)
		{
			var oo = FactionObject.list.buffer[i] as OutpostObject;
			if (oo != null && oo.outpost == this) ++count;
		}
		return count;
	}

	#endregion
	#region Capture

	/// <summary>
	/// Seconds a faction must stand at the outpost to take it over.
	/// </summary>

	public float captureTime { get { return GameServerConfig.capTime; } }

	/// <summary>
	/// Faction taking the outpost over, if any.
	/// </summary>

	public GameFaction capturingFaction { get { uint id = Get<uint>("capF"); return (id != 0) ? GameFaction.Get(id) : null; } }

	/// <summary>
	/// How far the capture has gone, from 0 to 1.
	/// </summary>

	public float captureProgress { get { return Get<float>("capP"); } }

	/// <summary>
	/// Whether the outpost can be taken over at all.
	/// </summary>

	public bool canBeCaptured { get { return !isRestricted; } }

	/// <summary>
	/// Whether the entity's faction may take the outpost over: it may fight it, and a players' outpost
	/// must have gone without its allies for the server's safe hours, unless the server always allows fighting players.
	/// </summary>

	public bool CanBeCapturedBy (ControllableEntity ent)
	{
		if (!canBeCaptured || ent == null) return false;
		var f = ent.faction;
		if (f == null || f == faction || !CanEnterCombat(ent)) return false;
		if (!isPlayerFaction || GameServerConfig.pvp == GameServerConfig.PvP.Always) return true;
		return timeSinceAlliedVisit >= GameServerConfig.pvpSafeHours * 3600L;
	}

	/// <summary>
	/// Whether the entity stands close enough to the outpost's centre to capture it.
	/// </summary>

	public bool IsCloseToCapture (ControllableEntity ent)
	{
		return ent != null && ent.isActive && ent.GetFlatDistanceTo(pos) < radius * 0.25f;
	}

	/// <summary>
	/// Whether an entity of the faction stands close enough to the outpost's centre to capture it.
	/// </summary>

	public bool IsCloseToCapture (uint factionID)
	{
		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			var ce = ControllableEntity.list.buffer[i];
			if (ce.factionID == factionID && IsCloseToCapture(ce)) return true;
		}
		return false;
	}

	/// <summary>
	/// Start taking the outpost over for the entity's faction.
	/// </summary>

	public void StartCaptureNow (ControllableEntity ent)
	{
		if (!CanBeCapturedBy(ent)) return;
		if (isMine) StartCapture(ent.factionID);
		else tno.Send("StartCapture", owner, ent.factionID);
	}

	/// <summary>
	/// The entity's faction gives up taking the outpost over.
	/// </summary>

	public void StopCapturing (ControllableEntity ent)
	{
		if (ent == null) return;
		if (isMine) StopCapture(ent.factionID);
		else tno.Send("StopCapture", owner, ent.factionID);
	}

	[RFC] protected void StartCapture (uint factionID)
	{
		if (Get<uint>("capF") == factionID) return;
		Set("capF", factionID);
		Set("capP", 0f);
	}

	[RFC] protected void StopCapture (uint factionID)
	{
		if (Get<uint>("capF") != factionID) return;
		Set("capF", null);
		Set("capP", null);
	}

	/// <summary>
	/// Advance the capture while the capturing faction stands at the outpost; the outpost changes hands once it completes.
	/// </summary>

	void UpdateCapture (double seconds)
	{
		uint id = Get<uint>("capF");
		if (id == 0) return;
		if (id == factionID) { StopCapture(id); return; }
		if (!IsCloseToCapture(id)) return;

		float progress = captureProgress + (float)(seconds / Mathf.Max(1f, captureTime));
		if (progress < 1f) { Set("capP", progress); return; }
		StopCapture(id);
		SetFaction(GameFaction.Get(id));
	}

	#endregion
	#region Resources

	/// <summary>
	/// Everything the outpost has room for or holds.
	/// </summary>

	public List<StoredCompound> stored { get { RecalculateCapacity(); return mStored; } }

	int IndexOf (string resName)
	{
		for (int i = 0; i < mStored.size; ++i) if (mStored.buffer[i].name == resName) return i;
		return -1;
	}

	int GetIndex (string resName)
	{
		int index = IndexOf(resName);
		if (index != -1) return index;
		mStored.Add(new StoredCompound(resName, GetCapacity(resName), 0.0));
		return mStored.size - 1;
	}

	/// <summary>
	/// Room the outpost has for the resource: its containers that hold it at their settings, its manufacturing hubs
	/// for anything tangible, its generators' built-in storage for power. Credits need no room.
	/// </summary>

	double GetCapacity (string resName)
	{
		if (resName == "Credits") return double.MaxValue;
		double cap = 0.0;

		foreach (var c in ContainerObject.list)
			if (c.capacity.name == resName && c.outpost == this) cap += c.activeCapacity;

		if (resName == "Power")
		{
			foreach (var g in GeneratorObject.list)
				if (g.outpost == this) cap += g.builtInPowerStorageAmount;
		}
		else
		{
			var comp = Compound.Get(resName);

			if (comp != null && comp.isTangible)
			{
				for (int i = 0; i < ManufacturingHub.list.size; ++i)
				{
					var hub = ManufacturingHub.list.buffer[i];
					if (hub.outpost == this) cap += comp.GetMolsFromVolume(hub.volume, externalTemperature);
				}
			}
		}
		return cap;
	}

	void RecalculateCapacity ()
	{
		for (int i = 0; i < mStored.size; ++i) mStored.buffer[i].capacity = GetCapacity(mStored.buffer[i].name);

		foreach (var c in ContainerObject.list)
			if (c.capacity.isValid && c.outpost == this) GetIndex(c.capacity.name);

		foreach (var g in GeneratorObject.list)
			if (g.outpost == this && g.builtInPowerStorageAmount > 0.0) { GetIndex("Power"); break; }
	}

	/// <summary>
	/// The resource as the outpost stores it: its room for it and how much it holds. Invalid if the outpost has neither.
	/// With 'recalculate' off, the room is the one worked out at the last update, which is quicker to get.
	/// </summary>

	public StoredCompound GetResourceEx (string resName, bool recalculate = true)
	{
		int index = IndexOf(resName);
		double cap = (recalculate || index == -1) ? GetCapacity(resName) : mStored.buffer[index].capacity;
		if (index == -1) return (cap > 0.0) ? new StoredCompound(resName, cap, 0.0) : default(StoredCompound);
		mStored.buffer[index].capacity = cap;
		return mStored.buffer[index];
	}

	/// <summary>
	/// How much of the resource the outpost holds. Metal includes the hard metals used as metal.
	/// </summary>

	public double GetAvailableResource (string resName)
	{
		int index = IndexOf(resName);
		double val = (index != -1) ? mStored.buffer[index].available : 0.0;

		if (resName == "Metal")
		{
			var hm = Get<List<string>>("hm");
			if (hm != null) for (int i = 0; i < hm.size; ++i) if (hm.buffer[i] != "Metal") val += GetAvailableResource(hm.buffer[i]);
		}
		return val;
	}

	/// <summary>
	/// Share (0 to 1) of the change that the outpost can take: what it holds when taking away, its room when adding.
	/// </summary>

	public double TestAdjustResource (string resName, double amount) { return TestAdjustResource(resName, amount, 0.0); }

	/// <summary>
	/// Same as above, with a limit: when taking away, that much stays in the outpost; when adding, the outpost fills up to it at most.
	/// </summary>

	public double TestAdjustResource (string resName, double amount, double limit)
	{
		if (amount == 0.0) return 1.0;
		double have = GetAvailableResource(resName);

		if (amount < 0.0) return MathD.Clamp01((have - limit) / -amount);

		double cap = GetCapacity(resName);
		if (limit > 0.0) cap = MathD.Min(cap, limit);
		return MathD.Clamp01((cap - have) / amount);
	}

	/// <summary>
	/// Add (or take away) the resource. Unless 'clamp' is off, what doesn't fit is lost; what's missing can't be taken.
	/// Taking metal the outpost lacks takes the hard metals used as metal instead. Only the outpost's owner changes
	/// its storage; with 'sync' set, the new amounts reach the other players right away.
	/// </summary>

	public void AdjustResource (string resName, double amount, bool clamp = true, bool sync = false)
	{
		if (amount == 0.0 || string.IsNullOrEmpty(resName)) return;

		if (!isMine)
		{
			tno.Send("AdjR", owner, resName, amount, clamp);
			return;
		}

		int index = GetIndex(resName);
		double val = mStored.buffer[index].available + amount;

		if (val < 0.0 && resName == "Metal")
		{
			var hm = Get<List<string>>("hm");

			for (int i = 0; hm != null && i < hm.size && val < 0.0; ++i)
			{
				if (hm.buffer[i] == "Metal") continue;
				double take = MathD.Min(-val, GetAvailableResource(hm.buffer[i]));
				AdjustResource(hm.buffer[i], -take);
				val += take;
			}
		}

		if (clamp) val = MathD.Clamp(val, 0.0, MathD.Max(mStored.buffer[index].available, GetCapacity(resName)));
		mStored.buffer[index].available = val;
		mChanged = true;
		if (sync) SaveResources();
	}

	[RFC] protected void AdjR (string resName, double amount, bool clamp) { AdjustResource(resName, amount, clamp, true); }

	/// <summary>
	/// Let the other players know how much the outpost holds.
	/// </summary>

	void SaveResources ()
	{
		mChanged = false;
		var recs = new List<CompoundRecord>();

		for (int i = 0; i < mStored.size; ++i)
		{
			var sc = mStored.buffer[i];
			if (sc.available != 0.0) recs.Add(new CompoundRecord(sc.name, sc.available));
		}
		Set("res", recs);
		Set("env", mEnv);
	}

	/// <summary>
	/// Whether the outpost lets the resource out into its environment as soon as it has any.
	/// </summary>

	public bool IsAutoDumping (string resName) { var l = Get<List<string>>("dump"); return l != null && l.Contains(resName); }

	/// <summary>
	/// Start or stop letting the resource out into the outpost's environment.
	/// </summary>

	public void AutoDump (string resName, bool dump) { SetListed("dump", resName, dump); }

	/// <summary>
	/// Whether the outpost uses the resource where metal is needed.
	/// </summary>

	public bool IsUsingAsHardMetal (string resName) { var l = Get<List<string>>("hm"); return l != null && l.Contains(resName); }

	/// <summary>
	/// Start or stop using the resource where metal is needed.
	/// </summary>

	public void UseAsHardMetal (string resName, bool use) { SetListed("hm", resName, use); }

	void SetListed (string key, string resName, bool state)
	{
		var l = Get<List<string>>(key);
		var copy = new List<string>();
		if (l != null) for (int i = 0; i < l.size; ++i) if (l.buffer[i] != resName) copy.Add(l.buffer[i]);
		if (state) copy.Add(resName);
		Set(key, copy);
	}

	/// <summary>
	/// Whether the outpost can hold the resource: it has room for it.
	/// </summary>

	public bool CanHold (string resName) { return GetCapacity(resName) > 0.0; }

	#endregion
	#region Environment

	/// <summary>
	/// What the outpost's surroundings hold: gases, liquids and minerals, and the pollution its industry let out.
	/// </summary>

	public List<ExtractableResource> environment { get { return mEnv; } }

	/// <summary>
	/// How much of the compound the outpost's surroundings hold.
	/// </summary>

	public double GetEnvironment (string resName)
	{
		for (int i = 0; i < mEnv.size; ++i) if (mEnv.buffer[i].name == resName) return mEnv.buffer[i].value;
		return 0.0;
	}

	/// <summary>
	/// Let the compound out into (or take it from) the outpost's surroundings; with 'clamp' set, they never hold less than nothing.
	/// With 'sync' set, the other players learn of it right away.
	/// </summary>

	public void AdjustEnvironment (string resName, double amount, bool clamp = true, Compound compound = null, bool sync = false)
	{
		if (!isMine)
		{
			tno.Send("AdjE", owner, resName, amount, clamp);
			return;
		}

		var er = GetEnvironmentEntry(resName);
		er.value += amount;
		if (clamp && er.value < 0.0) er.value = 0.0;
		mChanged = true;
		if (sync) SaveResources();
	}

	[RFC] protected void AdjE (string resName, double amount, bool clamp) { AdjustEnvironment(resName, amount, clamp, null, true); }

	/// <summary>
	/// Add the compound to the outpost's surroundings, to be extracted at the specified rate.
	/// </summary>

	public void AdjustEnv (string resName, double amount, float rate, bool sync)
	{
		AdjustEnvironment(resName, amount, true, null, sync);
		GetEnvironmentEntry(resName).rate = rate;
	}

	ExtractableResource GetEnvironmentEntry (string resName)
	{
		for (int i = 0; i < mEnv.size; ++i) if (mEnv.buffer[i].name == resName) return mEnv.buffer[i];
		var er = new ExtractableResource(resName, 0.0);
		mEnv.Add(er);
		return er;
	}

	/// <summary>
	/// Line naming the gases and liquids that fill the outpost's surroundings, null if there are none.
	/// </summary>

	public string environmentContains
	{
		get
		{
			var mine = GameFaction.mine;
			var sb = new StringBuilder();

			for (int i = 0; i < mEnv.size; ++i)
			{
				var er = mEnv.buffer[i];
				var c = er.compound;
				if (c == null || (c.isTangible && er.value <= 20000.0)) continue;
				if (!string.IsNullOrEmpty(c.tech) && (mine == null || !mine.HasTech(c.tech))) continue;
				if (sb.Length != 0) sb.Append(", ");
				sb.Append(er.localizedName);
			}
			return (sb.Length != 0) ? Localization.Format("EnvContains", sb.ToString()) : null;
		}
	}

	/// <summary>
	/// Number of trees in the outpost's area.
	/// </summary>

	public int treeCount { get { if (mTrees < 0) mTrees = PlaceTrees.Count(pos.x, pos.z, radius); return mTrees; } }

	/// <summary>
	/// CO2 the outpost's trees take in per second (a negative amount).
	/// </summary>

	public double treeCO2absorption { get { return treeCount * -0.001; } }

	#endregion
	#region Research

	/// <summary>
	/// Technology the outpost's science labs work on.
	/// </summary>

	public Technology activeResearch
	{
		get { return Technology.Get(Get<string>("research")); }
		set { Set("research", (value != null) ? value.name : null); }
	}

	/// <summary>
	/// Technology the outpost's scientists are inspired by: researching it goes faster.
	/// </summary>

	public string inspiredResearch { get { return Get<string>("inspired"); } }

	/// <summary>
	/// Whether the science labs earn credits while there's nothing to research.
	/// </summary>

	public bool allowCreditMining
	{
		get { return Get<bool>("mining"); }
		set { Set("mining", value); }
	}

	/// <summary>
	/// Pick a new technology to be inspired by, among those the outpost can research.
	/// </summary>

	public void ChooseNewInspiration ()
	{
		var choices = new List<string>();
		var nodes = Technology.list.children;

		for (int i = 0; i < nodes.size; ++i)
		{
			var t = nodes.buffer[i].Get<Technology>();
			if (t != null && !t.hidden && CanResearch(t)) choices.Add(t.name);
		}
		Set("inspired", (choices.size != 0) ? choices.buffer[Random.Range(0, choices.size)] : null);
	}

	/// <summary>
	/// Whether the outpost's faction can research the technology here: it doesn't have it yet, it has all it requires,
	/// and a hidden technology needs its artifact at this outpost (or unclaimed close to it).
	/// </summary>

	public bool CanResearch (Technology tech)
	{
		var f = faction;
		if (tech == null || f == null || f.HasTech(tech.name)) return false;

		if (tech.requires != null)
			for (int i = 0; i < tech.requires.size; ++i)
				if (!f.HasTech(tech.requires.buffer[i])) return false;

		if (!tech.hidden) return true;

		for (int i = 0; i < ArtifactObject.list.size; ++i)
		{
			var obj = ArtifactObject.list.buffer[i];
			if (obj.technology != tech) continue;
			var op = obj.outpost;
			if (op == this) return true;
			if (op == null && Vector3D.Distance(obj.truePosition, truePosition) < 200.0) return true;
		}
		return false;
	}

	/// <summary>
	/// Put science into the technology being researched.
	/// </summary>

	public void AdjustScience (double amount, bool sync = false)
	{
		var f = faction;
		var tech = activeResearch;
		if (f != null && tech != null) f.UpdateResearchProgress(tech, amount, sync);
	}

	#endregion
	#region Trade

	/// <summary>
	/// Offers waiting for this outpost to accept them.
	/// </summary>

	public List<TradeAgreement> tradeOffers { get { if (mOffers == null) mOffers = Get<List<TradeAgreement>>("offers") ?? new List<TradeAgreement>(); return mOffers; } }

	/// <summary>
	/// Agreements this outpost holds.
	/// </summary>

	public List<TradeAgreement> tradeAgreements { get { if (mAgreements == null) mAgreements = Get<List<TradeAgreement>>("trades") ?? new List<TradeAgreement>(); return mAgreements; } }

	/// <summary>
	/// Volume the trade route between this outpost and the specified one can carry per second.
	/// </summary>

	public double GetTradeCapacity (ulong targetID)
	{
		var tr = TradeRoute.Get(uid, targetID);
		return (tr != null) ? tr.capacity : 0.0;
	}

	/// <summary>
	/// Whether the outpost has a working power relay, so it can send and receive power.
	/// </summary>

	public bool canTransferPower
	{
		get
		{
			for (int i = 0; i < PowerTransferObject.list.size; ++i)
			{
				var p = PowerTransferObject.list.buffer[i];
				if (p.isActive && p.outpost == this) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Offer the agreement to this outpost.
	/// </summary>

	public void OfferTradeAgreement (TradeAgreement ag) { SetTrades("offers", tradeOffers, ag.uniqueID, ag); }

	/// <summary>
	/// Accept the offer: the agreement starts.
	/// </summary>

	public void EstablishTradeAgreement (TradeAgreement ag)
	{
		SetTrades("offers", tradeOffers, ag.uniqueID, null);
		SetTrades("trades", tradeAgreements, ag.uniqueID, ag);
	}

	/// <summary>
	/// Withdraw or decline the offer.
	/// </summary>

	public void CancelTradeOffer (TradeAgreement ag) { SetTrades("offers", tradeOffers, ag.uniqueID, null); }

	/// <summary>
	/// End the agreement.
	/// </summary>

	public void CancelTradeAgreement (TradeAgreement ag)
	{
		SetTrades("trades", tradeAgreements, ag.uniqueID, null);
		SetTrades("offers", tradeOffers, ag.uniqueID, null);
	}

	void SetTrades (string key, List<TradeAgreement> current, ulong id, TradeAgreement add)
	{
		var copy = new List<TradeAgreement>();
		for (int i = 0; i < current.size; ++i) if (current.buffer[i].uniqueID != id) copy.Add(current.buffer[i]);
		if (add != null) copy.Add(add);
		Set(key, copy);
		Set("tradeV", Get<int>("tradeV") + 1);
	}

	#endregion
	#region Market

	/// <summary>
	/// What the outpost sells: each entry names a resource, with its price factor (x) and how much the outpost keeps (y).
	/// </summary>

	public DataNode sellList { get { return Get("sell"); } }

	/// <summary>
	/// What the outpost buys: each entry names a resource, with its price factor (x) and how much the outpost holds at most (y).
	/// </summary>

	public DataNode buyList { get { return Get("buy"); } }

	/// <summary>
	/// Price per unit the outpost sells the resource at (x), how much it keeps (y), and its price before the market's changes (z).
	/// </summary>

	public Vector3 GetSellListing (string resName) { return GetListing(sellList, resName); }

	/// <summary>
	/// Price per unit the outpost buys the resource at (x), how much it holds at most (y), and its price before the market's changes (z).
	/// </summary>

	public Vector3 GetBuyListing (string resName) { return GetListing(buyList, resName); }

	Vector3 GetListing (DataNode node, string resName)
	{
		var child = (node != null) ? node.GetChild(resName) : null;
		if (child == null) return Vector3.zero;
		var v = child.Get<Vector3>();
		var c = Compound.Get(resName);
		if (v.x <= 0f || c == null) return Vector3.zero;

		// Compounds are priced by the kilo, and traded by the mole
		double price = c.price * c.mass * 0.001 * v.x * Get("prices/" + resName, 1f);

		// The world market moves prices by up to the server's percentage every 5 minutes
		var rand = new RandomGenerator((uint)resName.GetHashCode() ^ (uint)(TNManager.serverTime / 300000L));
		float change = 1f + rand.GenerateRangeFloat() * GameServerConfig.marketChange * 0.01f;
		return new Vector3((float)price * change, v.y, (float)price);
	}

	/// <summary>
	/// Make the resource cost more (or less) at this outpost.
	/// </summary>

	public void SetPriceMultiplier (string resName, float mult) { Set("prices/" + resName, mult); }

	/// <summary>
	/// Sell the amount of the resource to the local player at the outpost's listed price.
	/// </summary>

	public void SellToPlayer (string resName, double amount) { Exchange(resName, amount, GetSellListing(resName).x); }

	/// <summary>
	/// Buy the amount of the resource from the local player at the outpost's listed price.
	/// </summary>

	public void BuyFromPlayer (string resName, double amount) { Exchange(resName, -amount, GetBuyListing(resName).x); }

	/// <summary>
	/// Move goods to the player (or from them, if the amount is negative), and their price the other way.
	/// </summary>

	void Exchange (string resName, double amount, double price)
	{
		var ce = ControllableEntity.mine;
		if (ce == null) return;
		double cost = amount * price;
		AdjustResource(resName, -amount, true, true);
		AdjustResource("Credits", cost, true, true);
		ce.AdjustResource(resName, amount);
		ce.AdjustResource("Credits", -cost);
	}

	/// <summary>
	/// Talk to the outpost: its market, if it has one, or its trade.
	/// </summary>

	public void StartConversation ()
	{
		var gw = GameWindows.instance;
		if (gw != null) UIWindow.Show(isMarket ? gw.marketplace : gw.trade);
	}

	#endregion
	#region Running the outpost

	/// <summary>
	/// Once a second the owner runs the outpost's buildings, trade, trees and capture, and now and then tells the other players.
	/// </summary>

	[DoNotObfuscate]
	void UpdateOutpost ()
	{
		if (!isMine) return;
		const double seconds = 1.0;
		RecalculateCapacity();
		bool near = (closestToPlayer == this);

		// Power plants first, then what uses their power
		mGens.Clear();
		foreach (var g in GeneratorObject.list) if (g.outpost == this && Produces(g, "Power")) mGens.Add(g);
		foreach (var g in GeneratorObject.list) if (g.outpost == this && !Produces(g, "Power")) mGens.Add(g);
		for (int i = 0; i < mGens.size; ++i) Run(mGens.buffer[i], near, seconds);

		foreach (var c in ContainerObject.list)
		{
			if (!c.requiresPower || c.outpost != this) continue;
			double need = c.requiredPower * seconds;
			double f = TestAdjustResource("Power", -need);
			AdjustResource("Power", -need * f);
			c.activeUtilization = (float)f;
		}

		var trades = tradeAgreements;
		for (int i = 0; i < trades.size; ++i) trades.buffer[i].Execute(this, seconds);

		var dump = Get<List<string>>("dump");

		for (int i = 0; dump != null && i < dump.size; ++i)
		{
			double amount = GetAvailableResource(dump.buffer[i]);
			if (amount <= 0.0) continue;
			AdjustResource(dump.buffer[i], -amount);
			AdjustEnvironment(dump.buffer[i], amount);
		}

		if (treeCount > 0 && GetEnvironment("CO2") > 0.0) AdjustEnvironment("CO2", treeCO2absorption * seconds);

		UpdateCapture(seconds);

		if (++mTick % 30 == 0) mTrees = -1;
		if (mChanged && mTick % 5 == 0) SaveResources();
	}

	static bool Produces (GeneratorObject g, string resName)
	{
		if (g.resources == null) return false;
		for (int i = 0; i < g.resources.Length; ++i) if (g.resources[i].name == resName && g.resources[i].value > 0.0) return true;
		return false;
	}

	/// <summary>
	/// Run the generator: it takes its inputs and makes its outputs as far as its catalysts are present, its inputs
	/// are in storage and there is room for its outputs. Science goes into research; outputs let out into the
	/// environment need no room.
	/// </summary>

	void Run (GeneratorObject g, bool near, double seconds)
	{
		var res = g.resources;
		float want = g.desiredUtilization;

		if (res == null || res.Length == 0 || want <= 0f)
		{
			g.activeUtilization = 0f;
			return;
		}

		float prod = near ? g.production : g.passiveProduction;
		float cons = near ? g.consumption : g.passiveConsumption;
		double share = g.catalystPresence;

		for (int i = 0; i < res.Length && share > 0.0; ++i)
		{
			var rec = res[i];
			if (!rec.isValid || rec.name == "Science" || (rec.value > 0.0 && IsAutoDumping(rec.name))) continue;
			double amount = rec.value * (rec.value > 0.0 ? prod : cons) * want * seconds;
			if (amount != 0.0) share = MathD.Min(share, TestAdjustResource(rec.name, amount));
		}

		if (share > 0.0)
		{
			for (int i = 0; i < res.Length; ++i)
			{
				var rec = res[i];
				if (!rec.isValid) continue;
				double amount = rec.value * (rec.value > 0.0 ? prod : cons) * want * share * seconds;
				if (rec.name == "Science") AdjustScience(amount);
				else if (amount > 0.0 && IsAutoDumping(rec.name)) AdjustEnvironment(rec.name, amount);
				else AdjustResource(rec.name, amount);
			}
		}
		g.activeUtilization = (float)(want * share);
	}

	/// <summary>
	/// The outpost's data changed: its name, its storage (on the other players' copies), its faction, its trade and its research.
	/// </summary>

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		if (data == null) return;
		string n = data.GetChild<string>("name");
		if (!string.IsNullOrEmpty(n)) name = n;

		if (!mLoaded || !isMine)
		{
			mLoaded = true;
			mStored.Clear();
			var recs = data.GetChild<List<CompoundRecord>>("res");
			if (recs != null) for (int i = 0; i < recs.size; ++i) mStored.Add(new StoredCompound(recs.buffer[i].name, 0.0, recs.buffer[i].value));
			mEnv = data.GetChild<List<ExtractableResource>>("env") ?? new List<ExtractableResource>();
		}

		// The outpost changing hands takes its buildings with it
		uint fid = data.GetChild<uint>("faction");

		if (fid != mFactionID)
		{
			for (int i = 0; mFactionID != uint.MaxValue && isMine && i < FactionObject.list.size; ++i)
			{
				OutpostObject oo = FactionObject.list.buffer[i] as OutpostObject;
				if (oo != null && oo.outpost == this && oo.factionID == mFactionID) oo.Set("faction", fid);
			}
			mFactionID = fid;
		}

		int tv = data.GetChild<int>("tradeV");

		if (tv != mTradeVersion)
		{
			mTradeVersion = tv;
			mOffers = null;
			mAgreements = null;
			if (onTradeChange != null) onTradeChange(this);
		}

		string research = data.GetChild<string>("research");
		bool mining = data.GetChild<bool>("mining");

		if (research != mResearch || mining != mMining)
		{
			mResearch = research;
			mMining = mining;
			for (int i = 0; i < ScienceLabObject.list.size; ++i)
				if (ScienceLabObject.list.buffer[i].outpost == this) ScienceLabObject.list.buffer[i].UpdateResources();
		}
	}

	public override void OnStart ()
	{
		base.OnStart();
		if (tno != null) OnSetData(tno.dataNode);
		mLoaded = true;
		InvokeRepeating("UpdateOutpost", 1f, 1f);
	}

	protected override void OnEnable ()
	{
		base.OnEnable();
		list.Add(this);
		++listVersion;
	}

	protected override void OnDisable ()
	{
		list.Remove(this);
		++listVersion;
		base.OnDisable();
	}

	#endregion
}

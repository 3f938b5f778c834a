using System.Collections;
using System.IO;
using TNet;
using UnityEngine;

/// <summary>
/// PvP game uses a Faction system.
/// </summary>

[RequireComponent(typeof(TNObject))]
public class GameFaction : TNBehaviour
{
	static public List<GameFaction> list = new List<GameFaction>();

	static public OnFactionChange onChange;

	[DoNotObfuscate]
	protected struct HostileA : IBinarySerializable
	{
		public uint other;
		public float duration;

		public void Deserialize (System.IO.BinaryReader reader)
		{
			other = reader.ReadUInt32();
			duration = reader.ReadSingle();
		}

		public void Serialize (System.IO.BinaryWriter writer)
		{
			writer.Write(other);
			writer.Write(duration);
		}
	}

	[DoNotObfuscate]
	protected struct HostileB : IBinarySerializable
	{
		public ulong accountID;
		public float duration;
		[System.NonSerialized] public TNet.Player player;

		public void Deserialize (System.IO.BinaryReader reader)
		{
			accountID = reader.ReadUInt64();
			duration = reader.ReadSingle();
			player = Game.GetPlayer(accountID);
		}

		public void Serialize (System.IO.BinaryWriter writer)
		{
			writer.Write(accountID);
			writer.Write(duration);
		}
	}

	// Cached faction references
	[System.NonSerialized] static GameFaction mNeutralFaction = null;
	[System.NonSerialized] static GameFaction mHostileFaction = null;
	static public GameFaction neutral { get { if (mNeutralFaction == null) mNeutralFaction = Get(2); return mNeutralFaction; } }
	static public GameFaction hostile { get { if (mHostileFaction == null) mHostileFaction = Get(1); return mHostileFaction; } }

	// Is this faction a valid attackable target?
	static public bool CanBeAttacked (uint factionID)
	{
		if (factionID == 0 || factionID == 2) return false;

		var fac = neutral;
		return fac == null || factionID != fac.uid;
	}

	static public GameFaction mine { get; private set; }
	static public uint mineID { get; private set; }

	static bool mRegisteredMsgListener = false;

	/// <summary>
	/// Color scheme used by players.
	/// </summary>

	public ColorScheme vehicleColors;

	/// <summary>
	/// Color scheme used by outposts.
	/// </summary>

	public ColorScheme structureColors;

	public ColorScheme GetColorScheme (ColorScheme.Type type) { return type == ColorScheme.Type.Structure ? structureColors : vehicleColors; }

	bool mAlwaysHostile = false;
	bool mAlwaysAllied = false;
	string mName;
	ulong mOwner = 0;
	bool mStarted = false;
	bool mIsPlayerFaction = false;
	[System.NonSerialized] System.Collections.Generic.Dictionary<ulong, int> mMembers = new System.Collections.Generic.Dictionary<ulong, int>();
	[System.NonSerialized] System.Collections.Generic.Dictionary<uint, long> mWar = new System.Collections.Generic.Dictionary<uint, long>();
	[System.NonSerialized] System.Collections.Generic.HashSet<uint> mAlly = new System.Collections.Generic.HashSet<uint>();

	/// <summary>
	/// Faction's name.
	/// </summary>

	public string name { get { return mName; } }

	/// <summary>
	/// Faction's name.
	/// </summary>

	public string visibleName { get { return mIsPlayerFaction ? mName : Localization.Get(mName, true); } }

	/// <summary>
	/// Is this a player-created faction?
	/// </summary>

	public bool isPlayerFaction { get { return mIsPlayerFaction; } }

	/// <summary>
	/// Data associated with this faction.
	/// </summary>

	public DataNode data { get { return tno.dataNode; } }

	/// <summary>
	/// Custom immutable object ID in TNet 2.0..
	/// </summary>

	public uint uid { get { return tno.uid; } }

	/// <summary>
	/// Current faction owner's account ID.
	/// </summary>

	public ulong owner
	{
		get
		{
			return mOwner;
		}
		set
		{
			if (Game.GetPlayer(value) != null && GetMemberRank(value) != -1)
			{
				Set("Members/" + mOwner, 1);
				Set("Members/" + value, 0);
				mOwner = value;
			}
		}
	}

	/// <summary>
	/// Whether the local player is the faction's owner.
	/// </summary>

	public bool isOwner { get { return owner == MyPlayer.accountID; } }

	/// <summary>
	/// Whether the local player is a faction officer.
	/// </summary>

	public bool isOfficer { get { int rank = myRank; return rank > -1 && rank < 4; } }

	/// <summary>
	/// Current rank of this faction's member. Also -1 if this player isn't a member.
	/// </summary>

	public int myRank { get { return GetMemberRank(MyPlayer.accountID); } }

	/// <summary>
	/// List of all members.
	/// </summary>

	public DataNode members { get { return data.GetChild("Members", true); } }

	/// <summary>
	/// How long the hub has been under coup, in seconds.
	/// </summary>

	public long timeSinceCoup
	{
		get
		{
			long ct = this.Get<long>("coupTime");
			return (ct == 0L) ? -1L : (TNManager.serverTime / 1000L - ct);
		}
	}

	/// <summary>
	/// Required time in the coup before it succeeds.
	/// </summary>

	public int coupTime { get { return TNManager.GetServerData<int>("coupTime", 72) * 3600; } }

	/// <summary>
	/// Add the local player as the faction member. All players should have an account ID.
	/// </summary>

	internal void AddSelf (int rank = 3)
	{
		if (rank > 0) Set("Members/" + MyPlayer.accountID, rank);
	}

	/// <summary>
	/// Initiate the coup process.
	/// </summary>

	public bool StartCoup ()
	{
		var time = timeSinceCoup;

		if (time == -1L || time - coupTime > 24L * 3600L)
		{
			Set("coupPlayer", MyPlayer.accountID);
			Set("coupTime", TNManager.serverTime / 1000L);
			return true;
		}
		else
		{
			TNet.Player p = Game.GetPlayer(this.Get<ulong>("coupPlayer"));

			if (p != null)
			{
				UIGameChat.AddCurrent(Localization.Format("CoupRemain", coupTime - time, p.name), Color.yellow);
			}
			return false;
		}
	}

	/// <summary>
	/// Register self in the list.
	/// </summary>

	protected void OnEnable ()
	{
		list.Add(this);
		tno.onDataChanged += OnSetData;
	}

	/// <summary>
	/// Listen for TNet data updates.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();

		if (!mRegisteredMsgListener)
		{
			mRegisteredMsgListener = true;
			GameChat.onMessage += OnCustomMsg;
		}

		if (tno.canSend && mIsPlayerFaction && mMembers.Count == 0 && data.GetChild<ulong>("creator") == MyPlayer.accountID)
		{
			var key = "Members/" + MyPlayer.accountID;
			Set(key, 0);
			Set(key + "/name", MyPlayer.name);
			Set(key + "/time", TNManager.serverTime);

			// Fetch the existing color scheme, if any
			var vc = TNManager.GetPlayerData<ColorScheme>("VC");
			if (vc != null) Set("VC", vc);
		}

		// Keep track of all factions
		mDict[uid] = this;
		mStarted = true;
	}

	/// <summary>
	/// Research progress that this faction has for the specified technology.
	/// </summary>

	public Vector2D GetResearchProgress (Technology tech)
	{
		if (tech == null) return Vector2D.zero;

		if (mActiveResearch == null)
		{
			var v = new Vector2D();
			v.y = tech.CalculateCost(this);
			if (HasTech(tech.name)) v.x = v.y;
			return v;
		}

		for (int b = 0; b < mActiveResearch.size; b++)
			if (mActiveResearch.buffer[b].tech == tech) return mActiveResearch.buffer[b].v;

		var v2 = new Vector2D();
		v2.y = tech.CalculateCost(this);
		if (HasTech(tech.name)) v2.x = v2.y;
		return v2;
	}

	struct ActiveResearch
	{
		public Technology tech;
		public Vector2D v;
	}

	[System.NonSerialized] List<ActiveResearch> mActiveResearch;
	[System.NonSerialized] bool mActiveResearchChanged = false;
	[System.NonSerialized] bool mSyncResStarted = false;

	// Research progress update sent by another player
	[RFC] protected void OnURP (string techName, double add)
	{
		var tech = Technology.Get(techName, false);
		if (tech != null) UpdateResearchProgress(tech, add, false);
	}

	/// <summary>
	/// Update the progress on this technology by the specified amount.
	/// </summary>

	public bool UpdateResearchProgress (Technology tech, double add, bool sync = false)
	{
		if (tech == null || add == 0f || HasTech(tech.name))
		{
			return true;
		}

		if (sync) tno.Send("OnURP", Target.Others, tech.name, add);

		if (mActiveResearch == null) mActiveResearch = new List<ActiveResearch>();
		var p = Vector2D.zero;

		for (int b = 0; b < mActiveResearch.size; b++)
		{
			if (mActiveResearch.buffer[b].tech == tech)
			{
				p = mActiveResearch.buffer[b].v;
				break;
			}
		}

		p.x += add;
		if (p.y == 0f) p.y = tech.CalculateCost(this);
		mActiveResearchChanged = true;

		if (p.x >= p.y)
		{
			for (int a = 0; a < mActiveResearch.size; a++)
			{
				if (mActiveResearch.buffer[a].tech == tech)
				{
					mActiveResearch.RemoveAt(a);
					break;
				}
			}

			if (mActiveResearch.size == 0) mActiveResearch = null;
			InfrequentSyncResearch();
			UnlockTech(tech.name);
			return true;
		}
		else
		{
			var hasTech = false;

			for (int a = 0; a < mActiveResearch.size; a++)
			{
				if (mActiveResearch.buffer[a].tech == tech)
				{
					hasTech = true;
					mActiveResearch.buffer[a].v = p;
					break;
				}
			}

			if (!hasTech)
			{
				ActiveResearch ar;
				ar.tech = tech;
				ar.v = p;
				mActiveResearch.Add(ar);
			}
		}

		if (!mSyncResStarted)
		{
			mSyncResStarted = true;
			InvokeRepeating("InfrequentSyncResearch", Random.Range(0.2f, 0.8f) + Random.Range(0, 10), 10f);
		}
		return false;
	}

	/// <summary>
	/// Synchronize the research state.
	/// </summary>

	protected void InfrequentSyncResearch ()
	{
		if (!mActiveResearchChanged || !tno.isMine) return;
		mActiveResearchChanged = false;

		if (mActiveResearch == null || mActiveResearch.size == 0)
		{
			Set("AR", null);
			CancelInvoke("InfrequentSyncResearch");
			mSyncResStarted = false;
		}
		else if (TNManager.GetServerData<bool>("wa0"))
		{
			for (int a = 0; a < mActiveResearch.size; ++a)
			{
				var ar = mActiveResearch.buffer[a];
				tno.Set("AR/" + ar.tech.name, ar.v);
			}
		}
		else
		{
			var node = data.GetChild("AR", true);
			node.children.Clear();

			for (int a = 0; a < mActiveResearch.size; ++a)
			{
				var ar = mActiveResearch.buffer[a];
				node.AddChild(ar.tech.name, ar.v);
			}
			tno.SyncData();
		}
	}

	/// <summary>
	/// Remove self from the list.
	/// </summary>

	protected void OnDisable ()
	{
		list.Remove(this);
		tno.onDataChanged -= OnSetData;
		if (mine == this) { mine = null; mineID = 0; }
	}

	/// <summary>
	/// Remove self from the list.
	/// </summary>

	protected void OnDestroy ()
	{
		mDict.Remove(uid);
	}

	/// <summary>
	/// Invite the specified player to the faction.
	/// </summary>

	public bool Invite (string playerName)
	{
		if (!isOfficer) return false;
		GameChat.Send("facInvite", playerName, GameChat.MessageType.Custom);
		return true;
	}

	/// <summary>
	/// Callback function triggered when custom network messages arrive.
	/// </summary>

	static void OnCustomMsg (int playerID, string playerName, string pmName, string text, GameChat.MessageType type)
	{
		if (type != GameChat.MessageType.Custom || text != "facInvite") return;
		if (mine != null) return;

		TNet.Player player = TNManager.GetPlayer(playerID);
		if (player == null) return;

		GameFaction fac = Find(player);
		if (fac == null) return;

		fac.OnInvite(player.name);
	}

	private void OnInvite (string playerName)
	{
		if (mine != null) return;
		if (UIGameChat.IsIgnoring(playerName)) return;

		GameWindows.ShowDialog(Localization.Get("FacInvite0"),
			Localization.Format("FacInvite1", GameTools.HighlightText(playerName), GameTools.HighlightText(visibleName)),
			delegate ()
			{
				Leave();
				tno.Send("OnJoin", Target.All, TNManager.playerID, playerName);
			}, null);
	}

	[RFC]
	protected void OnJoin (int playerID, string invitedBy)
	{
		TNet.Player player = TNManager.GetPlayer(playerID);
		if (player == null) return;

		if (tno.isMine)
		{
			ulong accountID = Game.GetAccountID(player);
			if (accountID == 0 || GetMemberRank(accountID) != -1) return;
			
			var key = "Members/" + accountID;
			tno.Set(key, 5);
			tno.Set(key + "/name", player.name);
			tno.Set(key + "/time", TNManager.serverTime);
			tno.Set(key + "/sponsor", invitedBy);
		}

		if (this == mine)
			UIGameChat.AddCurrent(Localization.Format("FacInvite10", player.name, visibleName), Color.green);
	}

	[RFC]
	protected void OnLeave (string playerName)
	{
		if (this == mine)
		{
			if (playerName == MyPlayer.name)
			{
				UIGameChat.AddCurrent(Localization.Format("FacInvite9", visibleName), Color.red);
				WorldGenerator.LeaveInstance();
			}
			else UIGameChat.AddCurrent(Localization.Format("FacInvite11", playerName, visibleName), new Color(1f, 0.5f, 0f));
		}
	}

	[RFC]
	protected void OnDisband (string playerName)
	{
		if (this == mine)
		{
			if (playerName == MyPlayer.name)
			{
				UIGameChat.AddCurrent(Localization.Format("FacInvite9", visibleName), Color.red);
				WorldGenerator.LeaveInstance();
			}
			else UIGameChat.AddCurrent(Localization.Format("FacInvite12", playerName, visibleName), Color.red);
		}
	}

	/// <summary>
	/// Cached lookup of factions by their ID.
	/// </summary>

	static System.Collections.Generic.Dictionary<uint, GameFaction> mDict = new System.Collections.Generic.Dictionary<uint, GameFaction>();

	/// <summary>
	/// Retrieve the specified faction.
	/// </summary>

	static public GameFaction Get (uint id)
	{
		if (id == 0) return null;

		if (id > 0 && id < 32767)
		{
			if (--id < list.size) return list.buffer[id];
			return null;
		}

		GameFaction fac;
		if (!mDict.TryGetValue(id, out fac))
		{
			for (int i = 0; i < list.size; ++i)
			{
				var el = list.buffer[i];
				if (el.uid == id)
				{
					fac = el;
					mDict[id] = fac;
					return fac;
				}
			}
			mDict[id] = null;
		}
		return fac;
	}

	/// <summary>
	/// Find the specified faction.
	/// </summary>

	static public GameFaction Find (DataNode node)
	{
		if (node == null) return null;
		if (node.value is string) return Find(node.Get<string>(), false);
		return Get(node.Get<uint>());
	}

	/// <summary>
	/// Find the specified faction.
	/// </summary>

	static public GameFaction Find (string name, bool notExact = false)
	{
		for (int i = 0; i < list.size; ++i)
		{
			var fac = list.buffer[i];
			if (fac.name == name) return fac;
		}

		if (notExact)
		{
			for (int i = 0; i < list.size; ++i)
			{
				var fac = list.buffer[i];
				if (fac.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) != -1)
					return fac;
			}
		}
		return null;
	}

	/// <summary>
	/// Find the faction that the specified player is a member of.
	/// </summary>

	static public GameFaction Find (TNet.Player p)
	{
		if (p == null) return null;
		var accountID = Game.GetAccountID(p);
		if (accountID == 0) return null;

		for (int i = 0; i < list.size; ++i)
		{
			if (list.buffer[i].GetMemberRank(accountID) >= 0)
				return list.buffer[i];
		}
		return null;
	}

	/// <summary>
	/// Retrieve the name of the specified faction.
	/// </summary>

	static public string FindName (uint factionID)
	{
		if (factionID == 0) return Localization.Get("Faction0", true);
		var fac = Get(factionID);
		if (fac == null) return Localization.Get("Faction0", true);
		return fac.visibleName;
	}

	/// <summary>
	/// Find the reaction of the specified player to the player faction id.
	/// </summary>

	static public Reaction GetReaction (TNet.Player p) { return GetReaction(mine, p); }

	static public Reaction GetReaction (GameFaction mine, TNet.Player p) { return GetReaction(mine, Find(p)); }

	/// <summary>
	/// Find the reaction of the specified faction to the player faction id.
	/// </summary>

	static public Reaction GetReaction (uint mine, uint other)
	{
		if (mine == other) return Reaction.Allied;
		var a = Get(mine);
		var b = Get(other);
		return GetReaction(a, b);
	}

	/// <summary>
	/// Find the reaction of the specified faction to the player faction id.
	/// </summary>

	static public Reaction GetReaction (GameFaction mine, uint other)
	{
		return GetReaction(mine, Get(other));
	}

	/// <summary>
	/// Find the reaction of the specified faction to the player faction id.
	/// </summary>

	static public Reaction GetReaction (GameFaction mine, GameFaction other)
	{
		if (mine == other) return Reaction.Allied;

		if (mine != null)
		{
			if (mine.mAlwaysHostile)
			{
				if (other == null || other.isPlayerFaction || WorldGenerator.instanceID != 0)
					return Reaction.Hostile;
			}
			else if (mine.mAlwaysAllied)
			{
				if (other == null || other.isPlayerFaction) return Reaction.Allied;
			}
		}

		if (other != null)
		{
			if (other.mAlwaysHostile)
			{
				if (mine == null || mine.isPlayerFaction || WorldGenerator.instanceID != 0)
					return Reaction.Hostile;
			}
			else if (other.mAlwaysAllied)
			{
				if (mine == null || mine.isPlayerFaction) return Reaction.Allied;
			}
		}

		if (mine == null || other == null) return Reaction.Neutral;

		// Do factions have a grudge towards each other?
		if (mine.HasDeclaredWarOn(other.uid) || other.HasDeclaredWarOn(mine.uid))
			return Reaction.Hostile;

		if (other.IsAlliedWith(mine.uid) && mine.IsAlliedWith(other.uid))
			return Reaction.Allied;

		if (GameOptions.pvp == GameServerConfig.PvP.Always && IsBothPlayer(mine, other))
			return Reaction.Hostile;

		return LocalWar.IsActive(mine, other) ? Reaction.Hostile : Reaction.Neutral;
	}

	/// <summary>
	/// Whether the two factions are both player factions.
	/// </summary>

	static public bool IsBothPlayer (GameFaction a, GameFaction b)
	{
		if (a == null || !a.isPlayerFaction) return false;
		if (b == null || !b.isPlayerFaction) return false;
		return true;
	}

	/// <summary>
	/// List of factions with which this one is at war.
	/// </summary>

	public System.Collections.Generic.Dictionary<uint, long> activeWars { get { return mWar; } }

	/// <summary>
	/// Whether this faction has declared a war on the specified one.
	/// </summary>

	public bool HasDeclaredWarOn (uint factionID) { return mWar.ContainsKey(factionID); }

	/// <summary>
	/// Number of seconds that this faction has been at war with the specified one.
	/// </summary>

	public int GetWarDuration (uint factionID, bool twoWay = true)
	{
		if (mWar.ContainsKey(factionID))
		{
			long seconds = TNManager.serverTime / 1000;
			long declared = mWar[factionID];
			return (int)(seconds - declared);
		}

		if (twoWay)
		{
			var fac = Get(factionID);
			if (fac != null) return fac.GetWarDuration(uid, false);
		}
		return -1;
	}

	/// <summary>
	/// List of factions with which this one is allied.
	/// </summary>

	public System.Collections.Generic.HashSet<uint> alliances { get { return mAlly; } }

	/// <summary>
	/// Whether this faction is allied with the specified one.
	/// </summary>

	public bool IsAlliedWith (uint factionID) { return mAlly.Contains(factionID); }

	/// <summary>
	/// Create a new faction with the specified name.
	/// </summary>

	static public bool Create (string name, bool playerFaction = true, DataNode data = null)
	{
		if (playerFaction) { var p = mine; if (p != null) return false; }

		if (data == null) data = new DataNode("Version", Game.version);

		if (playerFaction)
		{
			data.SetChild("player", true);
			data.SetChild("creator", MyPlayer.accountID);
			data.SetChild("creatorName", TNManager.playerName);

			var researchNode = TNManager.GetPlayerData("RN");

			if (researchNode != null)
			{
				var techList = new List<string>();

				for (int i = 0, imax = researchNode.children.size; i < imax; ++i)
				{
					var child = researchNode.children[i];
					techList.Add(child.name);
				}

				data.SetChild("research", techList);
			}
		}

		TNManager.Instantiate(int.MaxValue, 0, "OnCreateFaction", null, true, name, data);
		return true;
	}

	/// <summary>
	/// Exit the current faction.
	/// </summary>

	static public void Leave ()
	{
		var fac = mine;
		if (fac == null) return;

		var controlled = ControllableEntity.mine;

		if (fac.isOwner)
		{
			UIDialogWindow.Show(Localization.Get("LeaveFaction"),
				Localization.Format("DisbandFacX", GameTools.HighlightText(fac.visibleName)),
				delegate ()
				{
					if (controlled != null) controlled.SetFaction(0);
					fac.AbandonOutposts(MyPlayer.accountID);
					fac.tno.Send("OnDisband", Target.All, MyPlayer.name);
					fac.Set("Members", null);
				}, null);
		}
		else
		{
			UIDialogWindow.Show(Localization.Get("LeaveFaction"),
				Localization.Format("LeaveFacX", GameTools.HighlightText(fac.visibleName)),
				delegate ()
				{
					if (controlled != null) controlled.SetFaction(0);
					fac.AbandonOutposts(MyPlayer.accountID);
					fac.tno.Send("OnLeave", Target.All, MyPlayer.name);
					fac.Set("Members/" + MyPlayer.accountID, null);
				}, null);
		}
	}

	/// <summary>
	/// Physically destroy all of the specified account's outposts.
	/// </summary>

	private void AbandonOutposts (ulong account)
	{
		var uid = this.uid;

		for (int i = 0; i < FactionOutpost.list.size; ++i)
		{
			var bld = FactionOutpost.list.buffer[i];

			if (bld.factionID == uid && bld.ownerAccount == account)
			{
				bld.AbandonNow();
			}
		}
	}

	[System.NonSerialized] static Transform mRoot;

	/// <summary>
	/// Instantiation callback function.
	/// </summary>

	[RCC]
	static public GameObject OnCreateFaction (GameObject prefab, string name, DataNode data)
	{
		if (mRoot == null)
		{
			var go = new GameObject("Factions");
			mRoot = go.transform;

			if (TNManager.isConnected)
			{
				TNManager.onDisconnect += OnDisconnect;
				DontDestroyOnLoad(go);
			}
		}

		var o = TNet.UnityTools.Instantiate(prefab);
		o.transform.parent = mRoot;
		o.name = name;

		// Set the faction's properties
		var tno = o.GetComponent<TNObject>();
		var fac = o.AddComponent<GameFaction>();
		fac.mName = name;

		if (data != null)
		{
			fac.mIsPlayerFaction = data.GetChild<bool>("player");
			fac.mAlwaysHostile = data.GetChild<bool>("hostile");
			fac.mAlwaysAllied = data.GetChild<bool>("allied");
		}

		tno.dataNode = data;
		return o;
	}

	/// <summary>
	/// Rename the faction.
	/// </summary>

	public void Rename (string newName)
	{
		if (mName != newName && (isOwner || TNManager.isAdmin) && !string.IsNullOrEmpty(newName))
		{
			if (Find(newName) == null)
			{
				tno.Send("SetName", Target.AllSaved, newName);
			}
		}
	}

	[RFC] protected void SetName (string s) { mName = s; base.name = s; }

	/// <summary>
	/// Handle disconnect event.
	/// </summary>

	static void OnDisconnect ()
	{
		if (mRoot != null)
		{
			Destroy(mRoot.gameObject);
			mRoot = null;
		}

		mRegisteredMsgListener = false;
		GameChat.onMessage -= OnCustomMsg;

		TNManager.onDisconnect -= OnDisconnect;
	}

	/// <summary>
	/// Retrieve the rank of the specified member, or -1 if the player isn't a member.
	/// </summary>

	public int GetMemberRank (ulong accountID)
	{
		if (accountID == 0) return -1;
		int val;
		return mMembers.TryGetValue(accountID, out val) ? val : -1;
	}

	/// <summary>
	/// Update the faction, pulling variables from the provided data node.
	/// </summary>

	protected void OnSetData (DataNode data)
	{
		mAlwaysHostile = data.GetChild<bool>("hostile");
		mAlwaysAllied = data.GetChild<bool>("allied");

		var members = this.members;

		// Whether this was the player's faction before the update
		bool wasMine = (mine == this);
		mMembers.Clear();

		for (int i = 0; i < members.children.size; ++i)
		{
			var node = members.children[i];
			int memberRank = node.Get<int>(-1);

			if (memberRank > -1)
			{
				ulong temp;
				ulong.TryParse(node.name, out temp);

				mMembers[temp] = memberRank;
				if (memberRank == 0) mOwner = temp;
			}
		}

		// Alternate color schemes
		vehicleColors = data.GetChild<ColorScheme>("VC");
		structureColors = data.GetChild<ColorScheme>("SC");

		// Cache the list of wars
		mWar.Clear();
		var warNode = data.GetChild("War", false);

		if (warNode != null)
		{
			for (int i = 0; i < warNode.children.size; ++i)
			{
				var node = warNode.children[i];
				uint fid;

				if (uint.TryParse(node.name, out fid))
				{
					mWar[fid] = node.Get<long>();
				}
			}
		}

		// Cache the list of alliances
		mAlly.Clear();
		var allyNode = data.GetChild("Alliance", false);

		if (allyNode != null)
		{
			for (int i = 0; i < allyNode.children.size; ++i)
			{
				var node = allyNode.children[i];
				uint fid;

				if (uint.TryParse(node.name, out fid) && !mAlly.Contains(fid))
				{
					mAlly.Add(fid);
				}
			}
		}

		// My faction has changed
		int rank = myRank;
		bool isMember = (rank != -1);

		if (wasMine && !isMember)
		{
			if (mine == this)
			{
				mine = null;
				mineID = 0;
				UIGameChat.AddCurrent(Localization.Format("FacInvite9", visibleName));
			}
		}
		else if (!wasMine && isMember)
		{
			mine = this;
			mineID = (mine != null) ? mine.uid : 0;
			UIGameChat.AddCurrent(Localization.Format("FacInvite4", rank, visibleName));

			var controlled = ControllableEntity.controlled;
			if (controlled != null && controlled.factionID == 0) controlled.SetFaction(this);

			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				var ent = ControllableEntity.list.buffer[i];
				if (ent == controlled) continue;
				if (ent is Vehicle && ent.Get<uint>("faction") == 0 && ent.Get<ulong>("creatorID") == MyPlayer.accountID)
					ent.SetFaction(this);
			}
		}

		// Unlocked technologies
		int unlocked = (mUnlocked != null) ? mUnlocked.size : 0;
		mUnlocked = data.GetChild<List<string>>("research");

		if (mUnlocked != null && mUnlocked.size != unlocked)
		{
			UpdateTechBuffs();
		}

		// Load up active research
		var ctAR = this.Get("AR");

		if (ctAR != null)
		{
			if (mActiveResearch == null) mActiveResearch = new List<ActiveResearch>();
			else mActiveResearch.Clear();
			bool creative = GameOptions.creativeMode;

			for (int i = 0, imax = ctAR.children.size; i < imax; ++i)
			{
				var child = ctAR.children[i];
				ActiveResearch ar;
				ar.tech = Technology.Get(child.name, false);
				ar.v = child.Get<Vector2D>();

				// Scale prior progress with new values
				var cost = ar.tech.CalculateCost(this);

				if (cost != 0)
				{
					if (ar.v.y != cost)
					{
						ar.v.x *= cost / ar.v.y;
						ar.v.y = cost;
					}
				}

				if (creative || !HasTech(child.name))
					mActiveResearch.Add(ar);
			}
		}
		else
		{
			mActiveResearch = null;
		}

		if (mStarted && tno.isMine && mIsPlayerFaction &&
			(members.children.size == 0 || GetMemberRank(owner) == -1))
		{
			// Nobody is in the faction = destroy it
			tno.DestroySelf();
		}
		else if (onChange != null) onChange(this, data);

		if (isMember)
		{
			if (timeSinceCoup != -1L)
			{
				if (!mCoupCheckRunning)
				{
					mCoupCheckRunning = true;
					StartCoroutine("CoupCheck");
				}
			}
			else if (mCoupCheckRunning)
			{
				mCoupCheckRunning = false;
				StopCoroutine("CoupCheck");
			}
		}
	}

	[System.NonSerialized] bool mCoupCheckRunning = false;

	/// <summary>
	/// Make periodic checks on whether the coup will really go through.
	/// </summary>

	IEnumerator CoupCheck ()
	{
		// Wait until the member information has synchronized
		while (TNManager.isJoiningChannel || TNManager.channels.size < 2) yield return null;

		// Find the player that is initiating a leadership coup
		ulong playerAccountID = this.Get<ulong>("coupPlayer");
		TNet.Player player = Game.GetPlayer(playerAccountID);

		// If the player is no longer online, stop the coup
		if (player == null)
		{
			Set("coupTime", null);
			Set("coupPlayer", null);
			yield break;
		}

		// If this player is not the one in coup, let him know of the impending coup
		if (playerAccountID != MyPlayer.accountID)
		{
			if (player != null)
			{
				UIDialogWindow.Show(Localization.Get("CoupTitle"), Localization.Format("CoupInfo", player.name), delegate ()
				{
					if (isOwner)
					{
						Set("coupTime", null);
						Set("coupPlayer", null);
						owner = playerAccountID;
					}
				},
				delegate ()
				{
					tno.Send("CancelCoup", Target.Others, player.id);
					Set("coupTime", null);
					Set("coupPlayer", null);
					Set("coupCancel", MyPlayer.accountID);
				});
			}
		}
		else UIGameChat.AddCurrent(Localization.Format("CoupRemain", coupTime - timeSinceCoup, player.name), Color.yellow);

		while (true)
		{
			// How long has passed since the coup was initiated?
			long ts = timeSinceCoup;
			if (ts == -1L) break;
			long diff = ts - coupTime;

			// Re-check the player in case they left in the meantime
			playerAccountID = this.Get<ulong>("coupPlayer");
			player = Game.GetPlayer(playerAccountID);
			if (player == null)
			{
				Set("coupTime", null);
				Set("coupPlayer", null);
				break;
			}

			// If the required number of hours have passed, the coup becomes official
			if (diff > 0L)
			{
				if (diff > 24L * 3600L)
				{
					Set("coupTime", null);
					Set("coupPlayer", null);
					break;
				}
				
				if (playerAccountID == MyPlayer.accountID)
				{
					Set("coupTime", null);
					Set("coupPlayer", null);
					owner = MyPlayer.accountID;
					break;
				}
			}

			// Check again in a minute
			yield return new WaitForSeconds(60f);
		}
		mCoupCheckRunning = false;
	}

	/// <summary>
	/// Notification of coup cancelled.
	/// </summary>

	[RFC] protected void CancelCoup (int pid)
	{
		TNet.Player p = TNManager.GetPlayer(pid);
		if (p != null) UIGameChat.AddCurrent(Localization.Format("CancelCoup", p.name), Color.yellow);
	}

	/// <summary>
	/// Update the technology buffs.
	/// </summary>

	protected void UpdateTechBuffs ()
	{
		bool refresh = false;

		foreach (var s in mUnlocked)
		{
			var tech = Technology.Get(s, false);

			if (tech != null && tech.buffs != null)
			{
				foreach (var b in tech.buffs)
				{
					var t = TNet.UnityTools.GetType(b);

					if (t != null && gameObject.GetComponent(t) == null)
					{
						var ts = gameObject.AddComponent(t) as Component;

						if (ts != null)
						{
							var vm = ts as VehicleModification;

							if (vm != null)
							{
								buffs.Add(vm, true);
							}
							refresh = true;
						}
					}
				}
			}
		}

		if (refresh)
		{
			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				var ent = ControllableEntity.list.buffer[i];
				if (ent.faction == this) ent.MarkAttachmentsAsChanged();
			}
		}
	}

	/// <summary>
	/// Submit a vote for the alliance call.
	/// </summary>

	public void DeclareAlliance ()
	{
		// Only owner can call this
		var fac = mine;
		if (fac != null && fac != this)
		{
			if (fac.isOwner)
			{
				fac.SetAlly(this, true);
			}
			else UIStatusBar.ShowLocalizedError("War3", 3f);
		}
	}

	/// <summary>
	/// Submit a vote for the alliance call.
	/// </summary>

	public void CancelAlliance ()
	{
		// Only owner can call this
		var fac = mine;
		if (fac != null && fac != this)
		{
			if (fac.isOwner)
			{
				fac.SetAlly(this, false);
			}
			else UIStatusBar.ShowLocalizedError("War3", 3f);
		}
	}

	/// <summary>
	/// Call a war against this faction.
	/// </summary>

	public void DeclareWar ()
	{
		var mine = GameFaction.mine;

		if (mine != null && mine != this)
		{
			if (!mine.isOwner)
			{
				UIStatusBar.Show(Localization.Format("mustOwnFaction", mine.visibleName), 3f);
				return;
			}

			UIDialogWindow.Show(Localization.Get("DeclareWar"),
				Localization.Format("declareWar", GameTools.HighlightText(visibleName), warDuration, GameServerConfig.warCapDelay),
				delegate () { mine.SetWar(uid, true); }, null);
		}
	}

	/// <summary>
	/// Peace was called against this faction.
	/// </summary>

	public void MakePeace ()
	{
		var mine = GameFaction.mine;

		if (mine != null && mine != this && mine.HasDeclaredWarOn(uid))
		{
			if (!mine.isOwner)
			{
				UIStatusBar.Show(Localization.Format("mustOwnFaction", mine.visibleName), 3f);
				return;
			}

			mine.SetWar(uid, false);
		}
	}

	/// <summary>
	/// Submit a vote for or against war.
	/// </summary>

	public bool SetWar (uint faction, bool war, bool force = false)
	{
		if (isOfficer && faction > 32767)
		{
			long serverTime = TNManager.serverTime / 1000;

			if (war)
			{
				if (!IsAlliedWith(faction))
				{
					if (!force && !TNManager.GetServerData<bool>("allowMultipleWars", false))
					{
						// Only one war at a time unless the server allows more
						var wars = this.Get("War");
						
						if (wars != null && wars.children.size > 0)
						{
							for (int i = 0; i < wars.children.size; ++i)
							{
								var name = wars.children[i].name;
								uint fid;

								if (!uint.TryParse(name, out fid))
								{
									Set("War/" + name, null);
									continue;
								}

								var fac = Get(fid);
	
								if (fac == null)
								{
									Set("War/" + name, null);
									continue;
								}
								UIGameChat.AddCurrent(Localization.Format("existingWar", fac.visibleName), Color.yellow);
								return false;
							}
						}
					}

					Set("War/" + faction, serverTime);
					tno.Send("OnSetWar", Target.All, faction, true);
					return true;
				}
				else UIGameChat.AddCurrent(Localization.Get("War2"), Color.yellow);
			}
			else
			{
				if (!force)
				{
					DataNode lastWar = tno.dataNode.GetHierarchy("War/" + faction);

					if (lastWar != null && lastWar.value is long)
					{
						var lastTime = (long)lastWar.value;
						var nextTime = lastTime + warDuration;
						if (nextTime > serverTime)
						{
							UIGameChat.AddCurrent(Localization.Format("DismantleTimer", GameTools.FormatTime(nextTime - serverTime)), Color.yellow);
							return false;
						}
					}
				}

				Set("War/" + faction, null);
				tno.Send("OnSetWar", Target.All, faction, false);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Duration of a ceasefire, in seconds.
	/// </summary>

	static public int warDuration { get { return TNManager.GetServerData<int>("warDuration", 24) * 3600; } }

	/// <summary>
	/// Submit a vote for or against an alliance.
	/// </summary>

	public bool SetAlly (GameFaction faction, bool ally)
	{
		if (faction == null || !faction.isPlayerFaction) return false;
		return isOfficer && faction != this && faction != null && SetAlly(faction.uid, ally);
	}

	/// <summary>
	/// Submit a vote for or against an alliance.
	/// </summary>

	private bool SetAlly (uint faction, bool ally)
	{
		if (isOfficer)
		{
			if (ally)
			{
				if (!HasDeclaredWarOn(faction))
				{
					Set("Alliance/" + faction, true);
					tno.Send("OnSetAlly", Target.All, faction, true);
					return true;
				}
				else UIGameChat.AddCurrent(Localization.Get("Ally2"), Color.yellow);
			}
			else
			{
				Set("Alliance/" + faction, null);
				tno.Send("OnSetAlly", Target.All, faction, false);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// War was declared.
	/// </summary>

	[RFC]
	protected void OnSetWar (uint faction, bool war)
	{
		GameFaction fac = Get(faction);
		if (fac == null) return;

		if (this == mine || mine == fac)
			UIGameChat.AddMisc(Localization.Format(war ? "War0" : "War1", visibleName, fac.visibleName), Color.red);

		if (war && this == mine && fac != null) fac.TeleportPlayersOutside();
	}

	/// <summary>
	/// All players that are in a faction hub at the time are teleported outside of it.
	/// </summary>

	[ContextMenu("Teleport outside")]
	void TeleportPlayersOutside ()
	{
		var myFaction = mine;

		for (int i = 0; i < ControllableEntity.list.size; ++i)
		{
			var ent = ControllableEntity.list.buffer[i];
			if (!ent.isMine || ent.faction != myFaction) continue;

			// Is the player inside my outpost?
			var op = FactionOutpost.Find(ent.truePosition);
			if (op == null || op.faction != this) continue;
			
			var diff = ent.truePosition - op.pos;
			diff.y = 0;
			double mag = diff.magnitude;

			// Close to the center, but not on the center
			if (mag == 0 || mag > 200.0) continue;

			ent.TeleportToLocal(op.trans.position + (Vector3)(diff / mag * 200.0), ent.trans.rotation);
		}
	}

	/// <summary>
	/// Alliance was declared.
	/// </summary>

	[RFC]
	protected void OnSetAlly (uint faction, bool ally)
	{
		if (TNManager.packetSourcePlayer != null && UIGameChat.IsIgnoring(TNManager.packetSourcePlayer.name)) return;

		GameFaction fac = Get(faction);
		if (fac == null) return;
		if (this != mine && mine != fac) return;

		if (ally)
		{
			if (alliances.Contains(fac.uid) && fac.alliances.Contains(uid))
			{
				UIGameChat.AddMisc(Localization.Format("Ally0B", visibleName, fac.visibleName), Color.green);
			}
			else
			{
				string msg = Localization.Format("Ally0A", visibleName, fac.visibleName);
				UIGameChat.AddMisc(msg, Color.green);

				if (mine == fac && mine.myRank == 0)
				{
					msg += "\n\n" + Localization.Get("FacInvConfirm");
					UIDialogWindow.Show(Localization.Get("Alliance"), msg, delegate() { mine.SetAlly(this, true); }, null);
				}
			}
		}
		else
		{
			UIGameChat.AddMisc(Localization.Format("Ally1", visibleName, fac.visibleName), Color.green);
		}
	}

	/// <summary>
	/// Look for the player in the faction.
	/// </summary>

	DataNode FindMember (string playerName, bool exact = true)
	{
		for (int i = 0; i < members.children.size; ++i)
		{
			var member = members.children[i];
			var temp = member.GetChild<string>("name");

			if (string.IsNullOrEmpty(temp))
			{
				var pl = Game.GetPlayer(member.name);
				if (pl != null) temp = pl.name;
			}

			if (string.IsNullOrEmpty(temp)) continue;

			// Exact match
			if (temp == playerName) return member;

			// Partial match
			if (!exact && temp.IndexOf(playerName, System.StringComparison.CurrentCultureIgnoreCase) != -1)
				return member;
		}
		return null;
	}

	/// <summary>
	/// Retrieve the name of the player by their account ID.
	/// </summary>

	public string GetPlayerName (string accountID)
	{
		DataNode member = members.GetChild(accountID, false);
		if (member == null) return null;

		string name = member.GetChild<string>("name");
		if (string.IsNullOrEmpty(name))
		{
			TNet.Player p = Game.GetPlayer(accountID);
			if (p != null) return p.name;
		}
		return name;
	}

	/// <summary>
	/// Retrieve the name of the player by their member node.
	/// </summary>

	public string GetPlayerName (DataNode member)
	{
		if (member == null) return null;
		string name = member.GetChild<string>("name");
		if (string.IsNullOrEmpty(name))
		{
			TNet.Player p = Game.GetPlayer(member.name);
			if (p != null) return p.name;
		}
		return name;
	}

	/// <summary>
	/// Promote the specified member.
	/// </summary>

	public bool Promote (string playerName, bool dryRun = false)
	{
		int my = myRank;

		// Try to look for the player on the faction list
		DataNode member = FindMember(playerName, true);

		if (member == null)
		{
			member = FindMember(playerName, false);
			if (member == null) return false;
		}

		int rank = member.Get<int>(-1);

		if (my < rank)
		{
			if (dryRun) return true;

			// Promoting a rank 1 member makes them the leader (rank of 0)
			if (rank == 1)
			{
				ulong memberID;
				ulong.TryParse(member.name, out memberID);

				owner = memberID;
				tno.Send("OnChangeRank", Target.All, MyPlayer.name, 1);
				tno.Send("OnChangeRank", Target.All, GetPlayerName(member.name), 0);
			}
			else
			{
				Set("Members/" + member.name, --rank);
				tno.Send("OnChangeRank", Target.All, GetPlayerName(member.name), rank);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Demote the specified member.
	/// </summary>

	public bool Demote (string playerName, bool dryRun = false)
	{
		int my = myRank;

		// Try to look for the player on the faction list
		DataNode member = FindMember(playerName, true);
		if (member == null) member = FindMember(playerName, false);

		if (member != null)
		{
			int rank = member.Get<int>(-1);

			if (my < rank)
			{
				if (dryRun) return true;
				Set("Members/" + member.name, ++rank);
				tno.Send("OnChangeRank", Target.All, GetPlayerName(member.name), rank);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Notification that the rank has been changed.
	/// </summary>

	[RFC]
	protected void OnChangeRank (string name, int rank)
	{
		if (this == mine) UIGameChat.AddCurrent(Localization.Format("FacRank", name, rank, visibleName), Color.green);
	}

	/// <summary>
	/// Kick the specified player from the faction.
	/// </summary>

	public bool Kick (string playerName, bool dryRun = false)
	{
		if (!isOfficer) return false;
		int my = myRank;

		// Try to look for the player on the faction list
		DataNode member = FindMember(playerName, true);
		if (member == null) member = FindMember(playerName, false);

		if (member != null)
		{
			int rank = member.Get<int>(-1);

			if (my < rank)
			{
				if (dryRun) return true;

				ulong accID;

				if (ulong.TryParse(member.name, out accID))
					AbandonOutposts(accID);

				tno.Send("OnLeave", Target.All, GetPlayerName(member.name));

				Set("Members/" + member.name, null);
				return true;
			}
		}
		return false;
	}

	[System.NonSerialized] protected List<string> mUnlocked;
	[System.NonSerialized] List<string> mUnlockTechNotifications;

	internal List<string> unlockedResearch { get { return mUnlocked; } }

	/// <summary>
	/// Unlock the specified technology.
	/// </summary>

	[RFC] public void UnlockTech (string name)
	{
		if (string.IsNullOrEmpty(name) || HasTech(name)) return;

		if (tno.isMine)
		{
			if (mUnlocked == null) mUnlocked = new List<string>();

			if (mUnlocked.Add(name, true))
			{
				Set("research", mUnlocked);
				UpdateTechBuffs();

				// Notify the local player of the unlocked technology
				OnUnlockTech(name);

				// Send a message to other players so they know about this new technology
				tno.Send("OnUnlockTech", Target.Others, name);

				// If the faction has a research lab running for this technology, clear it
				for (int i = 0; i < FactionOutpost.list.size; ++i)
				{
					var op = FactionOutpost.list.buffer[i];
					if (op.faction != this) continue;

					if (op.activeResearch == name) op.activeResearch = null;

					if (op.inspiredResearch == name || (string.IsNullOrEmpty(op.inspiredResearch) && Random.value < 0.1f))
						op.ChooseNewInspiration();
				}
			}
		}
		else tno.Send("UnlockTech", tno.owner, name);
	}

	/// <summary>
	/// Callback triggered when the technology gets unlocked.
	/// </summary>

	[RFC]
	protected void OnUnlockTech (string s)
	{
		if (mine == this)
		{
			if (mUnlockTechNotifications == null)
			{
				mUnlockTechNotifications = new List<string>();
				mUnlockTechNotifications.Add(s);
				InvokeRepeating("NotifyTechDone", 0f, 1f);
			}
			else if (mUnlockTechNotifications.size == 0)
			{
				mUnlockTechNotifications.Add(s);
				InvokeRepeating("NotifyTechDone", 0f, 1f);
			}
			else mUnlockTechNotifications.Add(s);
		}
	}

	/// <summary>
	/// Show all the completed technology that the player hasn't seen yet.
	/// </summary>

	public void ShowUnlockedTechs ()
	{
		if (mUnlocked == null) return;
		bool isEmpty = (mUnlockTechNotifications == null || mUnlockTechNotifications.size == 0);

		foreach (var tech in mUnlocked)
		{
			var node = TNManager.GetPlayerData("RN/" + tech);

			if (node == null)
			{
				if (mUnlockTechNotifications == null) mUnlockTechNotifications = new List<string>();
				mUnlockTechNotifications.Add(tech, true);
			}
		}

		if (isEmpty && mUnlockTechNotifications != null && mUnlockTechNotifications.size > 0)
			InvokeRepeating("NotifyTechDone", 0f, 1f);
	}

	/// <summary>
	/// Show the technology unlocked notification.
	/// </summary>

	protected void NotifyTechDone ()
	{
		if (mUnlockTechNotifications.size == 0)
		{
			CancelInvoke("NotifyTechDone");
			return;
		}

		var win = GameWindows.instance.researchDone;
		if (win == null || UILoadingScreen.isVisible || UIWindow.current == win) return;

		// Don't display other windows while taking damage from enemies
		var controlled = ControllableEntity.mine;
		if (controlled != null && controlled.threatList != null)
		{
			foreach (var ti in controlled.threatList)
			{
				if (ti.vehicle != null && ti.vehicle.isActive && ti.vehicle.condition > 0f)
					return;
			}
		}

		var techName = mUnlockTechNotifications.Pop();
		var tech = Technology.Get(techName, false);

		// If we can't find the technology, don't display anything
		if (tech == null) return;

		if (!string.IsNullOrEmpty(tech.ac)) Game.UnlockAchievement(tech.ac);
		TNManager.SetPlayerData("RN/" + techName, TNManager.serverTime / 1000L);

		bool muted = TNManager.GetPlayerData<bool>("muteTech");

		if (!muted)
		{
			// If there are no more notifications then play the complere jingle
			if (mUnlockTechNotifications.size == 0 &&
				GameMusic.instance != null && !GameMusic.instance.isPlayingCombat)
				GameAudio.PlayQuestComplete();

			UIWindow.Show(win);

			// Notify that something has been researched
			Game.UnlockAchievement("ac2");
		}

		var rn = win.GetComponentInChildren<UIResearchNode>();

		if (rn != null)
		{
			rn.researchName = techName;
			rn.isDone = true;
			rn.SetActive(true);
			rn.Refresh(true);
		}
	}

	/// <summary>
	/// How many technologies have been unlocked.
	/// </summary>

	public int unlockedTechCount { get { return mUnlocked != null ? mUnlocked.size : 0; } }

	/// <summary>
	/// Check to see if the faction has the specified technology unlocked.
	/// </summary>

	public bool HasTech (string s)
	{
		if (string.IsNullOrEmpty(s)) return true;
		if (GameOptions.creativeMode && mine == this) return true;
		return mUnlocked != null && mUnlocked.Contains(s);
	}

	/// <summary>
	/// Whether any alliance has entails sharing of this technology.
	/// </summary>

	public bool AllyHasTech (string s)
	{
		if (mAlly.Count > 0)
		{
			List<uint> remove = null;

			foreach (uint fid in mAlly)
			{
				GameFaction fac = Get(fid);

				if (!fac)
				{
					if (remove == null) remove = new List<uint>();
					remove.Add(fid);
					continue;
				}

				if (fac.IsAlliedWith(uid) && fac.HasTech(s))
					return true;
			}

			if (remove != null)
			{
				for (int i = 0; i < remove.size; ++i)
				{
					uint fid = remove[i];
					mAlly.Remove(fid);
					Set("Alliance/" + fid, null);
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Whether a local war is active between this faction and the specified player.
	/// </summary>

	public bool HostileListContains (TNet.Player p) { return LocalWar.IsActive(this, p); }

	/// <summary>
	/// Whether a local war is active between this faction and the specified one.
	/// </summary>

	public bool HostileListContains (GameFaction other) { return LocalWar.IsActive(this, other); }

	/// <summary>
	/// Make the specified player look hostile to all outposts under this faction's control.
	/// </summary>

	static public void MakeHostile (GameFaction fac, FactionObject enemy)
	{
		if (fac != null) fac.MakeHostile(enemy);
	}

	/// <summary>
	/// Make the specified player look hostile to all outposts under this faction's control.
	/// </summary>

	static public void MakeHostile (GameFaction fac, uint enemy, Vector3D pos)
	{
		if (fac == null) return;

		var f = Get(enemy);
		if (f != null) LocalWar.Create(pos, fac, f);
	}

	/// <summary>
	/// Make the specified player look hostile to all outposts under this faction's control.
	/// </summary>

	public void MakeHostile (FactionObject target)
	{
		var fac = target.faction;

		if (fac != null)
		{
			LocalWar.Create(target.truePosition, this, fac);
		}
		else
		{
			var ce = target as ControllableEntity;
			if (ce != null) LocalWar.Create(target.truePosition, this, ce.mainPlayer);
		}
	}

	/// <summary>
	/// Cache the vehicle modification buffs here.
	/// </summary>

	[System.NonSerialized] internal List<VehicleModification> buffs = new List<VehicleModification>();

	/// <summary>
	/// Notification from another faction, indicating that this player is flagged as a hostile.
	/// </summary>

	[RFC] protected void MakeH1 (ulong accountID, float duration) { }

	// Removes the saved OnTL calls.
	[ContextMenu("Fix me")]
	[DoNotObfuscate]
	void RemoveOnTL () { tno.RemoveSavedRFC("OnTL"); }

	/// <summary>
	/// List of hostile's for this faction. First pair is entire faction, second pair is a single player.
	/// </summary>

	[RFC] protected void OnTL (List<HostileA> a, List<HostileB> b) { }

	[System.Serializable]
	public class Marker : IDataNodeSerializable
	{
		public long id;
		public Vector2D pos;
		public string text;

		/// <summary>
		/// True world space position.
		/// </summary>

		public Vector3D truePosition
		{
			get
			{
				Vector3D p = new Vector3D(pos.x, 0.0, pos.y);
				double x = p.x - FloatingOrigin.positionOffset.x;
				double z = p.z - FloatingOrigin.positionOffset.z;

				if (x * x + z * z < 200.0 * 200.0)
					p.y = ProceduralTerrain.SampleHeight(pos.x, pos.y, false);

				return p;
			}
		}

		/// <summary>
		/// Serialize this object.
		/// </summary>

		public void Serialize (BinaryWriter writer)
		{
			writer.Write(id);
			Serialization.Write(writer, pos);
			writer.Write(text);
		}

		/// <summary>
		/// Serialize this object.
		/// </summary>

		public void Deserialize (System.IO.BinaryReader reader)
		{
			id = reader.ReadInt64();
			pos = Serialization.ReadVector2D(reader);
			text = reader.ReadString();
		}

		/// <summary>
		/// Save the marker's properties to the specified data node.
		/// </summary>

		public void Serialize (DataNode node)
		{
			node.AddChild("id", id);
			node.AddChild("pos", pos);
			node.AddChild("text", text);
		}

		/// <summary>
		/// Read the marker's properties from the provided data node.
		/// </summary>

		public void Deserialize (DataNode node)
		{
			id = node.GetChild<long>("id");
			pos = node.GetChild<Vector2D>("pos");
			text = node.GetChild<string>("text");
		}

		/// <summary>
		/// Change the marker's color.
		/// </summary>

		public void SetColor (Color c)
		{
			var unchangeableName = (text.StartsWith("[") && text.Length > 8) ? text.Substring(8) : text;
			text = "[" + NGUIText.EncodeColor(c) + "]" + unchangeableName;
			GameFaction.mine.RenameMarker(id, text);
			UIWorldMap.refresh = true;
			UIRadar.Refresh();
		}

		/// <summary>
		/// Show options for this marker.
		/// </summary>

		public void ShowOptions ()
		{
			var pl = GameWindows.popupList;

			if (pl != null)
			{
				var c = Localization.Get("markerColor");

				pl.Clear();
				pl.isLocalized = false;

				if (id == 0)
				{
					pl.AddItem(Localization.Get("Delete"), "Delete", delegate ()
					{
						TNManager.SetPlayerData("death", null);
						UIWorldMap.refresh = true;
					});
				}
				else
				{
					pl.AddItem("[c][ff9aff](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(new Color(1f, 0.6f, 1f));
					});

					pl.AddItem("[c][bf80ff](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(new Color(0.75f, 0.5f, 1f, 1f));
					});

					pl.AddItem("[c][0fffff](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(Color.cyan);
					});

					pl.AddItem("[c][378026](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(new Color(0.22f, 0.5f, 0.15f));
					});

					pl.AddItem("[c][f8ff35](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(new Color(0.97f, 1f, 0.2f));
					});

					pl.AddItem("[c][ff800f](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(new Color(1f, 0.5f, 0.05f));
					});

					pl.AddItem("[c][960f0f](SQR) " + c + "[-][/c]", delegate ()
					{
						SetColor(new Color(0.59f, 0.06f, 0.06f));
					});

					pl.AddItem(Localization.Get("rename"), "Rename", delegate ()
					{
						if (this != null)
						{
							var t = (text.StartsWith("[") && text.Length > 8) ? text.Substring(8) : text;
							UIInputWindow.Show(Localization.Format("renameMarkerTitle"), Localization.Format("renameMarker"), t, OnRename, null, null, false);
						}
					});

					pl.AddItem(Localization.Get("Delete"), "Delete", delegate ()
					{
						GameFaction.mine.RemoveMarker(id);
					});
				}
				pl.Show();
			}
		}

		/// <summary>
		/// Rename the marker.
		/// </summary>

		void OnRename (string desiredName, object parameter)
		{
			string currentName = text;
			string unchangeableName = "[" + NGUIText.EncodeColor(UIRadar.markerColor) + "]";

			if (text.StartsWith("[") && text.Length > 8)
			{
				currentName = text.Substring(8);
				unchangeableName = text.Substring(0, 8);
			}

			if (desiredName == currentName) return;
			GameFaction.mine.RenameMarker(id, unchangeableName + desiredName);
		}
	}

	#region Faction markers

	/// <summary>
	/// List of all currently existing markers created by this faction.
	/// </summary>

	public List<GameFaction.Marker> markers = new List<GameFaction.Marker>();

	/// <summary>
	/// Create a new marker. Note that marker placement is not as restricted as with outposts,
	/// because these markers are for one time use -- they shouldn't clutter the map.
	/// </summary>

	public bool AddMarker (Vector3D pos, string text)
	{
		return AddMarker(new Vector2D(pos.x, pos.z), text);
	}

	/// <summary>
	/// Create a new marker. Note that marker placement is not as restricted as with outposts,
	/// because these markers are for one time use -- they shouldn't clutter the map.
	/// </summary>

	public bool AddMarker (Vector2D pos, string text)
	{
		if (markers != null)
		{
			const double cellSize = 200.0;
			double cellSize2 = cellSize * cellSize;

			for (int i = 0; i < markers.size; ++i)
			{
				var m = markers.buffer[i];
				if ((m.pos - pos).sqrMagnitude < cellSize2) return false;
			}
		}

		var mk = new Marker();
		mk.id = TNManager.serverTime;
		mk.pos = pos;

		int max = text.StartsWith("[") ? 20 + 8 : 20;
		mk.text = (text.Length < max) ? text : text.Substring(0, max);

		if (tno.isMine)
		{
			RequestAddMarker(mk);
		}
		else tno.Send("RequestAddMarker", tno.ownerID, mk);

		// "Local Friend" achievement
		Game.UnlockAchievement("ac4");
		return true;
	}

	[RFC]
	protected void RequestAddMarker (GameFaction.Marker marker)
	{
		if (markers == null) markers = new List<Marker>();
		markers.Add(marker);
		UIWorldMap.refresh = true;
		tno.Send("OnSetMarkers", Target.OthersSaved, markers);
	}

	[ContextMenu("Delete all markers")]
	internal void DeleteAllMarkers ()
	{
		if (markers != null)
		{
			markers.Clear();
			tno.Send("OnSetMarkers", Target.OthersSaved, markers);
			tno.RemoveSavedRFC("OnSetMarkers");
		}
	}

	[RFC]
	protected void OnSetMarkers (List<GameFaction.Marker> markers)
	{
		this.markers = markers;
		UIWorldMap.refresh = true;
	}

	/// <summary>
	/// Remove the specified marker.
	/// </summary>

	public void RemoveMarker (long id)
	{
		if (tno.isMine)
		{
			RequestRemoveMarker(id);
		}
		else tno.Send("RequestRemoveMarker", tno.ownerID, id);
	}

	[RFC]
	protected void RequestRemoveMarker (long id)
	{
		if (markers == null) return;

		for (int i = 0; i < markers.size; ++i)
		{
			var mk = markers.buffer[i];

			if (mk.id == id)
			{
				markers.RemoveAt(i);
				UIWorldMap.refresh = true;
				tno.Send("OnSetMarkers", Target.OthersSaved, markers);
				return;
			}
		}
	}

	/// <summary>
	/// Remove the marker closest to the specified global position.
	/// </summary>

	public bool RemoveMarker (Vector2D pos)
	{
		if (markers != null)
		{
			GameFaction.Marker closest = null;
			double mag = double.MaxValue;

			for (int i = 0; i < markers.size; ++i)
			{
				var m = markers.buffer[i];
				double sqr = (m.pos - pos).sqrMagnitude;

				if (sqr < mag)
				{
					closest = m;
					mag = sqr;
				}
			}

			if (closest != null && System.Math.Sqrt(mag) < 200.0)
			{
				RemoveMarker(closest.id);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Change the marker's name.
	/// </summary>

	public void RenameMarker (long id, string desiredName)
	{
		if (tno.isMine)
		{
			RequestRenameMarker(id, desiredName);
		}
		else tno.Send("RequestRenameMarker", tno.ownerID, id, desiredName);
	}

	/// <summary>
	/// Change the marker's name.
	/// </summary>

	[RFC]
	protected void RequestRenameMarker (long id, string desiredName)
	{
		if (markers == null) return;

		for (int i = 0; i < markers.size; ++i)
		{
			var mk = markers.buffer[i];

			if (mk.id == id)
			{
				mk.text = desiredName;
				UIWorldMap.refresh = true;
				tno.Send("OnSetMarkers", Target.OthersSaved, markers);
				break;
			}
		}
	}

	/// <summary>
	/// Whether the specified marker is still present or valid.
	/// </summary>

	public bool IsValidMarker (GameFaction.Marker marker) { return markers != null && markers.Contains(marker); }

	#endregion

	/// <summary>
	/// Show a faction creation prompt.
	/// </summary>

	static public void ShowCreatePrompt ()
	{
		if (mine == null)
		{
			UIInputWindow.Show(Localization.Format("CreateFaction"),
				Localization.Format("FacInvite13"), "", OnCreateCallback, null, null, false);
		}
	}

	static void OnCreateCallback (string desiredName, object parameter)
	{
		if (mine != null) return;

		if (string.IsNullOrEmpty(desiredName) || desiredName.Length < 2)
		{
			UIStatusBar.ShowError(Localization.Format("FacInvite15", GameTools.HighlightText(desiredName)), 5f);
			return;
		}

		var existing = Find(desiredName);

		if (existing != null)
		{
			UIDialogWindow.Show(Localization.Format("CreateFaction"), Localization.Get("FacInvite5"), null);
		}
		else if (Create(desiredName))
		{
			UIStatusBar.Show(Localization.Format("FacInvite14", GameTools.HighlightText(desiredName)), 5f);
		}
		else UIStatusBar.ShowError(Localization.Format("FacInvite15", GameTools.HighlightText(desiredName)), 5f);
	}

	public enum Reaction { Allied, Neutral, Hostile, Friendly = Allied, Enemy = Hostile }
	public delegate void OnFactionChange (GameFaction fac, DataNode data);
}

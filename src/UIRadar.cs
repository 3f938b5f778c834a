using UnityEngine;
using TNet;

/// <summary>
/// The HUD's radar: the contacts around the player's entity -- what the radars on the player's side see, the faction's markers
/// and the other players -- drawn as blips around its centre, with a target marker over the selected one.
/// </summary>

public class UIRadar : MonoBehaviour
{
	/// <summary>
	/// One contact on the radar: an object, a faction marker, a player or a selected target.
	/// </summary>

	public class Entry
	{
		public FactionObject obj;
		public GameFaction.Marker marker;
		public Player player;
		public Transform target;
		public GameFaction.Reaction reaction = GameFaction.Reaction.Neutral;
		public UISprite blip;

		/// <summary>
		/// Where the contact truly is.
		/// </summary>

		public Vector3D truePosition
		{
			get
			{
				if (obj != null) return obj.truePosition;
				if (marker != null) return marker.truePosition;
				if (player != null) return player.Get<Vector3D>("pos");
				if (target != null) return FloatingOrigin.positionOffset + target.position;
				return Vector3D.zero;
			}
		}

		/// <summary>
		/// Whether what the contact shows still exists.
		/// </summary>

		public bool isValid
		{
			get
			{
				if (obj != null) return !obj.isDestroyed;
				if (marker != null) { GameFaction fac = GameFaction.mine; return fac != null && fac.IsValidMarker(marker); }
				if (player != null) return TNManager.GetPlayer(player.id) == player;
				return target != null;
			}
		}
	}

	/// <summary>
	/// Faction marker the player selected, if any.
	/// </summary>

	[System.NonSerialized] static public GameFaction.Marker selectedMarker;

	/// <summary>
	/// Player the player selected, if any.
	/// </summary>

	[System.NonSerialized] static public Player selectedPlayer;

	/// <summary>
	/// Object the player selected on the map, if any.
	/// </summary>

	[System.NonSerialized] static public Transform selectedTarget;

	/// <summary>
	/// Colour of faction markers that have none of their own.
	/// </summary>

	static public Color markerColor = new Color(1f, 0.8f, 0.2f);

	[Tooltip("Blip drawn for each contact")]
	public UISprite blipPrefab;

	[Tooltip("Marker shown on the HUD over the selected contact")]
	public UITargetMarker targetMarkerPrefab;

	[Tooltip("Distance from the player's entity shown at the edge of the radar, in world units")]
	public float range = 150f;

	[Tooltip("Radius of the radar on the screen, in pixels")]
	public float radius = 100f;

	public Color hostileColor = Color.red;
	public Color alliedColor = Color.green;
	public Color neutralColor = Color.white;
	public Color playerColor = Color.cyan;

	/// <summary>
	/// The radar's contacts.
	/// </summary>

	[System.NonSerialized] public List<Entry> entries = new List<Entry>();

	[System.NonSerialized] static bool mRefresh = true;
	[System.NonSerialized] float mNextRefresh = 0f;
	[System.NonSerialized] UITargetMarker mMarker;
	[System.NonSerialized] Entry mSelected;

	/// <summary>
	/// Gather the contacts again on the next update.
	/// </summary>

	static public void Refresh () { mRefresh = true; }

	void Update ()
	{
		ControllableEntity mine = ControllableEntity.mine;

		if (mRefresh || mNextRefresh < Time.time)
		{
			mRefresh = false;
			mNextRefresh = Time.time + 0.5f;
			Gather(mine);
		}

		Vector3D center = (mine != null) ? mine.truePosition : FloatingOrigin.truePosition;

		for (int i = 0; i < entries.size; ++i)
		{
			Entry e = entries.buffer[i];
			if (e.blip == null) continue;
			Vector3D d = e.truePosition - center;
			Vector3 pos = new Vector3((float)d.x, (float)d.z, 0f) * (radius / range);
			if (pos.magnitude > radius) pos = pos.normalized * radius;
			e.blip.transform.localPosition = pos;
		}
	}

	/// <summary>
	/// Gather the contacts: what the radars of the player's side see, the faction's markers, the other players and the selected target.
	/// </summary>

	void Gather (ControllableEntity mine)
	{
		for (int i = 0; i < entries.size; ++i) if (entries.buffer[i].blip != null) Destroy(entries.buffer[i].blip.gameObject);
		entries.Clear();
		mSelected = null;

		for (int i = 0; i < Radar.list.size; ++i)
		{
			Radar r = Radar.list.buffer[i];
			FactionObject fo = r.fo;
			if (fo == null || (fo != mine && fo.reactionToPlayer != GameFaction.Reaction.Allied)) continue;
			Add(r.hostileList, GameFaction.Reaction.Hostile);
			Add(r.alliedList, GameFaction.Reaction.Allied);
			Add(r.neutralList, GameFaction.Reaction.Neutral);
		}

		GameFaction fac = GameFaction.mine;

		if (fac != null && fac.markers != null)
		{
			for (int i = 0; i < fac.markers.size; ++i)
			{
				Entry e = AddEntry(GameFaction.Reaction.Allied);
				e.marker = fac.markers.buffer[i];
				if (selectedMarker != null && e.marker.id == selectedMarker.id) mSelected = e;
			}
		}

		List<Player> players = TNManager.players;

		for (int i = 0; i < players.size; ++i)
		{
			Player p = players.buffer[i];
			if (p == TNManager.player || p.Get<object>("pos") == null) continue;
			Entry e = AddEntry(GameFaction.GetReaction(p));
			e.player = p;
			if (p == selectedPlayer) mSelected = e;
		}

		if (selectedTarget != null)
		{
			Entry e = AddEntry(GameFaction.Reaction.Neutral);
			e.target = selectedTarget;
			mSelected = e;
		}

		for (int i = 0; i < entries.size; ++i) CreateBlip(entries.buffer[i]);
		ShowMarker();
	}

	void Add (List<FactionObject> list, GameFaction.Reaction reaction)
	{
		if (list == null) return;

		for (int i = 0; i < list.size; ++i)
		{
			FactionObject fo = list.buffer[i];
			bool known = false;
			for (int b = 0; b < entries.size && !known; ++b) known = (entries.buffer[b].obj == fo);
			if (known) continue;

			Entry e = AddEntry(reaction);
			e.obj = fo;
		}
	}

	Entry AddEntry (GameFaction.Reaction reaction)
	{
		Entry e = new Entry();
		e.reaction = reaction;
		entries.Add(e);
		return e;
	}

	void CreateBlip (Entry e)
	{
		if (blipPrefab == null) return;
		e.blip = NGUITools.AddChild(gameObject, blipPrefab.gameObject).GetComponent<UISprite>();

		if (e.player != null) e.blip.color = playerColor;
		else if (e.marker != null) e.blip.color = markerColor;
		else if (e.reaction == GameFaction.Reaction.Hostile) e.blip.color = hostileColor;
		else if (e.reaction == GameFaction.Reaction.Allied) e.blip.color = alliedColor;
		else e.blip.color = neutralColor;
	}

	/// <summary>
	/// Show the target marker over the selected contact (none if nothing is selected).
	/// </summary>

	void ShowMarker ()
	{
		if (mSelected == null || !mSelected.isValid)
		{
			if (mMarker != null) Destroy(mMarker.gameObject);
			mMarker = null;
			return;
		}

		if (mMarker == null && targetMarkerPrefab != null)
		{
			Transform parent = (transform.parent != null) ? transform.parent : transform;
			mMarker = NGUITools.AddChild(parent.gameObject, targetMarkerPrefab.gameObject).GetComponent<UITargetMarker>();
		}

		if (mMarker != null)
		{
			mMarker.targetEntry = mSelected;
			mMarker.targetObject = mSelected.obj;
		}
	}
}

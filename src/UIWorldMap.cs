using UnityEngine;
using TNet;

/// <summary>
/// Map of the game world. Currently used by the Radar.
/// </summary>

public partial class UIWorldMap : MonoBehaviour
{
	/// <summary>
	/// The map image; its uvRect shows the zoom window and its size sets the texture resolution
	/// requested.
	/// </summary>
	public UITexture texture;
	public UISpriteCollection collection;
	public UIRect positionSprite;
	public UILabel infoLabel;
	public UILabel footnoteLabel;
	public UIAtlas atlas;
	public GameObject btnLeaveInst;
	public string outpostSprite;
	public string ownedOutpostSprite;
	public string markerSprite;
	public string playerSprite;
	public GameObject markerListPrefab;
	public UIGrid grid;
	public UIRect selectedSprite;
	public UIInput filterInput;
	public UIButton filterType;
	/// <summary>
	/// Maximum number of list lines built. Markers beyond this still appear on the map but get no
	/// list line.
	/// </summary>
	public int maxLines = 34;

	[System.NonSerialized] protected bool mHover;
	/// <summary>
	/// Centre of the visible zoom window in normalized 0..1 map space. OnMapChanged keeps it far
	/// enough from the edges for the window to stay inside the map.
	/// </summary>
	[System.NonSerialized] protected Vector2 mCenter = new Vector2(0.5f, 0.5f);
	/// <summary>
	/// Size of the visible window as a fraction of the whole map. OnScroll keeps each axis between
	/// 0.25 (4x zoom) and 1 (whole map).
	/// </summary>
	[System.NonSerialized] protected Vector2 mSize = new Vector2(1f, 1f);
	[System.NonSerialized] protected UICamera mCam;
	/// <summary>
	/// Rebuilt whenever the refresh flag is handled. GetSelection and OnMapChanged only search this
	/// list, so an entry that isn't here can't be selected or listed.
	/// </summary>
	[System.NonSerialized] protected List<MapMarker> mMarkers = new List<MapMarker>();
	/// <summary>
	/// Pool of list lines reused across rebuilds. Lines are hidden rather than destroyed, so this
	/// list only grows, up to maxLines.
	/// </summary>
	[System.NonSerialized] protected List<UIMapMarkerListLine> mLines = new List<UIMapMarkerListLine>();
	[System.NonSerialized] protected bool mLoading = true;
	/// <summary>
	/// Normalized map position of the last right-click, captured before the popup opens. SetMarker
	/// uses it later, after the cursor may have moved.
	/// </summary>
	[System.NonSerialized] protected Vector2 mClickPosition = Vector2.zero;

	[System.NonSerialized] protected FactionOutpost mHoverOutpost;
	[System.NonSerialized] protected GameFaction.Marker mHoverMarker;
	[System.NonSerialized] protected Player mHoverPlayer;

	/// <summary>
	/// Map markers.
	/// </summary>

	public class MapMarker
	{
		public UISprite sprite;
		public Vector3D pos;
		public Transform target;
		public FactionObject obj;
		public GameFaction.Marker marker;
		public Player player;
		public UIMapMarkerListLine line;
		public string text;
		public Color32 color;
	}

	/// <summary>
	/// Static, so setting it from anywhere makes every open map rebuild its markers on the next
	/// Update.
	/// </summary>
	[System.NonSerialized] static public bool refresh = true;

	/// <summary>
	/// Filter flags by index: 0 = players, 1 = outposts that aren't markets, 2 = markets, 3 =
	/// faction markers and the death marker. The "Filter0".."Filter3" labels follow the same order.
	/// </summary>
	[System.NonSerialized] protected bool[] mFilter = new bool[] { true, true, true, true };

	static System.Comparison<Transform> wo;
	/// <summary>
	/// Sorts the list lines alphabetically by their text. Every grid child must have a
	/// UIMapMarkerListLine, or this call fails.
	/// </summary>
	static int OnListSort (Transform a, Transform b)
	{
		var c = a.GetComponent<UIMapMarkerListLine>();
		var d = b.GetComponent<UIMapMarkerListLine>();
		return c.text.CompareTo(d.text);
	}

	/// <summary>
	/// Ask the user before exiting an instance to avoid accidental clicks on the button.
	/// </summary>

	public void LeaveInstance ()
	{
		// Instance ID 0 means the open world, where there is nothing to leave.
		if (WorldGenerator.instanceID == 0) return;

		// A finished instance is left right away. Only an unfinished one asks for confirmation.
		if (!WorldGenerator.instanceIsFinished)
		{
			UIDialogWindow.Show(Localization.Get("LeaveInst"), Localization.Get("LeaveConf"), LeaveNow, null);
		}
		else LeaveNow();
	}

	/// <summary>
	/// Leave the current instance.
	/// </summary>

	void LeaveNow ()
	{
		// The button is hidden at once so it can't be clicked twice. The next rebuild shows it
		// again only while instanceID is non-zero.
		btnLeaveInst.SetActive(false);
		WorldGenerator.LeaveInstance();
	}

	/// <summary>
	/// Convert the relative position under mouse to the position within the terrain.
	/// </summary>

	protected Vector2 relativePositionUnderMouse
	{
		get
		{
			Vector2 point = UICamera.lastEventPosition;
			Camera cam = NGUITools.FindCameraForLayer(texture.gameObject.layer);
			point = cam.ScreenToWorldPoint(point);
			// Now in the texture's local space, which the texture's corners are measured in.
			point = texture.transform.InverseTransformPoint(point);

			Vector3[] corners = texture.localCorners;

			point.x -= corners[0].x;
			point.y -= corners[0].y;

			// Corners 0 and 2 are the bottom-left and top-right corners, so after this step the
			// point runs from 0 to 1 across the widget.
			point.x /= (corners[2].x - corners[0].x);
			point.y /= (corners[2].y - corners[0].y);
			point.x = Mathf.Clamp01(point.x);
			point.y = Mathf.Clamp01(point.y);

			// Maps the widget-relative point into the current zoom window. Example: with the
			// centre at 0.5 and size 0.5 the window is 0.25..0.75, so the widget's left edge gives
			// 0.25 and its middle gives 0.5.
			Rect r = new Rect(mCenter.x - mSize.x * 0.5f, mCenter.y - mSize.y * 0.5f, mSize.x, mSize.y);
			point.x = Mathf.Lerp(r.xMin, r.xMax, point.x);
			point.y = Mathf.Lerp(r.yMin, r.yMax, point.y);
			return point;
		}
	}

	/// <summary>
	/// Update the marker's position.
	/// </summary>

	bool UpdatePosition (object obj, UIRect sprite, Vector3D worldPos,
		Vector2 worldSize, Vector2 zoomCenter, Vector2 zoomSize, int texWidth, int texHeight)
	{
		Vector2 localPos;
		// Uses the mCenter and mSize fields rather than the zoomCenter and zoomSize parameters.
		bool isVisible = CalculatePosition(out localPos,
			worldPos, worldSize, mCenter, mSize, texWidth, texHeight);

		// Sprites that stand alone are moved directly. Entries drawn through the sprite collection
		// are looked up by their object.
		if (sprite != null)
		{
			sprite.cachedTransform.localPosition = localPos;
			sprite.enabled = isVisible;
		}
		else if (collection != null && obj != null)
		{
			collection.SetPosition(obj, localPos, isVisible);
		}
		return isVisible;
	}

	/// <summary>
	/// Position on the map texture (relative to its center) of the world position, given the part of the map in view
	/// (its center and size as fractions of the whole map). Returns whether the position is within view.
	/// </summary>

	static bool CalculatePosition (out Vector2 localPos, Vector3D worldPos, Vector2 worldSize, Vector2 center, Vector2 size, int texWidth, int texHeight)
	{
		double x = (worldPos.x / worldSize.x + 0.5 - center.x) / size.x;
		double y = (worldPos.z / worldSize.y + 0.5 - center.y) / size.y;
		localPos = new Vector2((float)(x * texWidth), (float)(y * texHeight));
		return x >= -0.5 && x <= 0.5 && y >= -0.5 && y <= 0.5;
	}

	/// <summary>
	/// Register the relevant events and set the map to a default position.
	/// </summary>

	protected void Start ()
	{
		WorldGenerator world = WorldGenerator.instance;

		// The info label shows until the low-res texture arrives. The texture stays hidden until
		// then.
		mLoading = true;
		infoLabel.enabled = true;
		infoLabel.alpha = 1f;
		texture.enabled = false;
		texture.alpha = 0f;

		// The list order comes from OnListSort, which sorts by text.
		grid.sorting = UIGrid.Sorting.Custom;
		grid.onCustomSort = OnListSort;

		if (selectedSprite != null)
			selectedSprite.enabled = false;

		if (world != null)
		{
			// Requests a quick low-res pass first so the map appears soon. The callback then asks
			// for a version at four times the size.
			world.GetTexture(texture.width, texture.height,
				delegate (Texture2D tex)
			{
				// Low-res version of the texture
				mLoading = false;
				infoLabel.enabled = false;
				infoLabel.alpha = 0f;
				texture.enabled = true;
				texture.alpha = 1f;
				texture.mainTexture = tex;

				// Higher-res version of the same texture
				LoadHiResTex();
			}, true, 4);
		}

		// Dragging and scrolling is handled by the map itself
		UIEventListener textureListener = UIEventListener.Get(texture.gameObject);
		// mHover lets Update show cursor coordinates only while the pointer is over the map.
		textureListener.onHover = delegate (GameObject go, bool isOver) { mHover = isOver; };
		textureListener.onScroll = OnScroll;
		textureListener.onDrag = OnDrag;
		textureListener.onClick = OnClick;

		EventDelegate.Add(filterType.onClick, OnFilterTypeClicked);
		EventDelegate.Add(filterInput.onChange, OnFilterChanged);

		// Leave instance button (used to avoid being "stuck" in instances)
		if (btnLeaveInst != null)
		{
			EventDelegate.Set(btnLeaveInst.GetComponent<UIButton>().onClick, LeaveInstance);
			btnLeaveInst.SetActive(false);
		}

		if (collection != null)
		{
			// Falls back to this window's atlas, because the AddMarker overloads look sprites up
			// in collection.atlas.
			if (collection.atlas == null) collection.atlas = atlas;
			collection.onHover = OnHoverCB;
			collection.onClick = OnClickCB;
			collection.onTooltip = OnTooltipCB;

			// Set up the relevant drag & scroll listeners
			var ev = UIEventListener.Get(collection.gameObject);
			// The collection sits above the texture, so it must forward drags and scrolls too, or
			// the map couldn't be panned or zoomed over a sprite.
			ev.onDrag = OnDrag;
			ev.onScroll = OnScroll;
		}
	}

	/// <summary>
	/// Sprite hover event.
	/// </summary>

	void OnHoverCB (object obj, bool isOver)
	{
		// All three are cleared first so that at most one hover kind is set, which the footnote in
		// Update relies on.
		mHoverPlayer = null;
		mHoverOutpost = null;
		mHoverMarker = null;

		if (isOver)
		{
			// Restarts the tooltip delay for each newly hovered entry.
			UICamera.ResetTooltip(0.5f);

			MapMarker mm = obj as MapMarker;

			if (mm != null)
			{
				if (mm.player != null)
				{
					mHoverPlayer = mm.player;
				}
				else
				{
					// Players take precedence over outposts, and outposts over faction markers.
					FactionOutpost o = mm.obj as FactionOutpost;

					if (o != null)
					{
						mHoverOutpost = o;
					}
					else if (mm.marker != null)
					{
						mHoverMarker = mm.marker;
					}
				}
			}
		}
		else UICamera.HideTooltip();
	}

	/// <summary>
	/// Sprite click event.
	/// </summary>

	void OnClickCB (object obj)
	{
		MapMarker marker = obj as MapMarker;
		if (marker == null) return;

		Player pl = marker.player;

		// Left-click enables selection
		if (UICamera.currentTouchID == -1)
		{
			Select(marker);
		}
		else if (UICamera.currentTouchID == -2)
		{
			// Right-click shows the context menu
			UIPopupList popup = GameWindows.popupList;
			FactionOutpost fo = marker.obj as FactionOutpost;

			if (pl != null)
			{
				// Only friendly players, or any player in creative mode, offer a "go to" entry.
				if (GameOptions.creativeMode || GameFaction.GetReaction(pl) == GameFaction.Reaction.Friendly)
				{
					if (popup != null)
					{
						popup.isLocalized = false;
						popup.Clear();
						popup.AddItem(Localization.Get("goto"), delegate ()
						{
							// The position is read when the item is picked, not when the menu
							// opens, so it follows the player's latest position.
							var pos = pl.Get<Vector3D>("pos");

							if (GameOptions.creativeMode)
							{
								TNManager.client.Validate("creative", true);
								MyPlayer.GoToIgnoreCD(pos, true);
							}
							else MyPlayer.GoTo(pos, pl.name);
						});
						popup.Show();
					}
				}
			}
			else if (fo != null)
			{
				if (popup != null)
				{
					popup.isLocalized = false;
					popup.Clear();
					popup.AddItem(Localization.Get("goto"), delegate ()
					{
						// Access is checked when the item is picked, so a reaction change while
						// the menu is open still applies.
						if (fo.isPublic || (fo.reactionToPlayer == GameFaction.Reaction.Friendly) || GameOptions.creativeMode)
						{
							if (GameOptions.creativeMode)
							{
								TNManager.client.Validate("creative", true);
								MyPlayer.GoToIgnoreCD(fo.pos, true);
							}
							else MyPlayer.GoTo(fo.pos, fo.localizedName);
						}
						else UIStatusBar.ShowLocalizedError("mustAlly");
					});

					// Abandoning is offered only for outposts the player can manage and that don't
					// have the "tl" flag set.
					if (fo.canBeManagedByPlayer && !fo.Get<bool>("tl"))
					{
						popup.AddItem(Localization.Get("Abandon"), fo.Abandon);
					}
					popup.Show();
				}
			}
			else if (marker.marker != null)
			{
				marker.marker.ShowOptions();
			}
		}
	}

	/// <summary>
	/// Sprite tooltip event.
	/// </summary>

	void OnTooltipCB (object obj, bool show)
	{
		if (show)
		{
			MapMarker marker = obj as MapMarker;
			if (marker != null)
			{
				FactionOutpost fo = marker.obj as FactionOutpost;

				// Only friendly outposts show their own tooltip. Every other case falls through to
				// hiding the tooltip.
				if (fo != null && fo.reactionToPlayer == GameFaction.Reaction.Friendly)
				{
					fo.OnTooltip(show);
					return;
				}
			}
		}

		// Any other tooltip should be removed
		UITooltip.Hide();
	}

	/// <summary>
	/// Refresh the map on enable.
	/// </summary>

	void OnEnable()
	{
		// With the "tl" player flag set the map refuses to open and closes at once.
		if (TNManager.GetPlayerData<bool>("tl"))
		{
			UIWindow.Close();
			return;
		}
		else refresh = true;
	}

	/// <summary>
	/// Clear our texture when the map closes.
	/// </summary>

	void OnDisable()
	{
		// Markers that own a sprite destroy its GameObject here. Markers drawn by the collection
		// are removed by collection.Clear below.
		for (int i = 0; i < mMarkers.size; ++i)
		{
			var mm = mMarkers.buffer[i];
			if (mm.sprite != null) NGUITools.Destroy(mm.sprite.gameObject);
		}

		// Destroy all sprites
		if (collection != null)
			collection.Clear();

		mMarkers.Clear();
	}

	/// <summary>
	/// Higher-res version of the texture.
	/// </summary>

	protected void LoadHiResTex()
	{
		WorldGenerator world = WorldGenerator.instance;

		// Four times the widget size, so zooming in up to 4x (the smallest mSize is 0.25) doesn't
		// show blur.
		world.GetTexture(texture.width * 4, texture.height * 4, delegate (Texture2D tex)
		{
			texture.mainTexture = tex;
		}, true, 2);
	}

	/// <summary>
	/// Update the position marker.
	/// </summary>

	protected void Update ()
	{
		WorldGenerator world = WorldGenerator.instance;
		if (world == null) return;

		if (!mLoading)
		{
			// Fade in and out the map texture
			if (!texture.enabled)
			{
				texture.enabled = true;
				texture.alpha = 0f;
				TweenAlpha.Begin(texture.gameObject, 0.5f, 1f);
				TweenAlpha.Begin(infoLabel.gameObject, 0.5f, 0f).SetOnFinished(delegate ()
				{
					infoLabel.enabled = false;
				});
			}

			if (positionSprite != null)
			{
				UIWidget wd = positionSprite as UIWidget;

				if (wd != null)
				{
					float f = Time.time;

					// Blinky blinky for the player's dot
					Color c = new Color(
						Mathf.Sin(f * 4f) * 0.5f + 0.5f,
						Mathf.Sin(f * 6f) * 0.5f + 0.5f,
						Mathf.Sin(f * 8f) * 0.5f + 0.5f);

					wd.color = c;
				}
				UpdatePositionMarker();
			}

			if (selectedSprite != null)
			{
				MapMarker mm = GetSelection();

				// Keep the highlighted list line in sync with the selection
				if (mLastSelection != mm)
				{
					if (mLastSelection != null && mLastSelection.line) mLastSelection.line.selected = false;
					mLastSelection = mm;
					if (mLastSelection != null && mLastSelection.line) mLastSelection.line.selected = true;
				}

				if (mm != null)
				{
					WorldTerrain terrain = WorldGenerator.configuration;
					UpdatePosition(null, selectedSprite, mm.pos,
						terrain.size, mCenter, mSize, texture.width, texture.height);
				}
				else selectedSprite.enabled = false;
			}

			// If this flag is set, we need to regenerate the entire list
			if (refresh)
			{
				refresh = false;

				// Clear the current markers
				for (int i = 0; i < mMarkers.size; ++i)
				{
					var mm = mMarkers.buffer[i];
					if (mm.sprite != null) NGUITools.Destroy(mm.sprite.gameObject);
				}

				// Destroy all sprites
				if (collection != null)
					collection.Clear();

				mMarkers.Clear();

				// To get the filtering to actually work while typing, I had to make it
				// do searches while typing, but not to do it every frame... hence the filter logic.
				string lowerInput = filterInput.value.ToLower();
				// Matching below uses OrdinalIgnoreCase, so lowering the input only changes the
				// comparison with the empty string.
				bool hasFilter = (lowerInput != string.Empty);

				GameObject go = texture.gameObject;
				int instanceID = WorldGenerator.instanceID;

				// Outposts first
				for (int i = 0; i < FactionOutpost.list.size; ++i)
				{
					var fo = FactionOutpost.list.buffer[i];

					// Outposts in the channel of the current instance are left out.
					if (fo.tno.channelID == instanceID) continue;

					// Check the filter first
					if (fo.isMarket) { if (!mFilter[2]) continue; }
					else if (!mFilter[1]) continue;
				
					if (fo.isVisibleToPlayer)
					{
						if (hasFilter && fo.name.IndexOf(lowerInput, System.StringComparison.OrdinalIgnoreCase) < 0)
							continue;

						AddMarker(go, fo);
					}
				}

				// Then markers
				GameFaction fact = GameFaction.mine;

				// The death marker is added inside this block, so it only appears when the player
				// has a faction and filter 3 is on.
				if (fact != null && mFilter[3])
				{
					if (fact.markers != null)
					{
						for (int i = 0; i < fact.markers.size; ++i)
						{
							var marker = fact.markers.buffer[i];
							if (hasFilter)
							{
								if (marker.text.IndexOf(lowerInput, System.StringComparison.OrdinalIgnoreCase) < 0)
									continue;
							}
							AddMarker(go, marker);
						}
					}

					// Append player death position marker
					DataNode deathDN = TNManager.GetPlayerData("death");
					if (deathDN != null)
					{
						Vector3D deathPos = deathDN.Get<Vector3D>();
						GameFaction.Marker marker = new GameFaction.Marker();
						// This text has no 8-character color prefix, so it is drawn in the default
						// marker color and shown as-is.
						marker.text = "[ff0000](SK)";
						marker.pos.x = deathPos.x;
						// Marker positions are 2D (x, z), so the world z goes into pos.y.
						marker.pos.y = deathPos.z; // [z-up] always z-up
						AddMarker(go, marker);
					}
				}

				// Then players
				bool isAdmin = TNManager.isAdmin;
				List<Player> mPlayerList = TNManager.GetPlayers(int.MaxValue);

				if (mFilter[0])
				{
					foreach (Player pl in mPlayerList)
					{
						// Non-admins see only players whose faction is friendly to theirs. Players
						// without a faction are never listed for them.
						if (!isAdmin)
						{
							if (fact == null) continue;

							GameFaction f = GameFaction.Find(pl);

							if (f == null || GameFaction.GetReaction(f, fact) != GameFaction.Reaction.Friendly)
								continue;
						}

						if (hasFilter && pl.name.IndexOf(lowerInput, System.StringComparison.OrdinalIgnoreCase) < 0)
							continue;

						AddMarker(go, pl);
					}
				}
				grid.Reposition();

				// End of list update
				OnMapChanged();

				if (btnLeaveInst != null)
				{
					btnLeaveInst.SetActive(WorldGenerator.instanceID != 0);
				}
			}
		}

		// Some human-readable info on the map update
		if (footnoteLabel != null && footnoteLabel.gameObject.activeInHierarchy)
		{
			// Only one of the hover fields is set (see OnHoverCB), so this order decides nothing
			// beyond which text is built.
			if (mHoverOutpost)
			{
				var reaction = mHoverOutpost.reactionToPlayer;

				Color uc = UIGameChat.GetReactionColor(
					reaction, footnoteLabel.color, mHoverOutpost.faction == GameFaction.mine);

				System.Text.StringBuilder ss = new System.Text.StringBuilder();
				ss.Append(mHoverOutpost.localizedName);
				ss.Append(" - ");
				ss.Append(NGUIText.EncodeColor(mHoverOutpost.factionName, uc));
				ss.Append(":  ");
				ss.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverOutpost.pos.x).ToString("N0")));
				ss.Append("  ");
				ss.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverOutpost.pos.z).ToString("N0")));

				if (mHoverOutpost.isRestricted)
				{
					ss.Append(" - ");

					if (reaction == GameFaction.Reaction.Hostile)
					{
						ss.Append(NGUIText.EncodeColor(Localization.Get("RestrictedRegion"), Color.red));
					}
					else ss.Append(Localization.Get("RestrictedRegion"));
				}

				footnoteLabel.text = ss.ToString();
			}
			else if (mHoverMarker != null)
			{
				System.Text.StringBuilder ss = new System.Text.StringBuilder();
				ss.Append(NGUIText.EncodeColor("[" + Localization.Get("Marker") + "] ", Color.white));

				// An 8-character "[rrggbb]" color prefix is dropped from the title. Shorter text,
				// or text not starting with "[", is shown whole.
				string markerTitle = mHoverMarker.text.StartsWith("[") && mHoverMarker.text.Length > 8 ?
					mHoverMarker.text.Substring(8) : mHoverMarker.text;
				ss.Append(markerTitle);
				ss.Append(":  ");
				ss.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverMarker.pos.x).ToString("N0")));
				ss.Append("  ");
				ss.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverMarker.pos.y).ToString("N0")));

				footnoteLabel.text = ss.ToString();
			}
			else if (mHoverPlayer != null)
			{
				System.Text.StringBuilder ss = new System.Text.StringBuilder();
				ss.Append(Localization.Get("mapPlayer"));
				ss.Append(" ");
				ss.Append(mHoverPlayer.name);

				var so = mHoverPlayer.Get<Vector3D>("pos");
				ss.Append(":  ");
				ss.Append(GameTools.HighlightText(Game.UnitsToMeters(so.x).ToString("N0")));
				ss.Append("  ");
				ss.Append(GameTools.HighlightText(Game.UnitsToMeters(so.z).ToString("N0")));
				footnoteLabel.text = ss.ToString();
			}
			else if (mHover)
			{
				if (mCam == null)
					mCam = UICamera.FindCameraForLayer(gameObject.layer);
				// Without a camera nothing further runs this frame, including the footnote update.
				if (mCam == null) return;

				// Determine the relative position and convert it to world coordinates
				Vector2 pos = relativePositionUnderMouse;
				// Normalized 0..1 becomes -0.5..0.5 because the world is centred on the origin.
				// Example: 0.75 on a 2000-unit map gives 250 units.
				pos.x = pos.x - 0.5f;
				pos.y = pos.y - 0.5f;

				pos.x *= world.mapSize.x;
				pos.y *= world.mapSize.y;

				// Cursor world coordinates
				string text = Localization.Format("CursorPos",
					GameTools.HighlightText(Game.UnitsToMeters(pos.x).ToString("N0")),
					GameTools.HighlightText(Game.UnitsToMeters(pos.y).ToString("N0")));

				BiomeContributions bc;
				float strength, dens, tmp, off, nav;
				WorldGenerator.instance.SampleLocalHeight(pos.x, pos.y,
					out strength, out dens, out nav, out tmp, out off, out bc);

				// Flat surface for one tile
				if (strength > 0f)
				{
					var terrb = bc.GetMostSignificant().biome;
					if (terrb != null) text = text + " - " + terrb.name;
				}

				// Update the footnote text
				footnoteLabel.text = text;
			}
			else
			{
				// In the open world the floating origin gives the true position. Inside an
				// instance the stored player position is used instead.
				Vector3D origin = (WorldGenerator.instanceID == 0 ?
					FloatingOrigin.truePosition : TNManager.GetPlayerData<Vector3D>("pos"));

				// Current player position
				footnoteLabel.text = Localization.Format("CurrentPos",
					GameTools.HighlightText(Game.UnitsToMeters(origin.x).ToString("N0")),
					GameTools.HighlightText(Game.UnitsToMeters(origin.z).ToString("N0")));
			}
		}
	}

	/// <summary>
	/// Retrieve the currently selected marker, if any.
	/// </summary>

	protected MapMarker GetSelection ()
	{
		// Lookup order: faction marker, then player, then radar target. The first match wins.
		var m = UIRadar.selectedMarker;

		if (m != null)
		{
			for (int i = 0; i < mMarkers.size; ++i)
			{
				var mm = mMarkers.buffer[i];
				// Matching by id as well lets a marker still match after the list is rebuilt with
				// new marker objects.
				if (mm.marker == m || (mm.marker != null && mm.marker.id == m.id)) return mm;
			}
		}

		var p = UIRadar.selectedPlayer;

		if (p != null)
		{
			for (int i = 0; i < mMarkers.size; ++i)
			{
				var mm = mMarkers.buffer[i];
				if (mm.player == p) return mm;
			}
		}

		var trg = UIRadar.selectedTarget;

		if (trg != null)
		{
			for (int i = 0; i < mMarkers.size; ++i)
			{
				var mm = mMarkers.buffer[i];
				if (mm.target == trg) return mm;
			}
		}
		return null;
	}

	[System.NonSerialized] protected MapMarker mLastSelection;

	/// <summary>
	/// Select a new or the currently marker.
	/// </summary>

	protected void Select (MapMarker marker)
	{
		// Deselect the currently selected marker
		MapMarker mm = GetSelection();

		// Clicking the current selection clears it.
		if (mm != null && mm == marker)
		{
			UIRadar.selectedMarker = null;
			if (mm.player != null && UIRadar.selectedPlayer == mm.player) UIRadar.selectedPlayer = null;
			if (mm.target != null && UIRadar.selectedTarget == mm.target) UIRadar.selectedTarget = null;
			if (mm.line) mm.line.selected = false;
			mm = null;
		}
		else
		{
			// Highlight the marker
			if (marker.marker != null)
			{
				// Selecting the same marker by id toggles it off. Any other id replaces it.
				if (UIRadar.selectedMarker != null)
				{
					if (UIRadar.selectedMarker.id == marker.marker.id)
					{
						UIRadar.selectedMarker = null;
					}
					else UIRadar.selectedMarker = marker.marker;
				}
				else UIRadar.selectedMarker = marker.marker;
			}
			else if (marker.player != null)
			{
				if (UIRadar.selectedPlayer == marker.player)
				{
					UIRadar.selectedPlayer = null;
				}
				else UIRadar.selectedPlayer = marker.player;
			}
			else if (marker.target != null)
			{
				if (UIRadar.selectedTarget == marker.target)
				{
					UIRadar.selectedTarget = null;
				}
				else UIRadar.selectedTarget = marker.target;
			}

			// Deselect the current line
			if (mm != null && mm.line) mm.line.selected = false;

			// Select the new line
			if (marker != null && marker.line) marker.line.selected = true;
		}
		// Recorded so the sync check in Update doesn't flip the line highlight again on the next
		// frame.
		mLastSelection = marker;
	}

	/// <summary>
	/// Add an outpost to the map.
	/// </summary>

	protected void AddMarker (GameObject go, FactionOutpost fo)
	{
		// Automatically determine the color of the outpost dot
		string spriteName = fo.wasFoundedByMe ? ownedOutpostSprite : outpostSprite;

		// Outposts of the player's own faction get their own color, passed in by the last
		// argument.
		Color32 fgc = UIGameChat.GetReactionColor(
			fo.reactionToPlayer, Color.white, fo.faction == GameFaction.mine);

		UISpriteData sd = collection.atlas.GetSprite(spriteName);
		// A missing sprite skips the outpost before it is added to mMarkers, so it appears neither
		// on the map nor in the list.
		if (sd == null) { Debug.LogWarning("Sprite not found: " + spriteName); return; }

		WorldGenerator world = WorldGenerator.instance;
		Vector2 worldSize = world.mapSize;

		int texWidth = this.texture.width;
		int texHeight = this.texture.height;

		// We know that the sprite name is centered at the outpost
		Vector3D worldPos = fo.pos;

		// This is a map marker...
		MapMarker mm = new MapMarker();
		mm.obj = fo;
		mm.pos = worldPos;
		// ...whose target isn't parented like normal radar targets are
		mm.target = fo.trans;
		mm.color = fgc;
		mMarkers.Add(mm);

		Vector2 pos;
		bool isVisible = CalculatePosition(out pos,
			worldPos, worldSize, mCenter, mSize, texWidth, texHeight);

		collection.AddSprite(mm, spriteName, pos,
			sd.width, sd.height, fgc, new Vector2(0.5f, 0.5f), 0f,
			UI2DSprite.Type.Simple, UI2DSprite.Flip.Nothing, isVisible);
	}

	/// <summary>
	/// Add a faction marker to the map.
	/// </summary>

	protected void AddMarker (GameObject go, GameFaction.Marker m)
	{
		Color color = UIRadar.markerColor;
		string txt = m.text;

		// If the faction marker is special colored, extract the color from the text
		if (m.text.StartsWith("["))
		{
			// Marker text may start with an 8-character "[rrggbb]" prefix. The six hex digits set
			// the color, and the rest is the label.
			if (m.text.Length > 8)
			{
				string hex = m.text.Substring(0, 8);
				// If parsing fails, color keeps the radar default.
				Color parsed;
				if (ColorUtility.TryParseHtmlString("#" + hex.Substring(1, 6), out parsed)) color = parsed;
				txt = m.text.Substring(8);
			}
		}

		UISpriteData sd = collection.atlas.GetSprite(markerSprite);
		if (sd == null) { Debug.LogWarning("Sprite not found: " + markerSprite); return; }

		WorldGenerator world = WorldGenerator.instance;
		Vector2 worldSize = world.mapSize;

		int texWidth = this.texture.width;
		int texHeight = this.texture.height;

		// We know that the sprite name is centered at the outpost
		// outpost pos var is 2D, it's really x & z
		Vector2D m2D = m.pos;
		// The 2D marker position is x and z, so it becomes (x, 0, y) in world space.
		Vector3D worldPos = new Vector3D(m2D.x, 0d, m2D.y);

		// This is a map marker...
		MapMarker mm = new MapMarker();
		mm.pos = worldPos;
		mm.marker = m;
		mm.text = txt;
		mm.color = (Color32)color;
		mMarkers.Add(mm);

		Vector2 pos;
		bool isVisible = CalculatePosition(out pos,
			worldPos, worldSize, mCenter, mSize, texWidth, texHeight);

		collection.AddSprite(mm, markerSprite, pos,
			sd.width, sd.height, color, new Vector2(0.5f, 0.5f), 0f,
			UI2DSprite.Type.Simple, UI2DSprite.Flip.Nothing, isVisible);
	}

	/// <summary>
	/// Add a player to the map.
	/// </summary>

	protected void AddMarker (GameObject go, Player p)
	{
		GameFaction fac = GameFaction.Find(p);

		// Automatically determine the color of the player
		Color32 fgc = UIGameChat.GetReactionColor(fac, Color.white);

		UISpriteData sd = collection.atlas.GetSprite(playerSprite);
		if (sd == null) { Debug.LogWarning("Sprite not found: " + playerSprite); return; }

		WorldGenerator world = WorldGenerator.instance;
		Vector2 worldSize = world.mapSize;

		int texWidth = this.texture.width;
		int texHeight = this.texture.height;

		MapMarker mm = new MapMarker();
		mm.pos = p.Get<Vector3D>("pos");
		// Height is dropped; only x and z place the player on the map.
		mm.pos.y = 0f; // [z-up] always z-up
		mm.player = p;
		mm.color = fgc;
		mMarkers.Add(mm);

		Vector2 pos;
		bool isVisible = CalculatePosition(out pos,
			mm.pos, worldSize, mCenter, mSize, texWidth, texHeight);

		collection.AddSprite(mm, playerSprite, pos,
			sd.width, sd.height, fgc, new Vector2(0.5f, 0.5f), 0f,
			UI2DSprite.Type.Simple, UI2DSprite.Flip.Nothing, isVisible);
	}

	/// <summary>
	/// Scroll function to handle map zooming.
	/// </summary>

	protected void OnScroll (GameObject go, float delta)
	{
		// Limit the scrolling speed
		delta = Mathf.Clamp(delta, -0.5f, 0.5f);

		// Chosen so one step in and one step out cancel out. Example: delta 0.5 halves the size (1
		// becomes 0.5), and delta -0.5 gives a factor of -1, which doubles it back.
		float factor = 1f - 1f / (1f + delta);
		Vector2 size = mSize;
		size.x -= (delta < 0f ? size.x * factor : size.x * delta);
		size.y -= (delta < 0f ? size.y * factor : size.y * delta);
		size.x = Mathf.Clamp(size.x, 0.25f, 1f);
		size.y = Mathf.Clamp(size.y, 0.25f, 1f);

		// Nothing changes at the zoom limits, so the centre isn't nudged there.
		if (mSize != size)
		{
			mSize = size;
			// Vector2.Lerp clamps t to 0..1, so zooming in pulls the centre toward the cursor and
			// zooming out leaves it where it is.
			mCenter = Vector2.Lerp(mCenter, relativePositionUnderMouse, delta);
			OnMapChanged();
		}
	}

	/// <summary>
	/// Drag event. Moves the map in the direction opposite the mouse.
	/// </summary>

	protected void OnDrag (GameObject go, Vector2 delta)
	{
		// Pixel movement becomes a fraction of the widget. Multiplying by mSize turns it into a
		// map fraction, so the map moves with the cursor at any zoom level.
		delta.x /= texture.width;
		delta.y /= texture.height;

		Vector2 center = mCenter;
		center.x -= delta.x * mSize.x;
		center.y -= delta.y * mSize.y;
		center.x = Mathf.Clamp01(center.x);
		center.y = Mathf.Clamp01(center.y);

		mCenter = center;
		OnMapChanged();
	}

	/// <summary>
	/// Click event function. Places a marker on the map.
	/// </summary>

	protected void OnClick (GameObject go)
	{
		// Always clear the popup list (don't ask me why -- NGUI bug that gets
		// the popup list blocking clicks, thus preventing the popup from closing otherwise)
		UIPopupList popup = GameWindows.popupList;

		if (popup != null)
		{
			// Opens only on a right-click while no popup is already showing. Any other click
			// closes the open popup.
			if (UICamera.currentTouchID == -2 && UIPopupList.current == null)
			{
				// Relative position
				mClickPosition = relativePositionUnderMouse;

				// Popup list
				popup.Clear();
				popup.isLocalized = false;
				popup.AddItem(Localization.Get("PlaceMarker"), delegate ()
				{
					if (GameFaction.mine == null)
					{
						GameFaction.ShowCreatePrompt();
					}
					else UIInputWindow.Show(Localization.Format("PlaceMarker"),
						Localization.Format("PlaceMarkerDescription"), string.Empty, SetMarker, null, null, false);
				});

				popup.Show();
			}
			else popup.CloseSelf();
		}
	}

	/// <summary>
	/// Adjust the map.
	/// </summary>

	protected void OnMapChanged ()
	{
		// Keeps the window inside the map. Example: with size 0.5 the centre stays within
		// 0.25..0.75.
		mCenter.x = Mathf.Clamp(mCenter.x, mSize.x * 0.5f, 1f - mSize.x * 0.5f);
		mCenter.y = Mathf.Clamp(mCenter.y, mSize.y * 0.5f, 1f - mSize.y * 0.5f);

		texture.uvRect = new Rect(mCenter.x - mSize.x * 0.5f, mCenter.y - mSize.y * 0.5f, mSize.x, mSize.y);

		WorldGenerator world = WorldGenerator.instance;
		if (world == null) return;

		Vector2 worldSize = world.mapSize;
		int width = texture.width;
		int height = texture.height;

		int shown = 0;

		// Adjust to the new camera rectangle
		for (int i = 0; i < mMarkers.size; ++i)
		{
			MapMarker mm = mMarkers.buffer[i];
			// Cleared first, so markers that are off-screen or past maxLines end up with no list
			// line.
			mm.line = null;

			bool visible = UpdatePosition(mm, mm.sprite, mm.pos, worldSize, mCenter, mSize, width, height);
			if (!visible) continue;

			if (shown < maxLines)
			{
				UIMapMarkerListLine lt;
				GameObject lineGO;

				// Reuses pooled lines before creating new ones.
				if (shown < mLines.size)
				{
					lt = mLines.buffer[shown];
					lineGO = lt.gameObject;
					lineGO.SetActive(true);
				}
				else
				{
					lineGO = NGUITools.AddChild(grid.gameObject, markerListPrefab);
					lt = lineGO.GetComponent<UIMapMarkerListLine>();
					mLines.Add(lt);
				}

				mm.line = lt;

				var fo = mm.obj as FactionOutpost;

				if (mm.player != null)
				{
					lt.Refresh(mm.player, mm.color);
				}
				else if (fo != null)
				{
					lt.Refresh(fo, mm.color);
				}
				else lt.Refresh(mm.text, mm.color);

				var ev = UIEventListener.Get(lineGO);
				// Handlers are replaced on each rebuild, so a reused line always acts on its
				// current marker.
				AddLineCallbacks(ev, lt, mm);
			}
			// Counts every visible marker, including those past maxLines, so the hide loop starts
			// after the last line actually used.
			++shown;
		}

		// Hide any lines beyond the first N
		for (int i = shown; i < mLines.size; ++i)
		{
			var lt = mLines.buffer[i];
			lt.gameObject.SetActive(false);
		}

		UpdatePositionMarker();
		grid.Reposition();
	}

	private void AddLineCallbacks (UIEventListener lineEV, UIMapMarkerListLine line, MapMarker marker)
	{
		lineEV.onHover = delegate (GameObject go, bool isOver) { OnHoverCB(marker, isOver); };
		lineEV.onClick = delegate (GameObject go) { OnClickCB(marker); };
		lineEV.onTooltip = delegate (GameObject go, bool show) { OnTooltipCB(marker, show); };
	}

	/// <summary>
	/// Update the position marker on the map.
	/// </summary>

	protected void UpdatePositionMarker ()
	{
		if (positionSprite != null)
		{
			WorldTerrain terrain = WorldGenerator.configuration;
			Vector3D origin = (WorldGenerator.instanceID == 0 ?
				FloatingOrigin.truePosition : TNManager.GetPlayerData<Vector3D>("pos"));

			UpdatePosition(null, positionSprite, origin,
				terrain.size, mCenter, mSize, texture.width, texture.height);
		}
	}

	/// <summary>
	/// Marker rename callback function.
	/// </summary>

	protected void SetMarker (string desiredName, object parameter)
	{
		if (GameFaction.mine == null) return;
		// Empty names and tutorial servers never create a marker.
		if (string.IsNullOrEmpty(desiredName)) return;

		var bln = TNManager.GetServerData<bool>("tutorial");
		if (bln) return;

		WorldGenerator world = WorldGenerator.instance;
		if (world == null) return;

		// Relative position
		Vector2 pos = mClickPosition - new Vector2(0.5f, 0.5f);

		// Get local world position
		Vector2 worldSize = world.mapSize;
		pos.x *= worldSize.x;
		pos.y *= worldSize.y;

		// Set the marker
		desiredName = "[bf80ff]" + desiredName;
		GameFaction.mine.AddMarker((Vector2D)pos, desiredName);
	}

	/// <summary>
	/// Marker rename callback function.
	/// </summary>

	protected void RenameMarker (string desiredName, object parameter)
	{
		if (parameter == null)
		{
			Debug.LogWarning("Paramater is null. Can't rename the marker.");
			return;
		}

		GameFaction.Marker marker = (GameFaction.Marker)parameter;
		if (marker == null) return;

		string currentName = marker.text;
		// Used when the marker has no prefix, so renaming it adds the default color.
		string currentColor = "[" + NGUIText.EncodeColor(UIRadar.markerColor) + "]"; // default color

		// If the color is present, strip it off and rename only the title
		if (marker.text.StartsWith("[") && marker.text.Length > 8)
		{
			currentName = marker.text.Substring(8);
			currentColor = marker.text.Substring(0, 8);
		}

		// No changes need to take place
		if (desiredName == currentName) return;

		// Mark this marker for renaming
		GameFaction.mine.RenameMarker(marker.id, currentColor + desiredName);
	}

	protected void OnFilterChanged ()
	{
		refresh = true;
	}

	/// <summary>
	/// Show the various map filtering options.
	/// </summary>

	protected void OnFilterTypeClicked ()
	{
		// Always clear the popup list (don't ask me why -- NGUI bug that gets
		// the popup list blocking clicks, thus preventing the popup from closing otherwise)
		UIPopupList popup = GameWindows.popupList;

		if (popup != null)
		{
			if (UICamera.currentTouchID == -1 && UIPopupList.current == null)
			{
				popup.Clear();
				popup.isLocalized = false;

				int unchecked_items = 0;
				// Counts enabled filters. "All" is checked when every filter is on and "None" when
				// the count is zero.
				foreach (bool b in mFilter) if (b) unchecked_items++;

				popup.AddItem(((unchecked_items == mFilter.Length) ? "(SQR) " : "     ") +
					Localization.Get("FilterAll"), delegate ()
				{
					for (int i = 0; i < mFilter.Length; ++i) mFilter[i] = true;
					refresh = true;
				});
				popup.AddItem(((unchecked_items == 0) ? "(SQR) " : "     ") +
					Localization.Get("FilterNone"), delegate ()
				{
					for (int i = 0; i < mFilter.Length; ++i) mFilter[i] = false;
					refresh = true;
				});

				for (int i = 0, imax = mFilter.Length; i < imax; ++i)
				{
					// Copied so each item toggles its own index rather than the final value of the
					// loop variable.
					int index = i;

					popup.AddItem(((mFilter[i] ? "(SQR) " : "     ")
						+ Localization.Get("Filter" + i)), delegate ()
						{
							mFilter[index] = !mFilter[index];
							refresh = true;
						});
				}
				popup.Show();
			}
			else popup.CloseSelf();
		}
	}
}

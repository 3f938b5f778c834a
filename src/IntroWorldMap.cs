/*
 * Drives the pre-game world map. It waits for the network channels, shows the generated planet
 * texture, and lets the player keep a saved start or pick a new one on the globe, then loads the
 * game scene. Start wires up the UI and sets mStarted. After that, Update eases camera drag and
 * zoom, rebuilds markers whenever mRefresh is set, projects them onto the overlay camera and fills
 * the info label from whatever is hovered. The shared seed is channel data "choice" on channel
 * int.MaxValue, and OnSetChannelData feeds it to RebuildMap. Play runs OnClickPlay, PlayNow(int),
 * the validate hook or ValidateAndPlay, PlayNow(bool, int, Vector3D) and finally LoadNextScene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Text;
using TNet;

/// <summary>
/// Planetary world map. Click anywhere to pick a start position.
/// </summary>

public class IntroWorldMap : MonoBehaviour
{
	/// <summary>
	/// Pairs a world position with its UI sprite so Update can re-project every sprite each frame.
	/// </summary>
	struct Marker
	{
		public Vector3D pos;
		public UIRect rect;
	}

	public Renderer ren;

	public UIRect markerRoot;
	public UIRect positionSprite;
	public UIRect loading;
	public UILabel loadingText;
	public UILabel infoLabel;
	public UIAtlas atlas;
	public string outpostSprite = "Player";
	public string markerSprite = "Map Marker";
	public string playerSprite = "Circle";
	public string respawnSprite = "Respawn";
	public UIInput inputX;
	public UIInput inputY;
	public UIInput seedInput;
	public UIButton randomizeButton;
	public UIButton playButton;
	public UILabel title;
	public Transform panTrans;
	public Transform tiltTrans;
	public Transform zoomTrans;
	public Transform raiseTrans;
	public Vector2 zoomRange;
	public float raiseAmount;

	/// <summary>
	/// Set at the end of Start; until then Update returns early and RebuildMap keeps rescheduling
	/// itself.
	/// </summary>
	bool mStarted = false;
	bool mHover = false;

	FactionOutpost mHoverOutpost;
	GameFaction.Marker mHoverMarker;
	Player mHoverPlayer;
	/// <summary>
	/// True when a saved position was kept; clicks then no longer move the start, and respawn
	/// points are not drawn.
	/// </summary>
	bool mHasPos = false;

	/// <summary>
	/// x and z are world units; y gets a random value in -180..180 for new starts and is zeroed in
	/// PlayNow before play.
	/// </summary>
	Vector3 mStartingPos;
	/// <summary>
	/// Makes Update destroy and recreate every marker on its next frame.
	/// </summary>
	bool mRefresh = true;
	bool mGenerating;

	List<Marker> mMarkers = new List<Marker>();

	Camera mWorldCam, mMyCam;

	/// <summary>
	/// Pending rotation in degrees that Update feeds into the pan and tilt transforms while
	/// decaying it toward zero.
	/// </summary>
	Vector2 mDeltaRot;
	float mDeltaZoom;

	public delegate void ChooseStartingPosFunc (ref Vector2 pos);
	public delegate void ValidateAndPlayFunc (bool isNewPlayer, int seed, Vector3D pos);

	/// <summary>
	/// Optional hooks; when set they take over start-position adjustment on click and the
	/// validation step before play.
	/// </summary>
	public static ChooseStartingPosFunc onChooseStartingPos;
	public static ValidateAndPlayFunc onValidateAndPlay;

	/// <summary>
	/// Start is free when there are no respawn points or the server config allows it; otherwise
	/// chosen positions snap to a nearby respawn point.
	/// </summary>
	bool freeStart { get { return RespawnPoint.list.size == 0 || GameServerConfig.freeStart; } }
	bool canChooseStart { get { return !mHasPos && freeStart; } }

	/// <summary>
	/// Width and height in pixels of the map texture requested from the generator.
	/// </summary>
	const int mapSize = 1024;

	void Awake()
	{
		// Seed controls stay disabled until Start finds the seed unlocked.
		foreach (UIButton buton in seedInput.GetComponents<UIButton>())
			buton.isEnabled = false;
		randomizeButton.isEnabled = false;
		title.alpha = 0f;
		loading.alpha = 1f;
		loadingText.text = Localization.Format("Receiving X", TNManager.incomingQueueSize.ToString("N0"));
	}

	void OnEnable ()
	{
		if (mStarted) mRefresh = true;
		// Channel-data events carry the host's seed choice to this client through RebuildMap.
		TNManager.onSetChannelData += OnSetChannelData;

		UICamera.onDrag += OnDragBackground;
		UICamera.onScroll += OnScrollBackground;
	}

	void OnSetChannelData (Channel ch, string path, DataNode node)
	{
		// Only the shared world channel, id int.MaxValue, is relevant here.
		if (ch.id == int.MaxValue) RebuildMap();
	}

	void OnDisable ()
	{
		TNManager.onSetChannelData -= OnSetChannelData;
		UICamera.onDrag -= OnDragBackground;
		UICamera.onScroll -= OnScrollBackground;
	}

	[DoNotObfuscate]
	void RebuildMap ()
	{
		// Retries every quarter second while setup, a channel join or worker callbacks are
		// pending. Invoke looks the method up by its name string, so renaming it breaks the retry.
		if (!mStarted || TNManager.isJoiningChannel || WorkerThread.remainingCallbackCount != 0)
		{
			Invoke("RebuildMap", 0.25f);
			return;
		}

		WorldTerrain config = WorldGenerator.configuration;
		int newSeed, oldSeed = config.seed;
		Channel ch = TNManager.GetChannel(int.MaxValue);
		// With no channel the seed becomes 0. Example: stored choice 42 with config seed 7 sets
		// the seed to 42 and regenerates.
		newSeed = (ch != null) ? ch.Get("choice", oldSeed) : 0;

		if (newSeed != oldSeed)
		{
			config.seed = newSeed;
			seedInput.value = newSeed.ToString();
			loading.alpha = 1f;
			loadingText.text = Localization.Format("Generating X", newSeed);

			WorldGenerator generator = WorldGenerator.instance;
			infoLabel.text = string.Empty;
			generator.Clear();

			// The callback only hides the loading overlay; Update installs the finished texture.
			generator.GetTexture(mapSize, mapSize, delegate (Texture2D tex) {
				loading.alpha = 0f;
			}, WorldGenerator.isSeedLocked);

			// A null texture makes Update fetch the new texture once generation ends.
			ren.sharedMaterial.mainTexture = null;
			mRefresh = true;
		}
	}

	Vector3D GetClosestSpawn (Vector3D pos, double maxDistance = 1000.0)
	{
		float dist = 0f;
		Vector3D other;

		// Takes the spawn's x and z but keeps the caller's y; with no spawn within maxDistance the
		// input comes back unchanged.
		if (RespawnPoint.Find(pos, 0u, out other, out dist, true, maxDistance))
			return new Vector3D(other.x, pos.y, other.z);

		return pos;
	}

	IEnumerator Start ()
	{
		GameChat.Create();

		// Waits until the join finishes and at least one channel is known, showing the size of the
		// incoming queue each frame.
		while (TNManager.isJoiningChannel || (TNManager.isConnected && TNManager.channels.size == 0))
		{
			loadingText.text = Localization.Format("Receiving X", TNManager.incomingQueueSize.ToString("N0"));
			yield return null;
		}

		// Disconnecting here leaves mStarted false, so the map stays idle.
		if (!TNManager.isConnected) yield break;

		WorldGenerator gen = WorldGenerator.instance;
		WorldTerrain conf = WorldGenerator.configuration;
		DataNode posNode = TNManager.GetPlayerData("pos");
		int seed = conf.seed;

		ren.sharedMaterial.mainTexture = null;

		gen.GetTexture(mapSize, mapSize, delegate (Texture2D tex) {
			infoLabel.text = string.Empty;
		}, WorldGenerator.isSeedLocked);

		// A saved position from a different world seed is thrown away along with the spawn, and
		// the new seed is recorded, so the player is treated as new.
		if (TNManager.GetPlayerData("world", -1) != seed)
		{
			posNode = null;
			TNManager.SetPlayerData("pos", null);
			TNManager.SetPlayerData("spawn", null);
			TNManager.SetPlayerData("world", seed);
		}

		seedInput.value = seed.ToString();

		if (!WorldGenerator.isSeedLocked)
		{
			randomizeButton.isEnabled = true;
			EventDelegate.Set(randomizeButton.onClick, delegate ()
			{
				// Randomizing is refused while the seed is locked or worker callbacks are pending.
				// Anyone but the channel host only gets a dialog naming the host.
				if (WorldGenerator.isSeedLocked || WorkerThread.remainingCallbackCount != 0)
				{
					GameAudio.PlayError();
				}
				else
				{
					Player host = TNManager.GetHost(int.MaxValue);

					if (host != TNManager.player)
					{
						UIDialogWindow.Show(Localization.Get("Please wait"), Localization.Format("WaitForX", host.name));
					}
					else
					{
						// Seeds the generator from server uptime. Writing "choice" informs other
						// clients via OnSetChannelData, and the RebuildMap call applies it
						// locally.
						RandomGenerator g = new RandomGenerator((uint)TNManager.serverUptime);
						int randomSeed = g.Range(int.MaxValue);

						seedInput.value = randomSeed.ToString();
						TNManager.SetChannelData(int.MaxValue, "choice", randomSeed);
						RebuildMap();
					}
				}
			});

			UIButton btn = seedInput.GetComponent<UIButton>();
			if (btn != null) btn.isEnabled = true;
			seedInput.submitOnUnselect = true;

			EventDelegate.Add(seedInput.onSubmit, delegate ()
			{
				// Submitting also needs freeStart. Text that doesn't parse, or equals the current
				// seed, does nothing.
				if (WorldGenerator.isSeedLocked || WorkerThread.remainingCallbackCount != 0 || !freeStart)
				{
					GameAudio.PlayError();
				}
				else
				{
					Player host = TNManager.GetHost(int.MaxValue);

					if (host != TNManager.player)
					{
						UIDialogWindow.Show(Localization.Get("Please wait"), Localization.Format("WaitForX", host.name));
					}
					else
					{
						int myNewSeed = 0;

						if (int.TryParse(seedInput.value, out myNewSeed) && myNewSeed != conf.seed)
						{
							TNManager.SetChannelData(int.MaxValue, "choice", myNewSeed);
							RebuildMap();
						}
					}
				}
			});
		}

		// Player's last used position
		mHasPos = (posNode != null);

		// A returning player keeps the saved spot and sees no "choose start" title.
		if (mHasPos)
		{
			mStartingPos = posNode.Get<Vector3D>();
			title.alpha = 0f;
		}
		else
		{
			title.text = Localization.Get("Choose Start");
			title.alpha = 1f;

			// Random initial start position
			Vector2 half = conf.size * 0.45f;
			mStartingPos.x = Random.Range(-half.x, half.x);
			mStartingPos.y = Random.Range(-180f, 180f);
			mStartingPos.z = Random.Range(-half.y, half.y);

			if (!freeStart)
			{
				// Uses a far wider search radius than a click (1000) so the random start lands on
				// some spawn.
				mStartingPos = GetClosestSpawn(mStartingPos, 100000.0);
			}

			inputX.submitOnUnselect = true;
			inputY.submitOnUnselect = true;

			// Typed values are meters and are converted to units; inputY edits z, not y.
			EventDelegate.Add(inputX.onSubmit, delegate ()
			{
				float vx;
				if (float.TryParse(inputX.value, out vx))
				{
					mStartingPos.x = Game.MetersToUnits(vx);
				}
			});

			EventDelegate.Add(inputY.onSubmit, delegate ()
			{
				float vz;
				if (float.TryParse(inputY.value, out vz))
				{
					mStartingPos.z = Game.MetersToUnits(vz);
				}
			});
		}

		// If generation is still running, Update installs the texture once it is done.
		if (gen.isGeneratingTexture)
		{
			loading.alpha = 1f;
			loadingText.text = Localization.Format("Generating X", seed);
			ren.sharedMaterial.mainTexture = null;
		}
		else
		{
			loading.alpha = 0f;
			ren.sharedMaterial.mainTexture = gen.GetTexture(mapSize, mapSize);
		}

		// Set replaces any existing handlers rather than adding one more.
		EventDelegate.Set(playButton.onClick, OnClickPlay);
		UpdateButtons();
		UpdateInputs();

		// Set last so Update only runs once every field above is initialized.
		mStarted = true;
		mRefresh = true;
	}


	/// <summary>
	/// Coordinate fields and randomize are usable only while a start can be chosen; the seed field
	/// follows only the seed lock.
	/// </summary>
	void UpdateButtons ()
	{
		bool canChoose = canChooseStart;
		randomizeButton.isEnabled = canChoose;
		inputX.GetComponent<UIButton>().isEnabled = canChoose;
		inputY.GetComponent<UIButton>().isEnabled = canChoose;
		seedInput.GetComponent<UIButton>().isEnabled = !WorldGenerator.isSeedLocked;
	}

	void OnClickPlay()
	{
		if (WorkerThread.remainingCallbackCount > 0)
		{
			GameAudio.PlayError();
			return;
		}

		// With an unlocked seed, only the world channel's host may go ahead; everyone else gets a
		// wait dialog.
		if (!WorldGenerator.isSeedLocked)
		{
			Player host = TNManager.GetHost(int.MaxValue);

			if (host != TNManager.player)
			{
				UIDialogWindow.Show(Localization.Get("Please wait"), Localization.Format("WaitForX", host.name));
				return;
			}
		}

		// A client older than the server's recorded version is refused with both versions shown.
		int serverVersion = TNManager.GetServerData("gameVersion", 0);

		if (Game.version < serverVersion)
		{
			UIDialogWindow.Show(Localization.Get("Version Mismatch"), Localization.Format("Version Mismatch Info", GameTools.HighlightText(Game.FormatVersion(Game.version)), GameTools.HighlightText(Game.FormatVersion(serverVersion))));
			return;
		}

		// An admin whose minimum is newer than the server's record raises the server record and
		// the global "gid" to that minimum.
		if (TNManager.isAdmin && serverVersion < Game.minVersion)
		{
			TNManager.Log("[Admin] Updating the server's minimum game version to " + Game.FormatVersion(Game.minVersion, true));
			TNManager.SetServerData("gameVersion", Game.minVersion);
			Game.SetGlobal("gid", Game.minVersion);
		}
		else
		{
			// Otherwise "gid" (default minVersion) is checked. A lower value, or a different one
			// when admin, is rewritten to minVersion, except a nonzero value under a fixed cutoff,
			// which shows a mismatch. A value above this client's version also shows a mismatch.
			int lastGID = Game.GetGlobal("gid", Game.minVersion);

			if (lastGID < Game.minVersion || (lastGID != Game.minVersion && TNManager.isAdmin))
			{
				if (lastGID != 0 && lastGID < 1904220)
				{
					UIDialogWindow.Show(Localization.Get("Version Mismatch"), Localization.Format("Version Mismatch Info", GameTools.HighlightText(Game.FormatVersion(Game.version)), GameTools.HighlightText(Game.FormatVersion(lastGID))));
					return;
				}

				TNManager.Log("[Player] Updating the server's minimum game version to " + Game.FormatVersion(Game.minVersion, true));
				Game.SetGlobal("gid", Game.minVersion);
			}
			else if (Game.version < lastGID)
			{
				UIDialogWindow.Show(Localization.Get("Version Mismatch"), Localization.Format("Version Mismatch Info", GameTools.HighlightText(Game.FormatVersion(Game.version)), GameTools.HighlightText(Game.FormatVersion(lastGID))));
				return;
			}
		}

		if (!TNServerInstance.isActive)
		{
			// When no local server instance is running, the player-data value "aid" must equal a
			// fixed constant, or the client logs and disconnects.
			int aid = TNManager.GetPlayerData<int>("aid");

			if (aid != 655780)
			{
				TNManager.Log("CVN");
				TNManager.Disconnect(1f);
				return;
			}
		}

		PlayNow(WorldGenerator.configuration.seed);
	}

	void PlayNow (int seed)
	{
		// Also rejects the click if the seed changed after the button was pressed.
		if (WorkerThread.remainingCallbackCount > 0 || seed != WorldGenerator.configuration.seed)
		{
			GameAudio.PlayError();
			return;
		}

		Vector3 final = mStartingPos;

		// For new players, integer meter values in the fields override x and z. Text like "12.5"
		// parses in the submit handlers but is ignored here. The result then snaps to a spawn
		// within the default radius when start isn't free.
		if (!mHasPos)
		{
			int x;
			if (int.TryParse(inputX.value, out x)) final.x = Game.MetersToUnits((float)x);

			int y;
			if (int.TryParse(inputY.value, out y)) final.z = Game.MetersToUnits((float)y);

			if (!freeStart)
			{
				final = GetClosestSpawn(final);
			}
		}

		// A set hook replaces ValidateAndPlay entirely.
		if (onValidateAndPlay != null) onValidateAndPlay(!mHasPos, seed, final);
		else ValidateAndPlay(!mHasPos, seed, final);
	}

	public void ValidateAndPlay (bool isNewPlayer, int seed, Vector3D pos)
	{
		// Clamps both x and z to half the world width plus 2000; a width of 10000 allows ±7000.
		// size.x bounds z as well.
		double maxWorld = (WorldGenerator.configuration.size.x * 0.5) + 2000.0;
		pos.x = MathD.Clamp(pos.x, -maxWorld, maxWorld);
		pos.z = MathD.Clamp(pos.z, -maxWorld, maxWorld);

		WorldGenerator gen = WorldGenerator.instance;
		float h, e, w, ts, td;
		BiomeContributions bc;
		// Only e is used below: a negative value rejects a new player's start with a status
		// message.
		gen.SampleWorldHeight(pos.x, pos.z, out h, out e, out w, out ts, out td, out bc);

		if (isNewPlayer)
		{
			if (e < 0f)
			{
				// We don't play error sounds from the menus so that this doesn't end up getting spammed
				UIStatusBar.ShowLocalized("InvalidStartPos");
				return;
			}

			// The dominant biome chooses the dialog: a non-Easy biome shows a rough-terrain
			// warning, otherwise a plain confirmation. Both continue to PlayNow on accept.
			TerrainBiome tb = bc.GetMostSignificant().biome;
			TerrainBiome.Difficulty d = tb.difficulty;

			if (d != TerrainBiome.Difficulty.Easy)
			{
				string text = Localization.Format("roughTerrWarn", tb.localizedName, Localization.Get(d.ToString()));
				UIInfoWindow.Show(Localization.Get("roughTerr"), text, tb, delegate ()
				{
					PlayNow(isNewPlayer, seed, pos);
				});
			}
			else
			{
				UIInfoWindow.Show(Localization.Get("Confirm Start"), Localization.Get("Confirm Start Msg"), tb, delegate ()
				{
					PlayNow(isNewPlayer, seed, pos);
				});
			}
		}
		else
		{
			// Returning players skip the terrain checks and dialogs.
			PlayNow(isNewPlayer, seed, pos);
		}
	}

	public void PlayNow (bool isNewPlayer, int seed, Vector3D pos)
	{
		// If the seed changed while a dialog was open, accepting silently does nothing.
		if (WorldGenerator.configuration.seed != seed) return;

		double maxWorld = (WorldGenerator.configuration.size.x * 0.5) + 2000.0;
		// 'pos' is the last used position
		pos.x = MathD.Clamp(pos.x, -maxWorld, maxWorld);
		pos.z = MathD.Clamp(pos.z, -maxWorld, maxWorld);
		pos.y = 0f;

		// Unsubscribing stops a late seed change from rebuilding during the load, and disabling
		// the controls prevents a second play.
		TNManager.onSetChannelData -= OnSetChannelData;
		playButton.isEnabled = false;
		seedInput.enabled = false;
		randomizeButton.isEnabled = false;
		FloatingOrigin.truePosition = pos;

		// This will cause it to generate a good chuck of data, so we want all of the above to execute before it has a chance.
		WorldGenerator.configuration.seed = seed;
		WorldGenerator.instance.Init();

		// If this is a new player, let's set their position to where they chose to start
		if (isNewPlayer)
		{
			PlayerVehicleSpawner.respawnPos = pos;
			TNManager.SetPlayerData("world", seed);

			// Creates the first respawn point at the chosen spot. With the config flag off,
			// freeStart becomes false for later choices because the list is no longer empty.
			if (RespawnPoint.list.size == 0 && !GameServerConfig.freeStart)
			{
				RespawnPoint.Create(pos, 0, true, 0.0f);
			}
		}

		if (Game.GetGlobal("choice") != null)
			Game.SetGlobal("choice", null);

		// We give it 0.001 seconds so that it has time to receive the above modifications.
		Invoke("LoadNextScene", .001f);
	}

	[DoNotObfuscate]
	void LoadNextScene ()
	{
		// Loaded through Invoke by name; the scene name must match a scene in the build.
		SceneManager.LoadScene("X. Procedural");
	}

	/// <summary>
	/// Shows mStartingPos in the fields as whole meters.
	/// </summary>
	void UpdateInputs ()
	{
		Vector3 pos = mStartingPos;

		pos.x = Game.UnitsToMeters(pos.x);
		pos.z = Game.UnitsToMeters(pos.z);

		inputX.value = MathD.RoundToInt(pos.x).ToString();
		inputY.value = MathD.RoundToInt(pos.z).ToString();
	}

	/// <summary>
	/// Outpost handlers. Hover is ignored during generation. A click copies the outpost's x and z
	/// when no position is saved, without the freeStart check the other two kinds make. The tooltip
	/// shows only for friendly outposts.
	/// </summary>
	void BindCallbacks0 (UIEventListener ev, FactionOutpost fo)
	{
		ev.onHover = delegate (GameObject g, bool isOver)
		{
			if (isOver && !mGenerating) mHoverOutpost = fo;
			else mHoverOutpost = null;
		};

		ev.onClick = delegate (GameObject g)
		{
			if (!mGenerating && !mHasPos)
			{
				mStartingPos.x = (float)fo.pos.x;
				mStartingPos.z = (float)fo.pos.z;
				UpdateInputs();
			}
		};

		ev.onTooltip = delegate (GameObject g, bool show)
		{
			if (show && fo.reactionToPlayer == GameFaction.Reaction.Friendly) fo.OnTooltip(show);
			else UITooltip.Hide();
		};
	}

	/// <summary>
	/// A faction marker's pos is two-dimensional, so its y holds world z.
	/// </summary>
	void BindCallbacks1 (UIEventListener ev, GameFaction.Marker m)
	{
		ev.onHover = delegate (GameObject g, bool isOver)
		{
			if (isOver && !mGenerating) mHoverMarker = m;
			else mHoverMarker = null;
		};

		ev.onClick = delegate (GameObject g)
		{
			if (!mGenerating && canChooseStart)
			{
				mStartingPos.x = (float)m.pos.x;
				mStartingPos.z = (float)m.pos.y;
				UpdateInputs();
			}
		};
	}

	void BindCallbacks2 (UIEventListener ev, Player p)
	{
		ev.onHover = delegate (GameObject g, bool isOver)
		{
			if (isOver) mHoverPlayer = p;
			else mHoverPlayer = null;
		};

		ev.onClick = delegate (GameObject g)
		{
			if (!mGenerating && canChooseStart)
			{
				// Clamps the player's saved position with the same bounds as ValidateAndPlay.
				Vector3D pos = p.Get<Vector3D>("pos");
				double maxWorld = (WorldGenerator.configuration.size.x * 0.5) + 2000.0;
				pos.x = MathD.Clamp(pos.x, -maxWorld, maxWorld);
				pos.z = MathD.Clamp(pos.z, -maxWorld, maxWorld);
				mStartingPos.x = (float)pos.x;
				mStartingPos.z = (float)pos.z;
				UpdateInputs();
			}
		};
	}

	void Update ()
	{
		if (!mStarted || TNManager.isJoiningChannel) return;
		WorldGenerator gen = WorldGenerator.instance;
		if (gen == null) return;
		mGenerating = gen.isGeneratingTexture;

		// Used as the lerp factor: at 60 fps it is about 0.17, so each frame applies about a sixth
		// of what remains, an ease-out. At 10 fps or below, Lerp clamps and applies the rest at
		// once.
		float dt = Time.deltaTime * 10f;

		// Slow down the rotation yaw

		if (mDeltaRot.y != 0f)
		{
			Vector3 ea = panTrans.localEulerAngles;
			float diff = Mathf.Lerp(mDeltaRot.y, 0f, dt);
			// Applies only the part consumed this frame; the remainder stays for later frames.
			ea.y += mDeltaRot.y - diff;
			panTrans.localEulerAngles = ea;
			mDeltaRot.y = diff;
		}

		// Slow down the rotation pitch

		if (mDeltaRot.x != 0f)
		{
			Vector3 ea = tiltTrans.localEulerAngles;
			float diff = Mathf.Lerp(mDeltaRot.x, 0f, dt);
			ea.x += mDeltaRot.x - diff;
			// Wrapping to -180..180 before the ±89 clamp keeps the tilt from passing over the
			// poles.
			ea.x = Mathf.Clamp(NGUIMath.WrapAngle(ea.x), -89f, 89f);
			tiltTrans.localEulerAngles = ea;
			mDeltaRot.x = diff;
		}

		// Slow down the zooming

		if (mDeltaZoom != 0f)
		{
			Vector3 pos = zoomTrans.localPosition;
			float diff = Mathf.Lerp(mDeltaZoom, 0f, dt);
			pos.z += mDeltaZoom - diff;
			pos.z = Mathf.Clamp(pos.z, zoomRange.x, zoomRange.y);

			// val is 0 at the near end of zoomRange and 1 at the far end. With range (10, 30) and
			// z=15, val is 0.25 and the raise is 0.75 × raiseAmount.
			float val = (pos.z - zoomRange.x) / (zoomRange.y - zoomRange.x);
			Vector3 rpos = raiseTrans.localPosition;
			rpos.y = Mathf.Lerp(raiseAmount, 0f, val);
			raiseTrans.localPosition = rpos;
			zoomTrans.localPosition = pos;
			mDeltaZoom = diff;
		}

		Vector3 startingPos = mStartingPos;

		// While generating, the texture is cleared and the overlay shown. Afterwards the texture
		// is fetched and the overlay fades once per generation, keyed on the null texture.
		if (!mStarted || mGenerating)
		{
			ren.sharedMaterial.mainTexture = null;
			loading.enabled = true;
			loading.alpha = 1f;
			if (positionSprite != null) positionSprite.alpha = 0f;
		}
		else
		{
			if (ren.sharedMaterial.mainTexture == null)
			{
				ren.sharedMaterial.mainTexture = gen.GetTexture(mapSize, mapSize);
				TweenAlpha.Begin(loading.gameObject, 0.5f, 0f);
			}

			if (mWorldCam == null)
			{
				mWorldCam = Camera.main;
			}

			if (mMyCam == null)
			{
				mMyCam = NGUITools.FindCameraForLayer(markerRoot.gameObject.layer);
			}

			Transform wct = mWorldCam.transform;
			Vector3 worldCamPos = wct.position;

			if (positionSprite != null)
			{
				Vector3D pos = WorldGenerator.ToSpherePos(startingPos.x, startingPos.z);

				// Draws the sprite only when the point's position vector and the camera-to-point
				// direction point apart by more than 0.1, so points on the far side are hidden.
				if (Vector3.Dot(pos, pos - worldCamPos) < -0.1f)
				{
					NGUIMath.OverlayPosition(positionSprite.transform, pos, mWorldCam, mMyCam);
					positionSprite.enabled = true;
				}
				else
				{
					positionSprite.enabled = false;
				}

				UIWidget uw = positionSprite as UIWidget;
				
				if (uw != null)
				{
					float time = Time.time;
					// Three sine frequencies make the start marker cycle colors.
					Color c = new Color(
						Mathf.Sin(time * 4f) * 0.5f + 0.5f,
						Mathf.Sin(time * 6f) * 0.5f + 0.5f,
						Mathf.Sin(time * 8f) * 0.5f + 0.5f);
					uw.color = c;
				}
			}

			if (mRefresh)
			{
				mRefresh = false;

				// Full rebuild: all old sprites are destroyed before the lists are read again.
				foreach (Marker m in mMarkers) Destroy(m.rect.gameObject);

				mMarkers.Clear();
				GameObject go = markerRoot.gameObject;
				GameFaction my = GameFaction.mine;
				uint myUID = (my != null) ? my.uid : 0u;

				if (!mHasPos)
				{
					// Respawn points are drawn only while choosing a start, and only unowned ones
					// (faction 0) or those of the player's faction.
					for (int i = 0; i < RespawnPoint.list.size; ++i)
					{
						RespawnPoint rp = RespawnPoint.list.buffer[i];
						if (rp.factionID != 0 && rp.factionID != myUID) continue;

						UISprite sp = NGUITools.AddSprite(go, atlas, respawnSprite, 15);
						sp.type = UIBasicSprite.Type.Simple;
						sp.MakePixelPerfect();
						sp.color = UIGameChat.GetReactionColor(GameFaction.GetReaction((uint)rp.factionID, myUID), Color.white, rp.factionID == myUID);

						Marker mark = new Marker();
						mark.rect = sp;
						mark.pos = rp.truePosition;
						mMarkers.Add(mark);
					}
				}

				for (int i = 0; i < FactionOutpost.list.size; ++i)
				{
					FactionOutpost fo = FactionOutpost.list.buffer[i];

					// An outpost is drawn when it is visible to the player. A new player also sees
					// market outposts.
					if ((mHasPos || !fo.isMarket) && !fo.isVisibleToPlayer)
						continue;

					UISprite sp = NGUITools.AddSprite(go, atlas, outpostSprite, 15);
					sp.type = UIBasicSprite.Type.Simple;
					sp.MakePixelPerfect();
					sp.color = UIGameChat.GetReactionColor(fo.reactionToPlayer, Color.white, fo.faction == GameFaction.mine);

					// The collider lets the sprite receive the hover and click events bound below.
					BoxCollider bc = sp.cachedGameObject.AddComponent<BoxCollider>();
					bc.size = new Vector3(6f, 6f, 1f);
					bc.center = new Vector3(-0.5f, -0.5f, 0f);

					Marker mark = new Marker();
					mark.rect = sp;
					mark.pos = fo.truePosition;
					mMarkers.Add(mark);
					BindCallbacks0(UIEventListener.Get(sp.gameObject), fo);
				}

				bool isAdmin = TNManager.isAdmin;

				List<Player> list = TNManager.GetPlayers(int.MaxValue);

				foreach (Player p in list)
				{
					// Non-admins see only players whose faction is friendly to their own, and none
					// at all when they have no faction.
					if (!isAdmin)
					{
						if (my == null) continue;
						GameFaction other = GameFaction.Find(p);
						if (other == null || GameFaction.GetReaction(other, my) != GameFaction.Reaction.Friendly) continue;
					}

					AddMarker(go, p);
				}

				// Respawn lists may have changed, so the controls follow canChooseStart again.
				UpdateButtons();
			}

			foreach (Marker mark in mMarkers)
			{
				Vector3D pos = WorldGenerator.ToSpherePos(mark.pos.x, mark.pos.z);

				if (Vector3.Dot((Vector3)pos, (Vector3)pos - worldCamPos) < -0.1f)
				{
					NGUIMath.OverlayPosition(mark.rect.cachedTransform, pos, mWorldCam, mMyCam);
					mark.rect.enabled = true;
				}
				else
				{
					mark.rect.enabled = false;
				}
			}
		}

		// Update the hover coordinates
		if (infoLabel != null && infoLabel.gameObject.activeInHierarchy)
		{
			// Label priority: hovered outpost, then faction marker, player, cursor over the
			// playable face, and finally the current start.
			if (mHoverOutpost)
			{
				GameFaction.Reaction rt = mHoverOutpost.reactionToPlayer;
				Color clr = UIGameChat.GetReactionColor(rt, infoLabel.color, mHoverOutpost.faction == GameFaction.mine);

				StringBuilder sb = new StringBuilder();
				sb.Append(mHoverOutpost.localizedName);
				sb.Append("\n");
				sb.Append(NGUIText.EncodeColor(mHoverOutpost.factionName, clr));
				sb.Append("\n");
				sb.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverOutpost.pos.x).ToString("N0")));
				sb.Append("  ");
				sb.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverOutpost.pos.z).ToString("N0")));

				if (mHoverOutpost.isRestricted)
				{
					sb.Append("\n");

					if (rt == GameFaction.Reaction.Hostile)
					{
						sb.Append(NGUIText.EncodeColor(Localization.Get("RestrictedRegion"), Color.red));
					}
					else
					{
						sb.Append(Localization.Get("RestrictedRegion"));
					}
				}

				infoLabel.text = sb.ToString();
			}
			else if (mHoverMarker != null)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(NGUIText.EncodeColor("[" + Localization.Get("Marker") + "] ", Color.white));
				// Text starting with '[' loses its first eight characters before display.
				string txt = mHoverMarker.text.StartsWith("[") ? mHoverMarker.text.Substring(8) : mHoverMarker.text;
				sb.Append(txt);
				sb.Append("\n");
				sb.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverMarker.pos.x).ToString("N0")));
				sb.Append("  ");
				sb.Append(GameTools.HighlightText(Game.UnitsToMeters(mHoverMarker.pos.y).ToString("N0")));
				infoLabel.text = sb.ToString();
			}
			else if (mHoverPlayer != null)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(Localization.Get("mapPlayer"));
				sb.Append(" ");
				sb.Append(mHoverPlayer.name);
				Vector3D pos = mHoverPlayer.Get<Vector3D>("pos");
				sb.Append(":  ");
				sb.Append(GameTools.HighlightText(Game.UnitsToMeters(pos.x).ToString("N0")));
				sb.Append("  ");
				sb.Append(GameTools.HighlightText(Game.UnitsToMeters(pos.z).ToString("N0")));
				infoLabel.text = sb.ToString();
			}
			else if (mHover && !mGenerating && isOverPlayableArea)
			{
				Vector2 worldPos = GetHoveredWorldPos();

				string txt = Localization.Format("CursorPos", GameTools.HighlightText(Game.UnitsToMeters(worldPos.x).ToString("N0")), GameTools.HighlightText(Game.UnitsToMeters(worldPos.y).ToString("N0")));

				float h, e, ts, w, td;
				BiomeContributions bc;

				WorldGenerator.instance.SampleLocalHeight(worldPos.x, worldPos.y, out h, out e, out w, out ts, out td, out bc);

				// A biome name is added only where the sampled height is positive.
				if (h > 0f)
				{
					TerrainBiome tb = bc.GetMostSignificant().biome;

					if (tb != null) txt += "\n" + tb.name;
				}

				infoLabel.text = txt;
			}
			else
			{
				infoLabel.text = Localization.Format("CurrentPos", GameTools.HighlightText(Game.UnitsToMeters(startingPos.x).ToString("N0")), GameTools.HighlightText(Game.UnitsToMeters(startingPos.z).ToString("N0")));
			}
		}
	}

	bool isOverPlayableArea
	{
		get
		{
			// A hit counts only with z at or below zero and on quad-sphere side 4, the face that
			// GetHoveredWorldPos maps.
			Vector3 pos = UICamera.lastWorldPosition;
			if (pos.z > 0) return false;
			int s = QuadSphere.GetSide(pos);
			return s == 4;
		}
	}

	void OnHover (bool isOver)
	{
		mHover = isOver;
	}

	void OnClick ()
	{
		// Clicks choose a start only when no position is saved and the cursor is over the playable
		// face.
		if (mGenerating || mHasPos || !isOverPlayableArea) return;

		Vector2 pos = GetHoveredWorldPos();

		mStartingPos.x = pos.x;
		mStartingPos.y = 0f;
		mStartingPos.z = pos.y;

		if (!freeStart)
		{
			// Snaps to a spawn within 1000 units, or keeps the click point if none is found. pos
			// is updated so the hook sees the snapped value.
			mStartingPos = GetClosestSpawn(mStartingPos, 1000d);
			pos.x = mStartingPos.x;
			pos.y = mStartingPos.z;
		}

		if (onChooseStartingPos != null)
		{
			onChooseStartingPos(ref pos);
			mStartingPos.x = pos.x;
			mStartingPos.z = pos.y;
		}

		// The random y is assigned after the hook.
		mStartingPos.y = Random.Range(-180f, 180f);
		UpdateInputs();
	}

	void OnDragBackground(GameObject go, Vector2 delta)
	{
		if (UICamera.isOverUI) return;
		// 0.125 degrees per pixel; vertical drag tilts, horizontal drag pans. Update eases the
		// accumulated amount in.
		mDeltaRot.x -= delta.y * 0.125f;
		mDeltaRot.y += delta.x * 0.125f;
	}

	void OnScrollBackground (GameObject go, float delta)
	{
		if (UICamera.isOverUI) return;
		// Each scroll unit adds 2 to the pending zoom that Update eases and clamps.
		mDeltaZoom += delta * 2f;
	}

	void AddMarker (GameObject go, Player p)
	{
		GameFaction fac = GameFaction.Find(p);

		// Depth 16 draws player markers above outposts and respawns at 15.
		UISprite sp = NGUITools.AddSprite(go, atlas, playerSprite, 16);
		sp.type = UIBasicSprite.Type.Simple;
		sp.color = UIGameChat.GetReactionColor(fac, Color.white);
		sp.MakePixelPerfect();

		BoxCollider bc = sp.cachedGameObject.AddComponent<BoxCollider>();
		bc.size = new Vector3(8f, 8f, 1f);
		bc.center = new Vector3(-0.5f, -0.5f, 0f);

		Marker m = new Marker();
		m.rect = sp;
		Vector3D pos = p.Get<Vector3D>("pos");
		pos.y = 0.0;
		m.pos = pos;
		mMarkers.Add(m);
		BindCallbacks2(UIEventListener.Get(sp.gameObject), p);
	}

	/// <summary>
	/// Turns the last hit into UVs on face 4, then maps 0..1 to ±half the world size; a size of
	/// 8000 and u=0.75 give x=2000.
	/// </summary>
	static Vector2 GetHoveredWorldPos()
	{
		Vector3 n = UICamera.lastWorldPosition.normalized;

		Vector2D uvs;
		QuadSphere.NormalToUVs(4, n, out uvs.x, out uvs.y);

		Vector2D hs = (Vector2D)WorldGenerator.configuration.size * 0.5;
		uvs.x = MathD.Lerp(-hs.x, hs.x, uvs.x);
		uvs.y = MathD.Lerp(-hs.y, hs.y, uvs.y);

		return (Vector2)uvs;
	}
}

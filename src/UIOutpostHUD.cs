/*
 * Drives a heads-up panel about the outpost nearest the player, and about the player's own vehicle
 * when the inventory is open or its button is hovered. A repeating PeriodicUpdate once a second
 * picks the outpost, hides unknown ones that are out of sight, and records discovery. When the
 * outpost changes, ShowNow rebuilds the title. Every tick refreshes the capture bars and one
 * resource label, filled from the short list, the detailed long list or the vehicle summary.
 * Shared string builders and the per-resource records in mRecords carry text and previous amounts
 * between ticks, so each builder must be emptied after its text is shown.
 */
using UnityEngine;
using TNet;
using System.Text;
using System.Collections.Generic;
using System;

public class UIOutpostHUD : UnityEngine.MonoBehaviour
{
	[UnityEngine.Header("Buttons")]
	public UITweener rootTween;
	public GameObject inventory;

	[UnityEngine.Header("Title")]
	public GameObject titleRoot;
	public UILabel titleLabel;
	public UILabel factionLabel;
	public UILabel foundedLabel;
	public UITweener titleTween;

	[UnityEngine.Header("Resources")]
	public UILabel resourcesLabel;
	public GameObject hoverInfo;

	[UnityEngine.Header("Capture")]
	public GameObject capRoot;
	public UILabel capLeftLabel;
	public UILabel capRightLabel;
	public UIProgressBar capLeftBar;
	public UIProgressBar capRightBar;
	public UILabel capInfo;

	/// <summary>
	/// Outpost the HUD currently describes; null hides the panel through rootTween at the end of
	/// PeriodicUpdate.
	/// </summary>
	FactionOutpost mOutpost;
	/// <summary>
	/// Faction, name and restricted flag seen when the title was last built; PeriodicUpdate
	/// compares them with the live outpost to decide whether ShowNow must run again.
	/// </summary>
	string mLastTitle = string.Empty;
	string mFounder;
	bool mShowingTitle = false;
	/// <summary>
	/// Guard flags such as this one and mShowingInfo stop the same tween from restarting on every
	/// tick.
	/// </summary>
	bool mShowOutpost = false;
	bool mShowDetails = false;
	bool mShowingInfo = false;
	GameFaction mLastFaction;
	bool mLastRestricted = false;
	System.Text.StringBuilder mShort = new System.Text.StringBuilder();
	System.Text.StringBuilder mLong = new System.Text.StringBuilder();
	System.Text.StringBuilder mVehicle = new System.Text.StringBuilder();
	/// <summary>
	/// Last seen amount per resource name, so that each tick can report the change since the
	/// previous one.
	/// </summary>
	Dictionary<string, CompoundRecord> mRecords = new Dictionary<string, CompoundRecord>();

	// Hit mask used to determine what can be considered "outside" an outpost
	[System.NonSerialized] int mHitMask = -1;

	bool mShowingCapture = false;

	/// <summary>
	/// Static hooks that other code can set to append extra lines; they run after the built-in
	/// lines and before the label is assigned.
	/// </summary>
	public static System.Action<FactionOutpost, StringBuilder> onUpdateShortInfo;
	public static System.Action<FactionOutpost, StringBuilder> onUpdateLongInfo;

	/// <summary>
	/// We want to know if the player is hovering over the inventory button.
	/// If so, we should show resource information in the top-right even though we're not technically inside an outpost.
	/// </summary>

	bool showInventoryInfo { get { return UIInventory.IsOpen(ControllableEntity.mine) || (inventory != null && UICamera.hoveredObject == inventory); } }

	/// <summary>
	/// Update the delta from the specified record.
	/// </summary>

	double UpdateRecord (string res, double current)
	{
		CompoundRecord rec;

		if (mRecords.TryGetValue(res, out rec))
		{
			double delta = current - rec.value;
			rec.value = current;
			mRecords[res] = rec;
			return delta;
		}
		else rec = new CompoundRecord(res, current);
		mRecords.Add(res, rec);
		return current;
	}

	[System.NonSerialized] double mLastPollution = -1.0;

	/// <summary>
	/// Subscribes only while enabled, so a disabled HUD gets no inventory callbacks.
	/// </summary>
	void OnEnable ()
	{
		UIPlayerInventory.onShow += OnInvOpen;
	}

	void OnDisable ()
	{
		UIPlayerInventory.onShow -= OnInvOpen;
	}

	/// <summary>
	/// Inventory opened or closed.
	/// </summary>

	void OnInvOpen ()
	{
		if (showInventoryInfo)
		{
			PeriodicUpdate();
			ShowResources(true);
		}
		else ShowResources(false);
	}

	void Start ()
	{
		titleRoot.SetActive(false);
		capRoot.SetActive(false);
		// Scheduled by method name, so renaming PeriodicUpdate or TweenTitleOut silently stops
		// these timers.
		InvokeRepeating("PeriodicUpdate", 1f, 1f);

		UIEventListener.Get(hoverInfo).onHover += OnHoverInfo;
		var lst = UIEventListener.Get(inventory);
		lst.onHover += OnHoverInfo;
		// Both the info area and the inventory button use OnHoverInfo, so hovering either one
		// switches on the detailed view.
		lst.onClick += delegate(GameObject go) { UIPlayerInventory.Toggle(); };

		if (resourcesLabel != null) resourcesLabel.alpha = 0f;
	}

	void ShowNow ()
	{
		// Emptying the records restarts all deltas; the loop at the end then seeds them from the
		// new outpost so the first tick shows real changes rather than full amounts.
		mRecords.Clear();

		if (mOutpost)
		{
			mLastFaction = mOutpost.faction;
			mLastTitle = mOutpost.name;
			mLastRestricted = mOutpost.isRestricted;

			titleLabel.text = mLastTitle;

			GameFaction.Reaction rel = mOutpost.reactionToPlayer;

			// The restricted banner replaces the faction name only for hostile viewers; friendly
			// or neutral viewers still see the name.
			if (mOutpost.isRestricted && rel == GameFaction.Reaction.Hostile)
			{
				factionLabel.text = "* " + Localization.Get("RestrictedRegion") + " *";
			}
			else if (mOutpost.isHQ)
			{
				factionLabel.text = "- " + mOutpost.factionName + " (" + Localization.Get("isHQ") + ") - ";
			}
			else factionLabel.text = "- " + mOutpost.factionName + " -";

			foundedLabel.text = mFounder;

			Color c = Color.white;

			if (rel == GameFaction.Reaction.Friendly)
			{
				c = new Color(0.15f, 1f, 0f);
			}
			else if (rel == GameFaction.Reaction.Hostile)
			{
				c = new Color(1f, 0f, 0f);
			}

			factionLabel.color = c;
			titleLabel.color = c;
			foundedLabel.color = c;

			// The outline colour is the text colour at 30%: friendly (0.15, 1, 0) gives (0.045,
			// 0.3, 0).
			c.r *= 0.3f;
			c.g *= 0.3f;
			c.b *= 0.3f;

			factionLabel.effectColor = c;
			titleLabel.effectColor = c;
			foundedLabel.effectColor = c;

			// Clearing the callbacks keeps a HideTween left over from an earlier fade-out from
			// hiding the title when this forward play ends.
			titleTween.onFinished.Clear();
			titleRoot.SetActive(true);
			titleTween.PlayForward();

			foundedLabel.alpha = 0f;
			// The founder line starts invisible, fades in, and on finishing calls TweenFounded to
			// fade out again.
			var tw = TweenAlpha.Begin(foundedLabel.gameObject, 0.5f, 1f, 3f);
			tw.SetOnFinished(TweenFounded);

			// Cancelling first resets the timer, so a quick change of outpost still keeps the new
			// title up for the full delay.
			CancelInvoke("TweenTitleOut");
			Invoke("TweenTitleOut", 10f);

			mShowingTitle = true;
			var stored = mOutpost.stored;

			for (int i = 0; i < stored.size; ++i)
			{
				UpdateRecord(stored.buffer[i].name, stored.buffer[i].available);
			}
		}
		else if (mShowingTitle)
		{
			CancelInvoke("TweenTitleOut");
			TweenTitleOut();
		}

		UpdateCapture();
	}

	void TweenFounded ()
	{
		TweenAlpha.Begin(foundedLabel.gameObject, 0.5f, 0f, 6f);
	}

	/// <summary>
	/// Update the capture status of the outpost.
	/// </summary>

	void UpdateCapture ()
	{
		if (mOutpost != null)
		{
			var cap = mOutpost.capturingFaction;

			if (cap != null)
			{
				if (!mShowingCapture)
				{
					mShowingCapture = true;
					capRoot.SetActive(true);
				}

				float prog = mOutpost.captureProgress;
				var tip = (capInfo != null) ? capInfo.GetComponent<UIHoverTooltip>() : null;
				var me = GameFaction.mine;

				// The player's side always sits on the left. If the player captures at progress
				// 0.25, the left bar is 0.25 and the right 0.75; otherwise the bars swap.
				if (cap == me)
				{
					capLeftLabel.text = cap.visibleName;
					capRightLabel.text = mOutpost.factionName;
					capLeftBar.value = prog;
					capRightBar.value = 1f - prog;
				}
				else
				{
					capLeftLabel.text = mOutpost.factionName;
					capRightLabel.text = cap.visibleName;
					capLeftBar.value = 1f - prog;
					capRightBar.value = prog;
				}

				if (mOutpost.IsCloseToCapture(cap.uid))
				{
					if (capInfo != null) capInfo.text = string.Empty;

					if (tip != null)
					{
						// Remaining time scales with the unfinished fraction: progress 0.25 and
						// captureTime 100 give 75, rounded for display.
						float timeLeft = (1f - prog) * mOutpost.captureTime;
						tip.isLocalized = false;
						tip.title = Localization.Get("capProgress");
						tip.text = Localization.Format("capRemaining", GameTools.HighlightText(Mathf.RoundToInt(timeLeft)));
					}
				}
				else
				{
					string text = Localization.Get("capOnHold");

					if (capInfo != null)
					{
						Color c = Color.white;
						// On hold is red when the player is the capturer and green when the player
						// owns the outpost being taken.
						if (cap == me) c = new Color(1f, 0f, 0f);
						else if (mOutpost.faction == me) c = new Color(0.15f, 1f, 0f);
						capInfo.text = (cap == me) ? "(!) " + text + " (!)" : text;
						capInfo.color = c;
					}

					if (tip != null)
					{
						tip.isLocalized = false;
						tip.title = text;
						tip.text = Localization.Get("capOnHoldInfo");
					}
				}
			}
			else if (mShowingCapture)
			{
				mShowingCapture = false;
				capRoot.SetActive(false);
			}
		}
		else if (mShowingCapture)
		{
			mShowingCapture = false;
			capRoot.SetActive(false);
		}
	}

	/// <summary>
	/// Once a second we check to see if the current faction is different than the last one -- the visual info will show the new one.
	/// </summary>

	[DoNotObfuscate]
	void PeriodicUpdate ()
	{
		if (UILoadingScreen.isVisible) return;

		FactionOutpost newOutpost = FactionOutpost.closestToPlayer;

		// Unknown, unrestricted, neutral outposts are only reported when visible. A line from 3
		// units above the player to the outpost is cast if it is longer than 30. A clear line or a
		// hit on this outpost's own object keeps it; terrain, a body without a rigidbody or
		// FactionObject, or another outpost's object or turret hides it for this tick.
		if (newOutpost != null && !newOutpost.isKnownToPlayer && !newOutpost.isRestricted && newOutpost.reactionToPlayer == GameFaction.Reaction.Neutral)
		{
			var player = ControllableEntity.mine;

			if (player != null)
			{
				Vector3 from = player.trans.position + Game.upDirection * 3f;
				if (mHitMask == -1) mHitMask = LayerMask.GetMask("Terrain", "Structural", "Platform", "Default");

				RaycastHit hit;
				Vector3 to = newOutpost.trans.position + Game.upDirection;
				Vector3 dir = to - from;
				float mag = dir.magnitude;

				if (mag > 30f && Physics.Raycast(from, dir / mag, out hit, mag, mHitMask, QueryTriggerInteraction.Ignore))
				{
					var col = hit.collider;

					if (!col.gameObject.CompareTag("Terrain"))
					{
						var rb = hit.rigidbody;

						if (rb != null)
						{
							var fo = rb.GetComponent<FactionObject>();

							if (fo != null)
							{
								var o = fo as OutpostObject;
								if (o != null && o.outpost != newOutpost) newOutpost = null;

								var t = fo as OutpostTurret;
								if (t != null && t.outpost != newOutpost) newOutpost = null;
							}
							else newOutpost = null;
						}
						else newOutpost = null;
					}
					else newOutpost = null;
				}
			}
			else newOutpost = null;
		}

		// Only a change of outpost runs discovery, credits and founder text; otherwise ShowNow
		// runs again only when faction, name or restricted state changed, and the capture panel is
		// refreshed in any case.
		if (mOutpost != newOutpost)
		{
			mOutpost = newOutpost;

			if (mOutpost != null)
			{
				if (!mOutpost.isKnownToPlayer)
				{
					// Setting the flag first means the discovery message and credits happen once
					// per outpost.
					mOutpost.isKnownToPlayer = true;

					if (!mOutpost.isAlliedToPlayer)
					{
						UIStatusBar.Show(Localization.Format("discoverMsg", mOutpost.localizedName), 3f);

						if (mOutpost.faction != null && !mOutpost.faction.isPlayerFaction)
						{
							MyPlayer.AwardCredits(10.0);
						}
						else if (mOutpost.ownerAccount != MyPlayer.accountID)
						{
							MyPlayer.AwardCredits(1.0, "lastOutD", 5);
						}
					}
					else if (mOutpost.wasFoundedByMe)
					{
						Game.UnlockAchievement("ac1");
					}
				}

				mOutpost.MarkAsKnownToPlayerFaction();
				mOutpost.AddVisitor(TNManager.playerName);
			}

			// Clearing the last faction forces the title to be rebuilt even if the new outpost
			// shares the old faction.
			mLastFaction = null;

			if (newOutpost != null) mFounder = Localization.Format("FoundedBy", mOutpost.founder);

			ShowNow();
		}
		else if (mOutpost != null && (mOutpost.faction != mLastFaction || mOutpost.name != mLastTitle || mOutpost.isRestricted != mLastRestricted))
		{
			ShowNow();
		}
		else UpdateCapture();

		// The vehicle summary takes priority over outpost details whenever the inventory is open
		// or its button is hovered.
		if (showInventoryInfo)
		{
			var v = ControllableEntity.mine;

			if (v != null)
			{
				mVehicle.Append(v.localizedName.ToUpper());
				mVehicle.Append(" [aaaaaa]- ");
				mVehicle.Append(v.factionName.ToUpper());
				mVehicle.Append("[-]\n[cccccc][sup]");
				mVehicle.Append(v.mainPlayer.name);
				mVehicle.Append("[/sup][-]\n");
				mVehicle.Append(InventoryItem.GetQualityString(v.lootTier));
				mVehicle.Append("\n");

				GameTools.AppendStatMinMaxPercent(mVehicle, "(H)", v.currentHP, v.maxHP);
				double regenHP = v.baseHP * v.moddedBaseHullMult * v.moddedRegenAmount * GameServerConfig.hpScale;
				if (regenHP > 0.0) GameTools.AppendStatChange(mVehicle, regenHP);
				mVehicle.Append("\n");

				var shield = v.GetShieldHP(true);

				if (shield.y > 0.0)
				{
					GameTools.AppendStatMinMaxPercent(mVehicle, "(S)", shield.y, shield.z);
					GameTools.AppendStatChange(mVehicle, MathD.Max(0.0, shield.x * v.currentPower.x));
					mVehicle.Append("\n");
				}

				GameTools.AppendStatPower(mVehicle, v.currentPower.y, v.currentPower.z, v.currentPower.x);

				// Calculate weapons damage
				VehicleWeaponTurret turret;
				float totalShortDPS = 0f;
				float totalLongDPS = 0f;

				VehicleAttachmentPoint[] allAttachPoints = v.attachmentPoints;

				// Each weapon adds its average damage, reduced by its falloff in proportion to how
				// much of its range the test distance takes. For damage 10 to 20 (average 15),
				// falloff 0.4 and range 100, the short figure is 12.6 and the long figure is 10.2.
				// Weapons with range below 40 add to neither.
				foreach (VehicleAttachmentPoint point in allAttachPoints)
				{
					turret = point.functionalPart as VehicleWeaponTurret;
					if (turret == null) continue;
					Vector2 damage = turret.finalDamage;
					float oneDamage = (damage.x + damage.y) * 0.5f;
					float damageDropoff = turret.finalDamageLoss;
					float range = turret.finalRange;

					if (range >= 40f)
					{
						if (damageDropoff > 0f)
						{
							totalShortDPS += Mathf.Lerp(oneDamage, oneDamage * (1f - damageDropoff), Mathf.Clamp01(40f / range)); 
						}
						else totalShortDPS += oneDamage;
					}

					if (range >= 80f)
					{
						if (damageDropoff > 0f)
						{
							totalLongDPS += Mathf.Lerp(oneDamage, oneDamage * (1f - damageDropoff), Mathf.Clamp01(80f / range)); 
						}
						else totalLongDPS += oneDamage;
					}
				}

				// Show total theoretical DPS per weapon damage 
				if (totalShortDPS > 0f)
				{
					mVehicle.Append(GameTools.HighlightText("\n(WAR) " + totalShortDPS.ToString("N0")));
					mVehicle.Append(" / (T) @ 67 m");
				}

				if (totalLongDPS > 0f)
				{
					mVehicle.Append(GameTools.HighlightText("\n(WAR) " + totalLongDPS.ToString("N0")));
					mVehicle.Append(" / (T) @ 133 m");
				}

				// Mass
				double totalMass = v.totalMass * 1000.0;
				float load = v.currentLoad;

				mVehicle.Append("\n");
				// The maximum is total mass divided by load, so a load of 0.5 shows a maximum
				// twice the current mass.
				GameTools.AppendStatMinMaxPercent(mVehicle, "(M)", totalMass, totalMass / load, true);

				resourcesLabel.text = mVehicle.ToString();
				// The shared builder is emptied after use, since the next tick appends to it
				// again.
				mVehicle.Length = 0;
				ShowResources(true);
			}
			else ShowResources(false);
		}
		else if (mOutpost)
		{
			// mShowDetails comes from hovering; the long list still falls back to short text when
			// it produces nothing.
			if (mShowDetails) UpdateLongList();
			else UpdateShortList();
		}
		else ShowResources(false);

		if (!mShowOutpost && mOutpost)
		{
			mShowOutpost = true;
			rootTween.PlayForward();
		}
		else if (mShowOutpost && !mOutpost)
		{
			mShowOutpost = false;
			rootTween.PlayReverse();
		}

		// All sorts of achievements get checked here.
		if (mOutpost && mOutpost.faction != null)
		{
			var mine = GameFaction.mine;

			if (mOutpost.faction == mine)
			{
				// Each achievement check is skipped once the achievement is held, which avoids
				// counting every second.
				if (!Game.HasAchievement("ac47"))
				{
					int count = 0;
					var stored = mOutpost.stored;
					if (stored.size > 0)
					{
						stored.Sort(CompareA);

						for (int i = 0; i < stored.size; ++i)
						{
							// Counts stored compounds with a positive amount; the unlock needs at
							// least 15.
							if (stored.buffer[i].available > 0.0) ++count;
						}
					}
					if (count > 14) Game.UnlockAchievement("ac47");
				}

				if (!Game.HasAchievement("ac53"))
				{
					int count = 0;

					// Counts the player's outposts whose active research has progressed past 1.0;
					// the unlock needs at least two.
					for (int i = 0; i < FactionOutpost.list.size; ++i)
					{
						var o = FactionOutpost.list.buffer[i];

						if (o.faction == mine && o.activeResearch != null)
						{
							if (mine.GetResearchProgress(o.activeResearch).x > 1.0)
								++count;
						}
					}

					if (count > 1) Game.UnlockAchievement("ac53");
				}
			}
		}
	}

	void UpdateShortList ()
	{
		GameFaction.Reaction reaction = mOutpost.reactionToPlayer;

		// Creative mode shows the data even when the outpost is not friendly.
		if (reaction == GameFaction.Reaction.Friendly || GameOptions.creativeMode)
		{
			float temp = mOutpost.externalTemperature;

			double power = mOutpost.GetAvailableResource("Power");

			// The power change is red when falling, green with a leading plus when rising, and
			// plain when unchanged.
			if (power != 0.0)
			{
				double delta = UpdateRecord("Power", power);

				if (delta < 0.0)
				{
					mShort.Append("[c][dd0000]");
					mShort.Append(Compound.PowerToString(delta));
					mShort.Append("[-][/c]");
				}
				else if (delta > 0.0)
				{
					mShort.Append("[c][00cc00]+");
					mShort.Append(Compound.PowerToString(delta));
					mShort.Append("[-][/c]");
				}
				else mShort.Append(Compound.PowerToString(delta));
			}

			if (onUpdateShortInfo != null) onUpdateShortInfo(mOutpost, mShort);

			// An empty result fades the label out instead of showing an empty box.
			if (mShort.Length != 0)
			{
				resourcesLabel.text = mShort.ToString();
				mShort.Length = 0;
				ShowResources(true);
			}
			else ShowResources(false);
		}
		else
		{
			resourcesLabel.text = Localization.Get("NoTradeInfo");
			ShowResources(true);
		}
	}

	/// <summary>
	/// Both comparers sort by localized display name, so order follows the player's language.
	/// </summary>
	static int CompareA (StoredCompound a, StoredCompound b) { return Localization.Get(a.name).CompareTo(Localization.Get(b.name)); }
	static int CompareB (ExtractableResource a, ExtractableResource b) { return Localization.Get(a.name).CompareTo(Localization.Get(b.name)); }

	/// <summary>
	/// Builds two texts in one pass: a detailed block in mLong and a single power or no-trade line
	/// in mShort, then shows one of them and empties both.
	/// </summary>
	void UpdateLongList ()
	{
		GameFaction.Reaction reaction = mOutpost.reactionToPlayer;

		mLong.Append(mOutpost.localizedName.ToUpper());
		mLong.Append(" [aaaaaa]- ");
		mLong.Append(mOutpost.factionName.ToUpper());
		mLong.Append("[-]\n[cccccc][sup]");
		mLong.Append(mFounder);
		mLong.Append("[/sup][-]");

		if (mOutpost.isRestricted)
		{
			if (reaction == GameFaction.Reaction.Hostile)
			{
				// Hostile viewers get the restricted notice in red; others get it plain.
				mLong.Append("\n\n[c][dd0000]* "); GameTools.AppendLocalized(mLong, "RestrictedRegion"); mLong.Append(" *[-][/c]\n");
			}
			else
			{
				mLong.Append("\n* "); GameTools.AppendLocalized(mLong, "RestrictedRegion"); mLong.Append(" *\n");
			}
		}

		if (reaction == GameFaction.Reaction.Friendly || GameOptions.creativeMode)
		{
			float temp = mOutpost.externalTemperature;

			StoredCompound power = mOutpost.GetResourceEx("Power", false);

			if (power.isValid)
			{
				// Append writes the power row into mLong and returns its change, which also
				// colours the short line.
				double delta = Append(mLong, power, temp);

				if (delta < 0.0)
				{
					mShort.Append("[c][dd0000]");
					mShort.Append(Compound.PowerToString(delta));
					mShort.Append("[-][/c]");
				}
				else if (delta > 0.0)
				{
					mShort.Append("[c][00cc00]+");
					mShort.Append(Compound.PowerToString(delta));
					mShort.Append("[-][/c]");
				}
				else mShort.Append(Compound.PowerToString(delta));
			}

			var stored = mOutpost.stored;

			if (stored.size > 0)
			{
				stored.Sort(CompareA);

				for (int i = 0; i < stored.size; ++i)
				{
					// Power is skipped here because it was written first, above the sorted list.
					if (stored.buffer[i].name != "Power")
						Append(mLong, stored.buffer[i], temp);
				}
			}

			int buildLimit = GameServerConfig.maxBuildings;

			// With a building limit, piece count and, for the player's own outposts, the outpost
			// count share one italic block; without a limit only the outpost count is shown.
			if (buildLimit > 0)
			{
				mLong.Append("\n\n[i]");
				GameTools.AppendLocalizedFormat(mLong, "minMaxPieces", mOutpost.CountBuildings(), buildLimit);

				if (mOutpost.faction != null && mOutpost.faction == GameFaction.mine)
				{
					mLong.Append("\n");
					GameTools.AppendLocalizedFormat(mLong, "OutpostCount", FactionOutpost.CountPlayerOutposts(), GameServerConfig.playerOutposts);
				}

				mLong.Append("[/i]");
			}
			else if (mOutpost.faction != null && mOutpost.faction == GameFaction.mine)
			{
				mLong.Append("\n\n[i]");
				GameTools.AppendLocalizedFormat(mLong, "OutpostCount", FactionOutpost.CountPlayerOutposts(), GameServerConfig.playerOutposts);
				mLong.Append("[/i]");
			}
		}
		else
		{
			string text = Localization.Get("NoTradeInfo");
			mLong.Append("\n");
			mLong.Append(text);
			mShort.Append(text);
		}

		var env = mOutpost.environment;
		var mine = GameFaction.mine;

		if (env.size > 0)
		{
			env.Sort(CompareB);

			int count = 0;
			int firstIndex = -1;

			for (int i = 0; i < env.size; ++i)
			{
				var er = env.buffer[i];
				var c = er.compound;

				// Show all gases, and liquids
				if (c.isTangible && er.value <= 20000.0) continue;

				// If the player hasn't yet researched this tech, don't show this resource
				if (!string.IsNullOrEmpty(c.tech) && (mine == null || !mine.HasTech(c.tech))) continue;

				++count;
				if (firstIndex == -1) firstIndex = i;
			}

			// Tracks whether the italic block has started, so later items are prefixed with a
			// comma and the block is closed with a single tag.
			bool showComma = false;

			// The count decides only whether the outpost's environment text is shown.
			if (count > 0)
			{
				string envText = mOutpost.environmentContains;

				if (envText != null)
				{
					showComma = true;
					mLong.Append("\n\n[i]");
					mLong.Append(envText);
				}
			}

			bool labExists = false;

			foreach (ScienceLabObject lab in ScienceLabObject.list)
			{
				// Pollution and tree lines need a lab of this outpost with condition above 0.1.
				if (lab.outpost == mOutpost && lab.condition > 0.1f)
				{
					labExists = true;
					break;
				}
			}

			if (labExists)
			{
				// Pollution is a 0 to 1 fraction of the maximum: 0.42 is shown as 42%.
				double pollution = MathD.Clamp01(Pollution.Sample(mOutpost) / Pollution.maxPollution);

				if (pollution > 0.01)
				{
					if (!showComma) { showComma = true; mLong.Append("\n\n[i][c][ee5500]"); } else mLong.Append(", [c][ee5500]");
					var pol = Compound.GetTaggedText("Pollution", 293.15);
					mLong.Append(pol);
					mLong.Append(" (");
					mLong.Append((pollution * 100.0).ToString("N0"));
					mLong.Append("%");

					// The trend marker compares with the last shown value; the -1 start value
					// means the first reading shows no trend. The stored value is kept when
					// switching outposts and is updated only when pollution is above 1%.
					if (mLastPollution < 0.0 || mLastPollution == pollution)
					{
						mLong.Append(")[-][/c]");
					}
					else if (mLastPollution < pollution)
					{
						mLong.Append("[-] (UPN)[ee5500])[-][/c]");
					}
					else mLong.Append("[-] (DNY)[ee5500])[-][/c]");
					mLastPollution = pollution;
				}

				int trees = mOutpost.treeCount;
				double co2 = -mOutpost.treeCO2absorption;

				if (trees > 0)
				{
					if (!showComma) { showComma = true; mLong.Append("\n\n[i]"); } else mLong.Append(", ");
					mLong.Append(Localization.Format("TreesX", trees, GameTools.HighlightText(co2.ToString("N2"), "00cc00")));
				}
			}

			if (showComma) mLong.Append("[/i]");
		}

		var player = ControllableEntity.mine;

		// If the player has a weapon selected and the outpost can be attacked, show this info
		if (player != null && player.hasWeapons && player.worthAttacking &&
			GameServerConfig.pvp != GameServerConfig.PvP.Always)
		{
			if (!mOutpost.CanBeCapturedBy(player))
			{
				// Integer division rounds down to whole hours: 7300 seconds gives 2, and with 6
				// safe hours the HUD shows 4 remaining.
				long lastHours = mOutpost.timeSinceAlliedVisit / 3600L;
				int minHours = GameServerConfig.pvpSafeHours;

				if (lastHours < minHours)
				{
					if (mLong.Length != 0) mLong.Append("\n\n");
					mLong.Append("[i]");
					mLong.Append(Localization.Format("pvpSafeHUD", GameTools.HighlightText((minHours - lastHours).ToString())));
					mLong.Append("[/i]");
				}
			}
			else if (mOutpost.isHQ)
			{
				mLong.Append("[i]");
				mLong.Append(Localization.Get("pvpSafeHQ"));
				mLong.Append("[/i]");
			}
		}

		if (onUpdateShortInfo != null) onUpdateShortInfo(mOutpost, mShort);
		if (onUpdateLongInfo != null) onUpdateLongInfo(mOutpost, mLong);

		// The long text is used only while details are requested and it has content.
		StringBuilder final = (mShowDetails && mLong.Length > 0) ? mLong : mShort;

		if (final.Length != 0)
		{
			resourcesLabel.text = final.ToString();
			ShowResources(true);
		}
		else ShowResources(false);
		// Both builders are emptied even when the short text was not shown, so nothing piles up
		// over ticks.
		mShort.Length = 0;
		mLong.Length = 0;
	}

	/// <summary>
	/// Fades the label in or out and does nothing if it is already in that state.
	/// </summary>
	void ShowResources (bool state)
	{
		if (state)
		{
			if (!mShowingInfo)
			{
				mShowingInfo = true;
				TweenAlpha.Begin(resourcesLabel.gameObject, 0.15f, 1f, 0f);
			}
		}
		else if (mShowingInfo)
		{
			mShowingInfo = false;
			TweenAlpha.Begin(resourcesLabel.gameObject, 0.15f, 0f, 0f);
		}
	}

	/// <summary>
	/// Show a single resource.
	/// </summary>

	double Append (StringBuilder sb, StoredCompound r, float kelvin)
	{
		double delta = UpdateRecord(r.name, r.available);

		if (delta != 0.0 || r.available > 0.0)
		{
			sb.Append("\n");

			// Fill level is amount over capacity: 80 of 100 is 0.8, shown as 80%.
			double filled = r.available / r.capacity;
			bool useColor = false;

			if (r.name != "Power")
			{
				// Warning colours for all but power: when rising, red above 95% and orange above
				// 75%; when falling, red below 5% and orange below 25%.
				if (delta > 0.0)
				{
					if (filled > 0.95)
					{
						useColor = true;
						sb.Append("[c][dd0000]");
					}
					else if (filled > 0.75)
					{
						useColor = true;
						sb.Append("[c][dd7700]");
					}
				}
				else if (delta < 0.0)
				{
					if (filled < 0.05)
					{
						useColor = true;
						sb.Append("[c][dd0000]");
					}
					else if (filled < 0.25)
					{
						useColor = true;
						sb.Append("[c][dd7700]");
					}
				}
			}

			sb.Append((filled * 100.0).ToString("N0"));
			sb.Append("%");

			// The colour tag is closed only when one was opened, so that other text is not
			// recoloured.
			if (useColor)
			{
				sb.Append("[-][/c]");
			}

			sb.Append(" - ");
			sb.Append(Compound.GetResourceText(r.name, r.available, delta, kelvin, true));
		}
		return delta;
	}

	void TweenTitleOut ()
	{
		mShowingTitle = false;
		titleTween.onFinished.Clear();
		titleTween.PlayReverse();
		// HideTween is hooked after reverse play starts, so the title is deactivated only once
		// fully faded.
		EventDelegate.Set(titleTween.onFinished, HideTween);
	}

	void HideTween () { titleRoot.SetActive(false); }

	void OnHoverInfo (GameObject go, bool isOver)
	{
		// Setting this first means the update below already builds the detailed text.
		mShowDetails = isOver;

		// We want the info displayed right away if the inventory window is not open
		if (!UIInventory.isOpen)
		{
			if (isOver)
			{
				PeriodicUpdate();
			}
			else ShowResources(false);
		}
	}
}

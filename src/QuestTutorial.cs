/*
 * Runs a scripted tutorial as a numbered stage machine. EvaluateCompletion is polled with the
 * player's entity, runs the branch for the current stage, and calls Advance when that stage's
 * condition is met; Advance raises the static stage, marks the next poll as a first frame and
 * syncs. The first poll of a stage places radar markers or hands out items, and later polls repeat
 * UI highlights at most every five seconds. AppendObjectives builds the objective text from the
 * same stage value, and Serialize/Deserialize persist only the stage. Some stages advance from
 * conversation-end callbacks instead of from the poll.
 */
using UnityEngine;
using TNet;

/// <summary>
/// The stage and both spawn flags are static, so they are shared by every instance of this quest
/// and persist across instances within a session (a new tutorial's quest starts the stage at 0);
/// only mStage is written to and read from the save.
/// </summary>
public class QuestTutorial : Quest
{
	/// <summary>
	/// Each flag is set just before its spawn call at the end of EvaluateCompletion, so each
	/// protector is created once even though that method runs on every poll.
	/// </summary>
	[System.NonSerialized] static bool mFinalUfoSpawned = false;
	[System.NonSerialized] static bool mUfoSpawned = false;

	/// <summary>
	/// Step25End sets this five seconds ahead of the current time; stage 26 sets it to 0 once that
	/// moment passes, and 0 stops the UFO conversation from being requested again.
	/// </summary>
	float mFinalUfoDelay = -1f;
	[System.NonSerialized] static int mStage = 0;

	/// <summary>
	/// Time.time after which the next highlight pass may run; Deserialize resets it to 0 so the
	/// first poll after a load highlights at once.
	/// </summary>
	float mNextHighlight = 0f;

	/// <summary>
	/// True after construction and after each Advance; the next EvaluateCompletion reads it once
	/// and clears it, so each stage sees exactly one first frame.
	/// </summary>
	bool mFirstFrame = true;
	bool mEquipped = false;
	/// <summary>
	/// Stage 0 scanner prompt state: 0 not yet prompted, 1 told to activate the scanner, 2 scanner
	/// active and radar skill highlighted, -1 radar seen on cooldown so prompting stops.
	/// </summary>
	int mScannerStage = 0;

	/// <summary>
	/// Positions given to Mark for the wreck (stage 0), the titanium (stage 5) and the outpost
	/// (stages 6 and 25).
	/// </summary>
	Vector2D mWreckPosition = new Vector2D(-296.46, 491);
	Vector2D mTitaniumPosition = new Vector2D(-290.5, 506.6);
	Vector2D mOutpostPosition = new Vector2D(12, -3.9);

	/// <summary>
	/// Tutorial progress.
	/// </summary>

	static public int stage { get { return mStage; } }

	/// <summary>
	/// A new tutorial begins at its first stage (one loaded takes its saved stage).
	/// </summary>

	public QuestTutorial () { mStage = 0; }

	/// <summary>
	/// Assign an internal ID.
	/// </summary>

	protected override void OnInit ()
	{
		base.OnInit();
		name = "Tutorial";
		text = "qt00i";
		canAbandon = false;
	}

	/// <summary>
	/// Save the quest data to the specified data node.
	/// </summary>

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		// Stored as a byte, so stages above 255 would not round-trip; the shown stages stop at 28.
		node.SetChild("stage", (byte)mStage);
	}

	/// <summary>
	/// Retrieve quest information from the data node.
	/// </summary>

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		mStage = node.GetChild<byte>("stage");
		mNextHighlight = 0f;
		// Builds a two-digit intro key from the loaded stage, e.g. stage 3 gives "qt03i" and stage
		// 12 gives "qt12i".
		string key = mStage < 10 ? "qt0" + mStage + "i" : "qt" + mStage + "i";
		// The intro is shown only when Get returns something other than the key itself, so a stage
		// without an intro line keeps the current text and says nothing.
		if (key != Localization.Get(key, false))
		{
			text = key;
			Say(key);
		}
	}

	void Say (string s)
	{
		// Every tutorial message is posted to chat with a localized "Tutorial" label and a note
		// sound.
		UIGameChat.AddCurrent("/!\\ [" + Localization.Get("Tutorial", true) + "]: " + Localization.Get(s, true));
		GameAudio.PlayNoteSound();
	}

	/// <summary>
	/// Called when something gets killed.
	/// </summary>

	public override void OnKill (ControllableEntity v)
	{
		TutorialPOI poi = v.GetComponent<TutorialPOI>();

		// Only a kill of a point of interest tagged with the current stage advances; kills of
		// points left over from other stages are ignored.
		if (poi != null && poi.stage == mStage)
		{
			Advance();
		}
	}

	/// <summary>
	/// Advance the stage.
	/// </summary>

	public void Advance ()
	{
		++mStage;
		// Makes the next EvaluateCompletion treat the new stage as freshly entered, so its
		// markers, items and first highlight happen on that poll.
		mFirstFrame = true;
		Sync();
	}

	/// <summary>
	/// Advance when at the specified stage.
	/// </summary>

	public void Advance (int stage)
	{
		// Lets callers advance only from an expected stage, so a repeated call cannot skip ahead;
		// e.g. Advance(8) while at stage 9 does nothing.
		if (mStage == stage) Advance();
	}

	/// <summary>
	/// Determine how much progress has been made.
	/// -1 means the quest failed, 0-99 is a percentage of completion, 100 or above means it has been completed.
	/// </summary>

	public override int EvaluateCompletion (ControllableEntity v)
	{
		float time = Time.time;
		// Captured before clearing so the branch below still sees the first frame even if it calls
		// Advance, which sets mFirstFrame again for the next stage.
		bool firstFrame = mFirstFrame;
		if (mFirstFrame) mFirstFrame = false;
		bool highlightAllowed = false;

		// Highlights run on a stage's first frame and then once every five seconds;
		// highlightAllowed lets each branch repeat its own hints at the same rate.
		if (firstFrame || mNextHighlight < time)
		{
			mNextHighlight = time + 5f;
			TutorialPOI.Highlight(mStage);
			UITutorialPOI.Highlight(mStage);
			highlightAllowed = true;
		}

		switch (mStage)
		{
			// Fly to the mining spot
			case 0:
			{
				// Advance does not leave the branch, so the rest of this case still runs once with
				// the old stage's logic on this poll.
				if (TutorialPOI.GetDistanceTo(0) < 20f)
					Advance();

				if (firstFrame)
				{
					Mark(mWreckPosition, Localization.Get("Destination"));
					// Give the player a Scanner
					v.GetAttachmentPoint("ap1").item = new InventoryItem("Part Scanner A0");
				}
				else if (highlightAllowed && mScannerStage != -1 && !UITutorialManager.isShowing) 
				{
					if (mScannerStage == 2)
					{
						var skill = v.GetSkill<SkillRadar>();

						// A radar skill on cooldown is taken as proof it has been used, which ends
						// the scanner prompts for good.
						if (skill.remainingCooldown > 0f)
						{
							mScannerStage = -1;
						}
						else
						{
							UISkillBar.Highlight("SkillRadar");
						}
					}
					else
					{
						 var point = v.FindAttachedPart("Part Scanner A0");

						 // Activating the scanner moves the prompt to stage 2; until then the
						 // part's skill-bar slot keeps being highlighted and qt00a is said only
						 // once.
						 if (point.isActive)
						 {
						 	mScannerStage = 2;
						 	Say("qt00b");
						 }
						 else
						 {
						 	if (mScannerStage == 0)
						 	{
						 		mScannerStage = 1;
						 		Say("qt00a");
						 	}
						 	UISkillBar.Highlight(point.uniqueID);
						 }
					}
				}
				break;
			}
			// Mine the resource
			case 1:
			{
				Unmark();

				// The stage-1 point of interest disappearing means the resource has been mined.
				if (TutorialPOI.Find(1) == null)
				{
					Advance();
				}
				else if (highlightAllowed)
				{
					UISkillBar.Highlight("SkillGatherItem");
				}
				break;
			}
			// Open the inventory to examine the mined resource
			case 2:
			{
				if (UIInventory.IsOpen(ControllableEntity.mine))
					Advance();
				break;
			}
			// Equip the part
			case 3:
			{
				if (v.IsPartEquipped("Part Turret M0"))
				{
					Advance();
				}
				else if (highlightAllowed)
				{
					UIInventory inv = UIInventory.GetIfOpen(v);

					if (inv != null)
					{
						inv.Highlight("Part Turret M0");
						inv.Highlight("ap0");
					}
				}
				break;
			}
			// Activate the part
			case 4:
			{
				if (v.IsPartActive("Part Turret M0"))
				{
					Advance();
				}
				else if (highlightAllowed)
				{
					var vap = v.FindAttachedPart("Part Turret M0");
					
					if (vap != null)
						UISkillBar.Highlight(vap.uniqueID);
				}
				break;
			}
			// Refine the mined titanium
			case 5:
			{
				if (firstFrame)
				{
					Mark(mTitaniumPosition, Localization.Get("Ti"));
				}

				// The code reads TestAdjustResource as the fraction of the requested amount that
				// could be removed, 1 meaning all of it; 1000 Ti advances, while at least 50 Ti
				// only clears the marker.
				if (v.TestAdjustResource("Ti", -1000f) == 1f)
				{
					Advance();
				}
				else if (v.TestAdjustResource("Ti", -50f) >= 1f)
				{
					Unmark();
				}
				break;
			}
			// Fly back to the outpost
			case 6:
			{
				if (TutorialPOI.GetDistanceTo(6) < 20f)
					Advance();

				if (firstFrame)
				{
					Mark(mOutpostPosition, Localization.Get("Destination"));;
				}
				break;
			}
			// Donate the refined titanium
			case 7:
			{
				Unmark();

				// Needs the current stage's point of interest to sit on an outpost object, checked
				// inside OutpostContains.
				if (OutpostContains(1000f, "Ti"))
				{
					DisplayConversation("TutorialB", "Tutorial");
					Advance();
				}
				else
				{
					UIInventory inv = UIInventory.GetIfOpen(v);

					if (inv != null)
					{
						// Tags every titanium container that lacks one with a point of interest
						// for this stage, so the periodic TutorialPOI.Highlight can point at it.
						foreach (var co in ContainerObject.list)
						{
							if (co.capacity.name == "Ti")
							{
								var poi = co.GetComponent<TutorialPOI>();

								if (poi == null)
								{
									poi = co.gameObject.AddComponent<TutorialPOI>();
									poi.stage = mStage;
								}
							}
						}

						if (highlightAllowed) inv.Highlight("Ti");
					}
					else
					{
						// With the inventory closed, the stage's point of interest is removed and
						// the hint points at the Inventory key binding instead.
						TutorialPOI ic = TutorialPOI.Find(mStage);
						if (ic) Destroy(ic);

						if (highlightAllowed)
						{
							// Make sure the inventory is visible
							GameObject go = UIKeyBinding.Find("Inventory").gameObject;
							UIPointOfInterest.Add(go.transform, new Vector3(25f, 0f, 0f), -90f);
						}
					}
				}
				break;
			}
			// Wait until the building UI window is open
			case 8:
			{
				UIPanel p = UIWindow.current;

				if (p != null && p.name == "[5] Builder")
				{
					Advance();
				}
				break;
			}
			// Highlight the science lab
			case 9:
			{
				if (highlightAllowed)
				{
					UICraftableObjectList.Highlight("world", "generator", "Science Lab 00");
				}
				break;
			}
			// Drain the outpost of 3000 Cu
			case 10:
			{
				double cu = 3000f;
				var c = FactionOutpost.closestToPlayer;
				double rem = v.TestAdjustResource("Cu", -cu);
				// Sums the fractions available from the vehicle and the closest outpost; e.g. 0.6
				// carried plus 0.4 stored reaches 1 and advances.
				rem += (c == null ? 0 : c.TestAdjustResource("Cu", -cu));

				if (rem >= 1f) Advance();
				break;
			}
			// Drain the outpost of 4000 Si
			case 11:
			{
				double si = 4000f;
				var c = FactionOutpost.closestToPlayer;
				double rem = v.TestAdjustResource("Si", -si);
				rem += (c == null ? 0 : c.TestAdjustResource("Si", -si));

				if (rem >= 1f) Advance();
				else if (firstFrame)
				{
					Mark(new Vector2D(69f, 36f), Localization.Get("Si"));
				}
				break;
			}
			// Drain the outpost of 5000 Al
			case 12:
			{
				double al = 5000f;

				double rem = v.TestAdjustResource("Al", -al);
				// Unlike stages 10 and 11, only the player's vehicle is checked here.
				if (rem >= 1f) Advance();
				else if (highlightAllowed)
				{
					foreach (var co in ContainerObject.list)
					{
						if (co.capacity.name == "Al")
						{
							var poi = co.GetComponent<TutorialPOI>();

							if (poi == null)
							{
								poi = co.gameObject.AddComponent<TutorialPOI>();
								poi.stage = mStage;
							}

							// firstFrame is only true here when the stage's first poll also passes
							// the highlight gate, which it always does, so each aluminium
							// container gets a marker on entry.
							if (firstFrame)
							{
								Mark(new Vector2D(co.truePosition.x, co.truePosition.z), Localization.Get("Al"));
							}
						}
					}
				}
				break;
			}
			// Wait until the inventory is open
			case 13:
			{
				Unmark();

				if (UIInventory.IsOpen(ControllableEntity.mine))
				{
					Advance();
				}
				break;
			}
			// Pull out 5000 metal
			case 14:
			{
				double metal = 5000f;

				if (highlightAllowed)
				{
					UIInventory inv = UIInventory.GetIfOpen(v);

					if (inv != null)
					{
						inv.Highlight("Al");
					}
				}

				double rem = v.TestAdjustResource("Metal", -metal);

				if (rem >= 1f) Advance();
				break;
			}
			// Wait until the science lab has been built
			case 15:
			{
				if (HasScienceLab(FactionOutpost.closestToPlayer))
				{
					Advance();
				}
				else
				{
					UIPanel p = UIWindow.current;

					if (p != null && p.name == "[5] Builder")
					{
						if (highlightAllowed)
						{
							UICraftableObjectList.Highlight("world", "generator", "Science Lab 00");
						}
					}
					else if (highlightAllowed)
					{
						UIPointOfInterest.Add(UIKeyBinding.Find("Build").transform, new Vector3(25f, 0f), -90f);
					}
				}
				break;
			}
			// Wait until the player opens the tech tree and selects a tech
			case 16:
			{
				if (firstFrame) TNManager.SetPlayerData("muteTech", null);
				UIPanel p = UIWindow.current;
				if (p != null && p.name == "[12] Research Window") Advance();
				break;
			}
			// Wait until flight technology is being researched, and advance the time so that it becomes night
			case 17:
			{
				var outpost = FactionOutpost.closestToPlayer;

				if (outpost != null)
				{
					Technology tech = outpost.activeResearch;

					if (tech != null && tech.name == "Flight 1")
					{
						// Starts the time change that stage 18 waits on through
						// PlanetaryCycle.isAnimating.
						PlanetaryCycle.AdvanceTime(21f, 3f, true);
						Advance();
					}
				}
				break;
			}
			// Wait until the time has advanced and flight technology is set
			case 18:
			{
				if (!PlanetaryCycle.isAnimating)
				{
					var f = v.faction;
					var outpost = FactionOutpost.closestToPlayer;
					// Science is added on each poll after the animation ends until the faction
					// reports Flight 1.
					if (outpost != null) outpost.AdjustScience(69000, true);

					if (f != null && f.HasTech("Flight 1"))
					{
						outpost.AdjustResource("Si", 5000f, false, true);
						outpost.AdjustResource("Cu", 1000f, false, true);
						Advance();
					}
				}
				break;
			}
			// Wait until the flying vehicle has been built
			case 19:
			{
				// Advance runs before the tag is added, so the new vehicle's point of interest
				// carries stage 20, the stage it is used for.
				ControllableEntity v2 = ControllableEntity.FindClosestVacant(v.truePosition, v.factionID);

				if (v2 != null && v2.prefab == "Vehicle C0")
				{
					Advance();

					var poi = v2.GetComponent<TutorialPOI>();

					if (poi == null)
					{
						poi = v2.gameObject.AddComponent<TutorialPOI>();
						poi.stage = mStage;
					}
				}
				else
				{
					UIPanel p = UIWindow.current;

					if (p != null && p.name == "[5] Builder")
					{
						if (highlightAllowed)
						{
							UICraftableObjectList.Highlight("vehicle", "air", "Vehicle C0");
						}
					}
					else if (highlightAllowed)
					{
						UIPointOfInterest.Add(UIKeyBinding.Find("Build").transform, new Vector3(25f, 0f), -90f);
					}
				}
				break;
			}
			case 20:
			{
				// mEquipped makes the loadout and items a one-time grant; the stage itself
				// advances in Step20End when the conversation ends.
				if (!mEquipped)
				{
					if (v.prefab == "Vehicle C0")
					{
						mEquipped = true;
						v.GetAttachmentPoint("ap0").item = new InventoryItem("Part Turret B0");
						v.GetAttachmentPoint("ap1").item = new InventoryItem("Part Turret B0");
						v.GetAttachmentPoint("i0").item = new InventoryItem("Part Computer A1");
						v.GetAttachmentPoint("i1").item = new InventoryItem("Part Computer A1");
						v.GetAttachmentPoint("apA").item = new InventoryItem("Part Armor A6");
						v.GetAttachmentPoint("apG").item = new InventoryItem("Part Generator A1");
						v.GetAttachmentPoint("apG1").item = new InventoryItem("Part Generator A1");
						v.GetAttachmentPoint("apB").item = new InventoryItem("Part Turbine A2");

						v.inventory.AddItem(new InventoryItem("N2H4O3", 250f), null, true, false);
						v.inventory.AddItem(new InventoryItem("Metal", 1000f), null, true, false);

					
						if (!UIConversationWindow.isVisible)
						{
							DisplayConversation("TutorialC", "Tutorial", Step20End);
						}
					}

					UITutorialManager.isEnabled = true;
				}
				break;
			}
			// Drain 500 Metal
			case 21:
			{
				double metal = 500f;

				double rem = v.TestAdjustResource("Metal", -metal);

				if (rem >= 1f)
				{
					Advance();
				}

				break;
			}
			// Wait until we are near the target area
			case 22:
			{
				if (TutorialPOI.GetDistanceTo(22) < 150)
				{
					Advance();
				}
				else if (firstFrame)
				{
					Mark(new Vector2D(100, 1200), Localization.Get("target"));
				}
				
				break;
			}
			case 23:
			{
				Unmark();

				if (v.IsSkillActive<SkillCombatAI>())
				{
					Advance();
				}
				else if (highlightAllowed)
				{
					UISkillBar.Highlight("SkillCombatAI");
				}

				break;
			}
			// AI enables
			case 24:
			{
				if (highlightAllowed)
				{
					// The protector is set as a threat only when both turret slots are active;
					// otherwise the inactive slots are highlighted.
					bool highlightUfo = true;

					if (!v.GetAttachmentPoint("ap0").isActive)
					{
						UISkillBar.Highlight("ap0");
						highlightUfo = false;
					}

					if (!v.GetAttachmentPoint("ap1").isActive)
					{
						UISkillBar.Highlight("ap1");
						highlightUfo = false;
					}

					if (highlightUfo)
					{
						var protec = ControllableEntity.Find("Protector A1");

						if (protec != null)
						{
							ControllableEntity.mine.AddThreat(protec, 0, 20);
						}
					}
				}
				break;
			}
			// Wait until we are near the outpost, and spawn the protector C0 there
			case 25:
			{
				if (TutorialPOI.GetDistanceTo(25) < 30)
				{
					// The conversation is requested on each poll within range while no
					// conversation is visible; Step25End advances when it ends.
					if (!UIConversationWindow.isVisible)
					{
						DisplayConversation("TutorialD", "Tutorial", Step25End);
					}
				}
				else if (firstFrame)
				{
					Mark(mOutpostPosition, Localization.Get("Destination"));
				}
				break;
			}
			// Wait a moment, then show the UFO conversation
			case 26:
			{
				if (mFinalUfoDelay != 0f && Time.time > mFinalUfoDelay)
				{
					mFinalUfoDelay = 0f;

					if (!UIConversationWindow.isVisible)
					{
						DisplayConversation("TutorialUFO", "ufo", Step26End);
					}
				}
				break;
			}
			// Wait until the user dies
			case 27:
			{
				if (v.isDestroyed)
				{
					Complete();
				}
				break;
			}
		}
		
		// Runs on every poll at any stage: rain within 150 units of the stage-22 point, clear
		// weather elsewhere.
		if (TutorialPOI.GetDistanceTo(22) >= 150) Weather.instance.type = Weather.Type.Clear;
		else
		{
			if(TutorialPOI.GetDistanceTo(22) < 150 && Weather.instance.type != Weather.Type.Rain) Weather.instance.type = Weather.Type.Rain;
		}

		// Each spawn needs the stage reached, the distance met and its flag still clear.
		if (!mUfoSpawned && TutorialPOI.GetDistanceTo(22) < 300 && mStage >= 22)
		{
			mUfoSpawned = true;
			SpawnProtector();
		}

		if (!mFinalUfoSpawned && TutorialPOI.GetDistanceTo(25) < 350 && mStage >= 25)
		{
			mFinalUfoSpawned = true;
			SpawnProtectorC0();
		}
		// Progress is never reported as a percentage; the tutorial ends through Complete in stage
		// 27.
		return 0;
	}

	/// <summary>
	/// Show the tutorial completion dialog, disconnecting once it's closed.
	/// </summary>

	protected override void OnComplete (ControllableEntity v)
	{
		// TNManager.Disconnect is the dialog's close callback, so finishing the tutorial leaves
		// the session.
		UIDialogWindow.Show(
			Localization.Get("Tutorial"),
			Localization.Get("qt28i", true),
			TNManager.Disconnect);
	}

	/// <summary>
	/// Modify the text for the objectives to match the current quest state.
	/// </summary>

	public override void AppendObjectives (System.Text.StringBuilder sb, bool isTracker)
	{
		var v = ControllableEntity.mine;
		GameTools.EndLine(sb);

		switch (mStage)
		{
			case 0:
			{
				GameTools.AppendLocalized(sb, "qt00");
				break;
			}
			case 1:
			{
				GameTools.AppendLocalizedFormat(sb, "qt01", Localization.Get("Part Turret M0"));
				break;
			}
			case 2:
			{
				GameTools.AppendLocalized(sb, "qt02");
				break;
			}
			case 3:
			case 4:
			case 5:
			{
				// Stages 3 to 5 share one text chosen from the vehicle's actual part state, so the
				// objective follows what the player has done rather than the stage number.
				if (v != null && v.IsPartEquipped("Part Turret M0"))
				{
					VehicleAttachmentPoint vap = v.FindAttachedPart("Part Turret M0");

					if (vap.isActive)
					{
						double resRequired = 1000f;
						double filled = RemainingResource(v, "Ti", resRequired);
						// Turns the summed fraction into units; e.g. 0.25 of 1000 shows 250, and
						// Min caps a sum above 1, such as 0.8 + 0.6 giving 1400, at 1000.
						filled *= resRequired;

						if (filled == 0f)
						{
							GameTools.AppendLocalizedFormat(sb, "qt05", Compound.GetResourceText("Ti", resRequired));
						}
						else
						{
							GameTools.AppendLocalizedFormat(sb, "qt05", MathD.Min(resRequired, filled).ToString("N0") + " / " + Compound.GetResourceText("Ti", resRequired));
						}
					}
					else
					{
						GameTools.AppendLocalizedFormat(sb, "qt04", Localization.Get("Part Turret M0"));
					}
				}
				else if (v != null && v.InventoryContains("Part Turret M0"))
				{
					GameTools.AppendLocalizedFormat(sb, "qt03", Localization.Get("Part Turret M0"));
				}
				else
				{
					GameTools.AppendLocalizedFormat(sb, "qt01", Localization.Get("Part Turret M0"));
				}
				break;
			}
			case 6:
			{
				GameTools.AppendLocalized(sb, "qt06");
				break;
			}
			case 7:
			{
				GameTools.AppendLocalized(sb, "qt07");
				break;
			}
			case 8:
			{
				GameTools.AppendLocalized(sb, "qt08");
				break;
			}
			case 9:
			{
				GameTools.AppendLocalized(sb, "qt09");
				break;
			}
			case 10:
			{
				double resRequired = 3000f;
				double filled = RemainingResource(v, "Cu", resRequired);
				filled *= resRequired;

				if (filled == 0f)
				{
					GameTools.AppendLocalizedFormat(sb, "qt10", Compound.GetResourceText("Cu", resRequired));
				}
				else
				{
					GameTools.AppendLocalizedFormat(sb, "qt10", MathD.Min(resRequired, filled).ToString("N0") + " / " + Compound.GetResourceText("Cu", resRequired));
				}
				break;
			}
			case 11:
			{
				double resRequired = 4000f;
				double filled = RemainingResource(v, "Si", resRequired);
				filled *= resRequired;

				if (filled == 0f)
				{
					GameTools.AppendLocalizedFormat(sb, "qt11", Compound.GetResourceText("Si", resRequired));
				}
				else
				{
					GameTools.AppendLocalizedFormat(sb, "qt11", MathD.Min(resRequired, filled).ToString("N0") + " / " + Compound.GetResourceText("Si", resRequired));
				}
				break;
			}
			case 12:
			{
				double resRequired = 5000f;
				double filled = v.TestAdjustResource("Al", -resRequired);
				filled *= resRequired;

				if (filled == 0f)
				{
					GameTools.AppendLocalizedFormat(sb, "qt12", Compound.GetResourceText("Al", resRequired));
				}
				else
				{
					// Shows the amount still missing first; e.g. a fraction of 0.3 gives 1500 held
					// and 3500 missing.
					GameTools.AppendLocalizedFormat(sb, "qt12", (resRequired - MathD.FloorToInt(filled)).ToString("N0") + " (" +
						MathD.Min(resRequired, filled).ToString("N0") + " / " + Compound.GetResourceText("Al", resRequired) + ")");
				}
				break;
			}
			case 13:
			{
				GameTools.AppendLocalized(sb, "qt13");
				break;
			}
			case 14:
			{
				double resRequired = 5000f;

				GameTools.AppendLocalizedFormat(sb, "qt14",
					Compound.GetResourceText("Al", resRequired),
					Compound.GetResourceText("Metal", resRequired));
				break;
			}
			case 15:
			{
				GameTools.AppendLocalized(sb, "qt15");
				break;
			}
			case 16:
			{
				GameTools.AppendLocalized(sb, "qt16");
				break;
			}
			case 17:
			{
				GameTools.AppendLocalizedFormat(sb, "qt17", Localization.Get("Flight 1"));
				break;
			}
			case 18:
			{
				GameTools.AppendLocalized(sb, "qt18");
				break;
			}
			case 19:
			{
				GameTools.AppendLocalizedFormat(sb, "qt19", Localization.Get("Vehicle C0"));
				break;
			}
			case 20:
			{
				GameTools.AppendLocalizedFormat(sb, "qt20", Localization.Get("Vehicle C0"));
				break;
			}
			case 21:
			{
				double resRequired = 500f;
				double filled = v.TestAdjustResource("Metal", -resRequired);
				filled *= resRequired;

				if (filled == 0f)
				{
					GameTools.AppendLocalizedFormat(sb, "qt21", Compound.GetResourceText("Metal", resRequired));
				}
				else
				{
					GameTools.AppendLocalizedFormat(sb, "qt21", (resRequired - MathD.FloorToInt(filled)).ToString("N0") + " (" +
						MathD.Min(resRequired, filled).ToString("N0") + " / " + Compound.GetResourceText("Metal", resRequired) + ")");
				}
				break;
			}
			case 22:
			{
				GameTools.AppendLocalized(sb, "qt22");
				break;
			}
			case 23:
			case 24:
			{
				if (!v.IsSkillActive<SkillCombatAI>())
				{
					GameTools.AppendLocalized(sb, "qt23");
				}
				else
				{
					GameTools.AppendLocalized(sb, "qt24");
				}

				break;
			}
			case 25:
			{
				GameTools.AppendLocalized(sb, "qt25");
				break;
			}
			case 26:
			{
				GameTools.AppendLocalized(sb, "qt26");
				break;
			}
			case 27:
			{
				GameTools.AppendLocalized(sb, "qt27");
				break;
			}
			case 28:
			{
				GameTools.AppendLocalized(sb, "qt28");
				break;
			}
		}
	}

	/// <summary>
	/// Whether the specified outpost contains the required amount of the specified resource.
	/// Returns true if that amount can be extracted, false otherwise.
	/// </summary>

	bool OutpostContains (double amount, string res)
	{
		var poi = TutorialPOI.Find(mStage);
		if (poi == null) return false;

		var op = poi.GetComponent<OutpostObject>();
		if (op == null) return false;

		var o = op.outpost;
		if (o == null) return false;

		// True only when the whole amount can be removed, i.e. a fraction of exactly 1.
		var rem = o.TestAdjustResource(res, -amount);
		if (rem == 1f) return true;
		return false;
	}

	/// <summary>
	/// Calculate how much of the required amount it's possible to extract from the nearest outpost / from the player's vehicle.
	/// </summary>

	double RemainingResource (ControllableEntity v, string resource, double expected)
	{
		FactionOutpost o = FactionOutpost.closestToPlayer;
		double rem = v.TestAdjustResource(resource, -expected);
		// Each call contributes up to 1, so the result ranges from 0 to 2 and callers cap it after
		// scaling.
		rem += (o == null ? 0 : o.TestAdjustResource(resource, -expected));
		return rem;
	}

	bool HasScienceLab (FactionOutpost outpost)
	{
		if (outpost == null) return false;

		foreach (ScienceLabObject obj in ScienceLabObject.list)
		{
			// Any lab whose outpost matches counts; a null outpost never has one.
			if (obj.outpost == outpost) return true;
		}
		return false;
	}

	void SpawnProtector ()
	{
		var poi = TutorialPOI.Find(22);
		
		if (poi != null)
		{
			// Spawn the UFO
			Vector3D pos = FloatingOrigin.positionOffset + poi.transform.position;
			pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z) + 1f;

			ControllableEntity.Create("Protector A1", pos, Quaternion.identity, delegate (DataNode data)
			{
				data.SetChild("faction", 1);
				data.SetChild("dps", 0.5f);
				data.SetChild("hps", 0.5f);
				data.GetChild("Attach", true).SetChild("TutorialProtectorA1", true);
			});
		}
	}

	void SpawnProtectorC0 ()
	{
		TutorialPOI poi25 = TutorialPOI.Find(25);
		
		if (poi25 != null)
		{
			// Spawn the UFO
			Vector3D pos = FloatingOrigin.positionOffset + poi25.transform.position;
			pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z) + 3f;
			
			ControllableEntity.Create("Protector C0", pos, Quaternion.identity, delegate (DataNode data)
			{
				data.SetChild("faction", 0);
				data.GetChild("Attach", true).SetChild("TutorialProtectorC0", true);
			});
		}
	}
	
	void DisplayConversation (string filename, string title = "Tutorial", UIConversationWindow.OnConversationEnd end = null)
	{
		// Loads the conversation for the current language and falls back to the English file when
		// it is not found.
		byte[] data = ResourceLoader.LoadBytes("Conversations/" + filename + " - " + Localization.language, true, true, false);

		if (data == null)
		{
			Debug.LogWarning("Tutorial dialog is missing for " + Localization.language + " language");
			data = ResourceLoader.LoadBytes("Conversations/" + filename + " - English", true, true, false);
		}

		DataNode dlgData = DataNode.Read(data);
		UIConversationWindow.Show(Localization.Get(title, true), dlgData, end);
	}
	
	void Step20End (string response)
	{
		UITutorialManager.isEnabled = true;
		Advance();
	}

	void Step25End (string response)
	{
		mFinalUfoDelay = Time.time + 5f;
		
		PlayerVehicleSpawner spawner = GameObject.FindObjectOfType<PlayerVehicleSpawner>();

		if (spawner != null)
		{
			spawner.enabled = false;
		}

		Advance();
	}
	
	void Step26End (string response)
	{
		Advance();
	}

	void Mark (Vector2D pos, string text)
	{
		GameFaction f = GameFaction.mine;

		// Only the first marker's text is compared, so an existing marker with the same label
		// stays where it is.
		if (f.markers.size == 0)
		{
			f.AddMarker(pos, text);
		}
		else if (f.markers.buffer[0].text != text)
		{
			Unmark();
			f.AddMarker(pos, text);
		}

		// Selects the last marker on the radar; the branches above leave at least one in place.
		UIRadar.selectedMarker = f.markers.buffer[f.markers.size - 1];
	}

	void Unmark ()
	{
		GameFaction f = GameFaction.mine;
		if (f.markers.size != 0) f.DeleteAllMarkers();
	}
}

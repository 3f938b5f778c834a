using TNet;
using System.Text;
using UnityEngine;

/// <summary>
/// Game-specific script that needs to be placed on alien artifacts.
/// </summary>

[RequireComponent(typeof(TNObject), typeof(TNBehaviour))]
public class ArtifactObject : GeneratorObject
{
	/// <summary>
	/// Name of the artifact's technology that the players can unlock by studying it.
	/// </summary>

	[Tooltip("Name of the artifact's technology that the players can unlock by studying it")]
	public string techName;

	/// <summary>
	/// If specified, it will be possible to repair this artifact after researching the appropriate technology.
	/// Doing so replaces the artifact with the chosen prefab spawed at its position.
	/// </summary>

	[Tooltip("If specified, it will be possible to repair this artifact after researching the appropriate technology. Doing so replaces the artifact with the chosen prefab spawed at its position.")]
	public string repairedPrefab;

	/// <summary>
	/// Transform where the spawned vehicle will be instantiated after the artifact gets repaired.
	/// </summary>

	[Tooltip("Transform where the spawned vehicle will be instantiated after the artifact gets repaired")]
	public Transform repairTrans;

	/// <summary>
	/// Additional vertical offset to apply to the spawned object when it's repaired.
	/// </summary>

	[Tooltip("Additional vertical offset to apply to the spawned object when it's repaired")]
	public float verticalOffset = 0f;

	/// <summary>
	/// Chance to appear. If 3 artifacts each have a chance of '1', it means they effectively have 1 in 3 chances to appear in the world.
	/// </summary>

	[Header("Artifact Object")]
	[Tooltip("Chance to appear. If 3 artifacts each have a chance of '1', it means they effectively have 1 in 3 chances to appear in the world.")] public float chance = 1f;

	/// <summary>
	/// Whether this type of artifact is discoverable.
	/// </summary>

	[Tooltip("Whether this type of artifact is discoverable")] public bool discoverable = true;

	/// <summary>
	/// Whether the artifact is active at nighttime.
	/// </summary>

	[Tooltip("For active artifacts, determines if they are active at night")] public bool activeAtNight = true;

	/// <summary>
	/// Whether the artifact is active at daytime.
	/// </summary>

	[Tooltip("For active artifacts, determines if they are active during the day")] public bool activeAtDay = true;

	[DoNotObfuscate] protected override bool canOpenColorPicker { get { return false; } }
	[DoNotObfuscate] public override bool showFrequency { get { return false; } }

	/// <summary>
	/// Technology associated with this artifact, if any.
	/// </summary>

	[System.NonSerialized] protected Technology mTech;

	/// <summary>
	/// Technology associated with this artifact, if any.
	/// </summary>

	public Technology technology
	{
		get
		{
			// Only a non-empty name is looked up; a null lookup result is retried on the next
			// access.
			if (string.IsNullOrEmpty(techName)) return null;
			if (mTech == null) mTech = Technology.Get(techName);
			return mTech;
		}
	}

	/// <summary>
	/// Whether the artifact has already been researched.
	/// </summary>

	public bool alreadyResearched
	{
		get
		{
			GameFaction my = GameFaction.mine;
			if (my == null) return false;
			// Without a local faction, the artifact is reported as not researched.
			return my.HasTech(techName);
		}
	}

	/// <summary>
	/// Prefab that gets spawned in this artifact's place when it gets "repaired".
	/// </summary>

	[System.NonSerialized] protected PrefabManager.Prefab mWreck;
	[System.NonSerialized] protected FactionObject mRepairObject;

	/// <summary>
	/// Whether the artifact can be repaired.
	/// </summary>

	public override bool isRepairableByPlayer { get { return mRepairObject != null && alreadyResearched; } }

	/// <summary>
	/// Who found this artifact.
	/// </summary>

	[TNet.GameOption]
	[TNet.ReadOnly]
	[TNet.Validator("discoverable")]
	public string discoveredBy
	{
		get { return Get("discoveredBy", string.Empty); }
		set { Set("discoveredBy", value); }
	}

	/// <summary>
	/// Whether the artifact has been unlocked and is ready to be used.
	/// </summary>

	public bool unlocked
	{
		get
		{
			var fact = faction;
			if (fact == null) return false;
			// An artifact without a tech name counts as unlocked whenever it has a faction.
			return string.IsNullOrEmpty(techName) || fact.HasTech(techName);
		}
	}

	/// <summary>
	/// Resource production (per second).
	/// </summary>

	public override float production
	{
		get
		{
			if (!unlocked) return 0f;
			float p = base.production;
			if (activeAtNight && activeAtDay) return p;
			// Limited to one period, active production applies only in that period, while passive
			// production below is halved instead.
			if (activeAtNight) return (Weather.timeOfDay == Weather.TOD.Night) ? p : 0f;
			if (activeAtDay) return (Weather.timeOfDay != Weather.TOD.Night) ? p : 0f;
			return 0f;
		}
	}

	/// <summary>
	/// Resource passive production (per second).
	/// </summary>

	public override float passiveProduction
	{
		get
		{
			if (!unlocked) return 0f;
			float p = base.passiveProduction;
			if (activeAtNight && activeAtDay) return p;
			// A one-sided artifact gets half its passive rate at all times.
			if (activeAtNight || activeAtDay) return p * 0.5f;
			return 0f;
		}
	}

	/// <summary>
	/// Resource consumption (per second).
	/// </summary>

	public override float consumption
	{
		get
		{
			if (!unlocked) return 0f;
			float p = base.consumption;
			if (activeAtNight && activeAtDay) return p;
			if (activeAtNight) return (Weather.timeOfDay == Weather.TOD.Night) ? p : 0f;
			if (activeAtDay) return (Weather.timeOfDay != Weather.TOD.Night) ? p : 0f;
			return 0f;
		}
	}

	/// <summary>
	/// Resource passive consumption (per second).
	/// </summary>

	public override float passiveConsumption
	{
		get
		{
			if (!unlocked) return 0f;
			float p = base.passiveConsumption;
			if (activeAtNight && activeAtDay) return p;
			if (activeAtNight || activeAtDay) return p * 0.5f;
			return 0f;
		}
	}

	/// <summary>
	/// Get the resource gain or consumption at the specified moment in time.
	/// </summary>

	protected override CompoundRecord GetRes (int offset, bool gain, out bool isCatalyst)
	{
		if (!unlocked)
		{
			isCatalyst = false;
			return default(CompoundRecord);
		}
		return base.GetRes(offset, gain, out isCatalyst);
	}

	/// <summary>
	/// Prepare the object for use.
	/// </summary>

	protected override void Awake ()
	{
		base.Awake();

		if (!string.IsNullOrEmpty(repairedPrefab))
		{
			// Repairable artifacts start nearly at zero HP, so healing them is the repair process
			// and reaching max HP triggers the swap.
			mPercentHP = 0.0001;

			mWreck = PrefabManager.Get(repairedPrefab);

			if (mWreck == null || mWreck.prefab == null)
			{
				Debug.LogError("Unable to find '" + repairedPrefab + "'", this);
			}
			else
			{
				mRepairObject = mWreck.prefab.GetComponent<FactionObject>();

				if (mRepairObject != null)
				{
					var cr = this.cr;

					if (cr != null)
					{
						// When the artifact has no repair cost of its own, it copies the repaired
						// prefab's resources so the repair has a cost.
						if (cr.resources == null || cr.resources.Length == 0)
						{
							var crCopy = mRepairObject.cr;

							if (crCopy != null && crCopy.resources != null && crCopy.resources.Length != 0)
							{
								int size = crCopy.resources.Length;
								cr.resources = new CompoundRecord[size];
								System.Array.Copy(crCopy.resources, cr.resources, size);
							}
							else
							{
								Debug.LogWarning("No resources specified that would repair " + localizedName, this);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Append scan tooltip text to the tooltip string builder.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		if (unlocked) base.AppendTooltipText(sb);

		if (discoverable)
		{
			string who = discoveredBy;

			if (!string.IsNullOrEmpty(who))
			{
				if (sb.Length != 0) sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "discoveredByStat", GameTools.HighlightText(who));
			}
		}
	}

	/// <summary>
	/// Add artifact to the global list.
	/// </summary>

	protected override void OnEnable ()
	{
		base.OnEnable();
		list.Add(this);
	}

	/// <summary>
	/// Remove artifact from the global list.
	/// </summary>

	protected override void OnDisable ()
	{
		base.OnDisable();
		list.Remove(this);
	}

	/// <summary>
	/// Register a repeating invoke for artifact discovery.
	/// </summary>

	public override void OnStart ()
	{
		base.OnStart();

		// Discovery polling runs once a second, starting one second after start.
		if (tno.enabled && discoverable)
		{
			InvokeRepeating("PeriodicCheck", 1f, 1f);
		}
	}

	[DoNotObfuscate] protected void PeriodicCheck ()
	{
		// Don't do anything while joining a game channel
		if (WorldGenerator.instanceID != 0) return;
		if (UILoadingScreen.isVisible || TNManager.IsJoiningChannel(tno.channelID)) return;

		// Cancel the invoke if undiscoverable or already discovered
		if (!discoverable || !string.IsNullOrEmpty(discoveredBy))
		{
			// The invoke stops once discovered, including when another player's discovery arrives
			// through the synced option.
			CancelInvoke("PeriodicCheck");
			return;
		}

		// We need to be controlling something
		ControllableEntity ce = ControllableEntity.controlled;
		if (ce == null) return;

		// Use the center position on the map as the distance check for safety
		Vector3D center = truePosition;

		// If we're too close to the artifact, consider it found
		if (ce.GetDistanceTo(center.x, center.z) < 70f)
		{
			Game.UnlockAchievement("ac29", false);
			UIStatusBar.Show(Localization.Format("discoverMsg", GameTools.HighlightText(localizedName)), 4f);
			// Setting discoveredBy first marks the artifact as found, and then the 50-credit
			// reward is granted.
			discoveredBy = MyPlayer.name;
			CancelInvoke("PeriodicCheck");
			MyPlayer.AwardCredits(50);
		}
	}

	/// <summary>
	/// Apply damage to this object.
	/// </summary>

	public override void ApplyDamage (double amount, DamageResistance.DamageType type, FactionObject source = null, bool crit = false, bool force = false)
	{
		// Healing a tech-locked artifact is ignored unless the healer's faction owns that tech;
		// other damage always passes through.
		if (!string.IsNullOrEmpty(techName) && type == DamageResistance.DamageType.Healing)
		{
			// Only repair if we have the tech for it
			if (source == null) return;
			GameFaction fact = source.faction;
			if (fact == null || !fact.HasTech(techName)) return;
		}
		base.ApplyDamage(amount, type, source, crit, force);
	}

	/// <summary>
	/// Called when the object tries to reach above the max HP. It can be cancelled by making this method do nothing.
	/// </summary>

	protected override void OnReachedMaxHP (ulong srcID)
	{
		FactionObject src = FactionObject.Find(srcID);

		// Find an appropriate object to assign credit to
		if (src == null)
		{
			Vector3 myPos = trans.position;
			float closest = float.MaxValue;

			foreach (ControllableEntity ent in ControllableEntity.list)
			{
				if (ent.mainPlayer == null) continue;
				float dist = ent.GetSqrDistanceTo(myPos);
				if (dist < closest) { closest = dist; src = ent; }
			}
		}

		if (src != null)
		{
			// The spawn uses true world coordinates, adding the floating-origin offset when taken
			// from repairTrans.
			Vector3D pos = repairTrans != null ? FloatingOrigin.positionOffset + repairTrans.position : truePosition;
			Quaternion rot = (repairTrans != null) ? repairTrans.rotation : trans.rotation;

			// Destroy this object at the end of the frame
			tno.DestroySelf();

			if (verticalOffset > 0f)
			{
				pos += Game.upDirection * verticalOffset;
			}

			if (mRepairObject != null)
			{
				ControllableEntity.Create(repairedPrefab, pos, rot,
					delegate(DataNode data)
					{
						data.SetChild("faction", src.factionID);
						// The random wreck value is drawn from 0 up to int.MaxValue, so it always
						// fits the uint cast.
						data.SetChild("wreck", (uint)Random.Range(0, int.MaxValue));
					}, false, false);
			}
			else
			{
				PrefabManager.Create(tno.channelID, repairedPrefab, pos.x, (float)pos.y, pos.z, rot);
			}
		}
		else mPercentHP = 0.99;
	}

	/// <summary>
	/// Show or hide the tooltip.
	/// </summary>

	public override void OnTooltip (bool show)
	{
		if (show)
		{
			StringBuilder sb = new StringBuilder();

			if (mRepairObject != null && alreadyResearched)
			{
				// Don't pay for the "dynamic" cost of the object
				ControllableEntity.examiningWreck = true;
				// The wreck flag and mass stay set only while the repaired object writes its
				// tooltip, so its cost reflects the wreck rather than a new build.
				ControllableEntity.wreckMass = mRb.mass * 1000;

				// Let the faction object fill the tooltip info
				mRepairObject.AppendTooltipText(sb);

				// Back to normal
				ControllableEntity.examiningWreck = false;

				// Description text
				if (!string.IsNullOrEmpty(tooltipKey))
				{
					if (sb.Length != 0) sb.Append("\n\n");
					GameTools.AppendFootnote(sb, tooltipKey);
				}

				// Calculate the repair cost
				CraftingRequirement cr = this.cr;
				if (cr == null) cr = mRepairObject.cr;

				if (cr != null)
				{
					if (sb.Length > 0) sb.Append("\n\n");
					sb.Append("[c][i]");
					GameTools.AppendLocalized(sb, "repairCost");
					sb.Append("[/i][/c]\n");
					// Repair cost scales with missing condition, so a half-repaired wreck lists
					// half the resources.
					sb.Append(CraftingRequirement.ToString(cr.resources, 1f - condition, 1, 1, 0, int.MaxValue));
				}

				UIGameTooltip.Show(null, Color.white, tooltipTitle, null, sb.ToString(), null, false);
			}
			else
			{
				FillTooltipText(sb, null);

				Technology.TechState state = Technology.GetTechState(GameFaction.mine, techName);

				if (state == Technology.TechState.Researched)
				{
					sb.Append("\n\n[i][c][ffcc00]* ");
					sb.Append(Localization.Get("Already researched"));
					sb.Append(" *[-][/c][/i]");
				}
				else if (state == Technology.TechState.NeedsPreReq)
				{
					string req = Technology.GetPrerequisite(GameFaction.mine, techName);
					sb.Append("\n\n[i][c][ffcc00]* ");
					sb.Append(Localization.Format("Technology missing", Localization.Get(string.IsNullOrEmpty(req) ? "Unknown" : req)));
					sb.Append(" *[-][/c][/i]");
				}
				else if (state == Technology.TechState.Researchable)
				{
					sb.Append("\n\n[i][c][00cc00]* ");
					sb.Append(Localization.Get("Researchable"));
					sb.Append(" *[-][/c][/i]");
				}

				UIGameTooltip.Show(null, Color.white, tooltipTitle, null, sb.ToString(), null, false);
			}
		}
		else UIGameTooltip.Hide();
	}

	/// <summary>
	/// Simple list of all known artifacts.
	/// </summary>

	static public List<ArtifactObject> list = new List<ArtifactObject>();
}

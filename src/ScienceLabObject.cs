using UnityEngine;

/// <summary>
/// Script attached to the Science Lab game object. Handles creating the upkeep records.
/// </summary>

public class ScienceLabObject : GeneratorObject
{
	static public TNet.List<ScienceLabObject> list = new TNet.List<ScienceLabObject>();

	protected bool mAllowMining = false;

	public double scienceAmount = 10d;
	public double powerRequired = 25d;

	[TNet.DoNotObfuscate]
	protected bool canEdit { get { return isInteractable && GameFaction.mine != null && (GameOptions.creativeMode || factionID == GameFaction.mine.uid); } }

	/// <summary>
	/// Name of the research that this outpost is currently researching.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("canEdit")]
	protected string research
	{
		get
		{
			var op = outpost;
			if (op == null) return Localization.Get("None");
			Technology tech = op.activeResearch;
			return (tech != null) ? tech.localizedName : Localization.Get("None");
		}
	}

	[TNet.GameOption]
	[TNet.Validator("canEdit")]
	[TNet.OnUpdate("SetProgressText")]
	[TNet.Clamp(0f, 1f)]
	protected float progress
	{
		get
		{
			FactionOutpost op = outpost;
			if (op == null) return 0f;
			Technology tech = op.activeResearch;
			if (tech == null) return 0f;
			GameFaction fac = faction;
			if (fac == null) return 0f;
			TNet.Vector2D val = fac.GetResearchProgress(tech);
			return (val.y == 0d) ? 0f : (float)MathD.Clamp01(val.x / val.y);
		}
	}

	protected string progressText
	{
		get
		{
			FactionOutpost op = outpost;
			if (op == null) return string.Empty;
			Technology tech = op.activeResearch;
			if (tech == null) return string.Empty;
			GameFaction fac = faction;
			if (fac == null) return string.Empty;
			TNet.Vector2D val = fac.GetResearchProgress(tech);
			return (val.y == 0d) ? string.Empty : val.x.ToString("N0") + " / " + val.y.ToString("N0");
		}
	}

	[TNet.DoNotObfuscate]
	protected void SetProgressText (TNet.GameOption opt)
	{
		var tr = opt.uiComponent.transform.Find("Text");
		if (tr == null) return;
		UILabel lbl = tr.GetComponent<UILabel>();
		if (lbl != null) lbl.text = progressText;
	}

	/// <summary>
	/// Whether this object is active and functioning.
	/// </summary>

	public override bool isActive
	{
		get
		{
			FactionOutpost op = outpost;
			if (op == null) return false;
			else return base.isActive && (op.activeResearch != null || op.allowCreditMining);
		}
	}

	/// <summary>
	/// The amount of power we're currently consuming. The more of us there are, the less each lab produces.
	/// </summary>

	[TNet.GameOption(-40)]
	[TNet.Clamp(0f, 1f)]
	[TNet.Validator("isInteractable")]
	[TNet.GameTooltip("sciToolEfficiency")]
	public float efficiency
	{
		get
		{
			// This efficiency multiplier directly impacts how much of the requested power is provided.
			// Desired utilization is essentially the percent of power directed at this building.
			float val = 1f;

			FactionOutpost myOutpost = outpost;
			if (myOutpost == null) return val;

			// How many other sciences are there?
			for (int i = 0; i < list.size; ++i)
			{
				ScienceLabObject s = list.buffer[i];
				if (s == this) continue;
				if (s.outpost == myOutpost)
				{
					// Each other lab at the same outpost scales this lab down, by up to 25 percent
					// at full utilisation and signal. Two such labs give 0.75 × 0.75 = 0.5625.
					val *= Mathf.Lerp(1f, 0.75f, s.desiredUtilization * s.frequencySignal);
				}
			}

			// Apply the pollution multiplier -- linearly interpolate
			val *= NGUIMath.Lerp(1f, pollutionMultiplier, pollutionLevel);

			return val;
		}
	}

	/// <summary>
	/// Calculate the multiplier that will be applied to all resource extraction based on how many sciences there are.
	/// </summary>

	static public float CalculateResourceMultiplier (FactionOutpost outpost)
	{
		if (outpost == null) return 1f;

		float poll = 1f;
		float polLevel = 0f;
		float val = 0f;

		for (int i = 0; i < list.size; ++i)
		{
			ScienceLabObject s = list.buffer[i];
			if (s.outpost == outpost)
			{
				// The first lab at the outpost sets the base of 1 and the pollution values without
				// applying a penalty; each later lab applies the 0.75 lerp.
				if (val == 0f)
				{
					val = 1f;
					poll = s.pollutionMultiplier;
					polLevel = s.pollutionLevel;
				}
				else
				{
					val *= Mathf.Lerp(1f, 0.75f, s.desiredUtilization * s.frequencySignal);
				}
			}
		}

		// No lab at the outpost gives the neutral multiplier of 1.
		if (val == 0f) return 1f;
		// The inverse of the combined penalty. With two labs both at full use, val = 0.75 and the
		// result is about 1.33 before pollution.
		return 1f / (val * NGUIMath.Lerp(1f, poll, polLevel));
	}

	/// <summary>
	/// Production multiplier should equal the current efficiency.
	/// </summary>

	public override float production { get { return efficiency; } }

	/// <summary>
	/// Passive production multiplier is also affected by efficiency, as the lab needs power regardless of being active or not.
	/// </summary>

	public override float passiveProduction { get { return efficiency; } }

	/// <summary>
	/// Whether this science lab will run passively, slowly extracting credits from the outpost.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("canEdit")]
	[TNet.GameTooltip("creditMiningInfo")]
	public bool allowCreditMining
	{
		get { return (mOutpost != null && mOutpost.allowCreditMining); }
		set { if (mOutpost != null) mOutpost.allowCreditMining = value; }
	}

	protected override void OnClick ()
	{
		// Any click other than a right-click opens the research window
		if (UICamera.currentTouchID != -2)
		{
			ChangeResearch();
		}
		else base.OnClick();
	}

	/// <summary>
	/// Function called via the game option on this building.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("canEdit")]
	[TNet.DoNotObfuscate]
	protected void ChangeResearch ()
	{
		// Can't change research on the science object directly -- must do that from the research window
		if (GameWindows.instance != null && GameWindows.instance.research != null)
			UIWindow.Show(GameWindows.instance.research);
	}

	/// <summary>
	/// Function called via the game option on this building.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("canCancelResearch")]
	[TNet.DoNotObfuscate]
	protected void CancelResearch () { outpost.activeResearch = null; }
	[TNet.DoNotObfuscate]
	protected bool canCancelResearch { get { return canEdit && !string.IsNullOrEmpty(outpost.activeResearch); } }

	protected override void Awake()
	{
		base.Awake();
		if (Application.isPlaying) resources = new CompoundRecord[] { new CompoundRecord("Power", -powerRequired) };
	}

	/// <summary>
	/// Outpost that's associated with this science lab has changed.
	/// </summary>

	protected override void OnOutpostChanged () { base.OnOutpostChanged(); UpdateResources(); }

	/// <summary>
	/// Update the resource records for this lab.
	/// </summary>

	public void UpdateResources ()
	{
		// Force an update the next time.
		mBasePower = double.MinValue;

		FactionOutpost op = outpost;
		if (op == null) { resources = new CompoundRecord[] { new CompoundRecord("Power", -powerRequired) }; return; }

		GameFaction gf = op.faction;
		Technology tech = op.activeResearch;

		if (tech != null && gf != null)
		{
			// Calculate the tile's cost
			double cost = tech.CalculateCost(gf);

			// If the tile is not yet complete, add the upkeep costs
			if (cost > 0.0)
			{
				TNet.List<CompoundRecord> reqs = new TNet.List<CompoundRecord>();
				reqs.Add(new CompoundRecord("Power", -powerRequired));

				// Only require the immediate resource cost for research (on top of the power requirement)
				if (tech.resources != null)
				{
					// Per-resource upkeep is scaled by the lab's science share of the total cost,
					// the server cost factor, and growth per tier. A tier 1 tech applies no
					// growth.
					double mult = -scienceAmount / cost * GameServerConfig.techCost;
					mult *= System.Math.Pow(1.0 + GameServerConfig.techInc, tech.tier - 1);

					for (int i = 0; i < tech.resources.size; ++i)
					{
						CompoundRecord rec = tech.resources.buffer[i];
						// Only positive resource entries in the tech add an upkeep record; they
						// are negated through the negative multiplier.
						if (rec.value > 0f) reqs.Add(new CompoundRecord(rec.name, rec.value * mult));
					}
				}

				float fexBonus = 1f;
				if (tech.name == op.inspiredResearch) fexBonus = Technology.inspireBoost;
				// Inspiration and alliance boosts do not stack; the larger one applies.
				if (gf.AllyHasTech(tech.name)) fexBonus = Mathf.Max(fexBonus, Technology.allianceBoost);
				reqs.Add(new CompoundRecord("Science", scienceAmount * fexBonus));
				resources = reqs.ToArray();
				return;
			}
		}

		// Non-repeatable techs and techs with their max tier reached end up here
		if (op.allowCreditMining)
		{
			resources = new CompoundRecord[]
			{
			new CompoundRecord("Power", -powerRequired),
			new CompoundRecord("Credits", 0.5 / 60.0)
			};
		}
		else
		{
			resources = new CompoundRecord[] { new CompoundRecord("Power", -powerRequired) };
		}
	}

	protected override void OnEnable () { base.OnEnable(); list.Add(this); }
	protected override void OnDisable () { base.OnDisable(); list.Remove(this); }
}

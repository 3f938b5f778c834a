/*
 * Describes a structure that makes or uses resources, registered in a shared static set while it
 * is enabled. Its output is scaled by a pollution factor, its activity, and the frequency signal.
 * From the `resources` and `catalysts` arrays it builds the allied-only HUD labels, the tooltip
 * lines, a power readout, and twelve numbered option slots: six for consumed resources and six for
 * produced resources and catalysts. `GetRes` picks the record for each slot and `GetResChangeText`
 * formats it, checking against the owning outpost's stock. Pollution is sampled lazily and
 * refreshed on a timer only when it can change output.
 */
using System.Text;
using UnityEngine;
using TNet;
using System.Collections.Generic;

public class GeneratorObject : FrequencyAffectedObject
{
	/// <summary>
	/// Holds every enabled instance; `OnEnable` adds and `OnDisable` removes, so disabled objects
	/// never stay listed.
	/// </summary>
	public static HashSet<GeneratorObject> list = new HashSet<GeneratorObject>();

	[Header("Generator Object")]
	[Tooltip("Generated and/or required resources")] public CompoundRecord[] resources;
	[Tooltip("Required catalysts")] public CompoundRecord[] catalysts;
	[Range(0, 1), Tooltip("How badly the environmental pollution affects the production output with 1 being not at all and 0 being fully affected")]
	public float pollutionMultiplier = 1f;

	/// <summary>
	/// -1 means not yet sampled; `pollutionLevel` fills it on first read and `CheckPollution`
	/// overwrites it later.
	/// </summary>
	float mPollution = -1f;

	/// <summary>
	/// double.MinValue marks "not cached"; `basePowerUsageAmount` stores the first Power value it
	/// finds here.
	/// </summary>
	[System.NonSerialized] protected double mBasePower = double.MinValue;

	public float pollutionLevel { get { if (mPollution == -1f) mPollution = (float)Pollution.Sample(truePosition); return mPollution; } }

	/// <summary>
	/// An object under repair counts as inactive even when the base class would report it active.
	/// </summary>
	public override bool isActive { [TNet.DoNotObfuscate] get { return base.isActive && !isBeingRepaired; } }

	protected override bool needsHUD
	{
		get
		{
			if (resources == null || resources.Length == 0) return false;
			if (reactionToPlayer != GameFaction.Reaction.Allied) return false;
			return true;
		}
	}

	/// <summary>
	/// Unified Power-Or-Biggest-Resource HUD label 0 (which shows up when outside).
	/// </summary>

	public override string hudLabel0
	{
		get
		{
			if (resources == null || resources.Length == 0) return base.hudLabel0;
			// The base label is used only when there are no resources, and that check runs before
			// the faction check; `hudLabel1` checks faction first.
			if (reactionToPlayer != GameFaction.Reaction.Allied) return null;

			// Takes the first record with a positive value, not the largest, so array order
			// decides which product the label names.
			for (int i = 0, b = resources.Length; i < b; ++i)
			{
				CompoundRecord rec = resources[i];

				if (rec.value > 0.0)
				{
					string form = Compound.GetFormula(rec.name);
					if (string.IsNullOrEmpty(form)) return rec.localizedNameOrSymbol;
					return form;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Unified Power-Or-Biggest-Resource HUD label 1 (which shows up when outside).
	/// </summary>

	public override string hudLabel1
	{
		get
		{
			if (reactionToPlayer != GameFaction.Reaction.Allied) return null;
			// With no resources the base second label, the faction's name, is shown.
			if (resources == null || resources.Length == 0) return base.hudLabel1;

			for (int i = 0, b = resources.Length; i < b; ++i)
			{
				CompoundRecord rec = resources[i];

				// Only the first positive record is reported. Example: value 10, utilization 0.5,
				// production 0.8 shows 4; a zero product shows the localized "Off" text instead.
				if (rec.value > 0.0)
				{
					double val = rec.value * activeUtilization * production;
					if (val == 0.0) return Localization.Get("Off");
					return Compound.GetAmountText(rec.name, val, true, internalTemperature, false, false, 1.0);
				}
			}
			return null;
		}
	}

	public override void OnStart ()
    {
		base.OnStart();
		// Sampling repeats every 10 seconds only when pollution can change output, since a
		// multiplier of exactly 1 makes `production` ignore pollution.
		if (pollutionMultiplier != 1f) InvokeRepeating("CheckPollution", 0f, 10f);
    }

	protected void CheckPollution () { mPollution = (float)Pollution.Sample(truePosition); }

	/// <summary>
	/// Append a list of what this power generator outputs and consumes.
	/// </summary>

	public override void AppendTooltipText (StringBuilder sb)
	{
		base.AppendTooltipText(sb);
		bool online = false;

		// Counts as online only when the network object is enabled and has a nonzero id; otherwise
		// the passive production multiplier is used further down.
		if (tno != null && tno.enabled && tno.uid != 0)
		{
			online = true;

			// The jammed warning comes before the power and utilization percentages, each line
			// separated by a newline only when text already exists.
			if (SensorJammer.GetJammedSignal(trans.position, mFrequency) != 0f)
			{
				if (sb.Length != 0) sb.Append("\n");
				sb.Append(GameTools.HighlightText(Localization.Get("jammedAlert"), "ee5500"));
				sb.Append("\n");
			}

			if (sb.Length != 0) sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "powerStat", GameTools.HighlightText((frequencySignal * 100f).ToString("N0") + "%"));
			sb.Append("\n");
			GameTools.AppendLocalizedFormat(sb, "activePower", GameTools.HighlightText((activeUtilization * 100f).ToString("N0") + "%"));
		}

		if (resources != null)
		{
			// Power storage
			
			double cap = builtInPowerStorageAmount;

			if (cap > 0.0)
			{
				if (sb.Length != 0) sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "capacityStat", Compound.GetResourceText("Power", cap, false));
			}

			float freq = frequencySignal;
			// Produced amounts switch between online and passive production, while consumed
			// amounts further down always use `consumption`.
			float prod = (online ? production : passiveProduction);

			// Production and consumption of resources

			if (resources != null)
			{
				for (int i = 0, b = resources.Length; i < b; ++i)
				{
					CompoundRecord rec = resources[i];

					if (rec.value > 0.0)
					{
						// The rate scales by production and frequency signal. Example: value 4,
						// prod 0.5, freq 0.8 lists 1.6.
						string text = Compound.GetResourceText(rec.name, rec.value * prod * freq, true, internalTemperature);
						if (sb.Length != 0) sb.Append("\n");
						GameTools.AppendLocalizedFormat(sb, "generateStat", text);
					}
					else if (rec.value < 0.0)
					{
						string text = Compound.GetResourceText(rec.name, rec.value * consumption * freq, true, internalTemperature);
						if (sb.Length != 0) sb.Append("\n");
						GameTools.AppendLocalizedFormat(sb, "consumeStat", text);
					}
				}
			}

			// Requirements (catalysts) are output last

			if (catalysts != null)
			{
				for (int i = 0, b = catalysts.Length; i < b; ++i)
				{
					CompoundRecord rec = catalysts[i];
					// Catalysts scale by the same production and frequency factors as products,
					// but their text is built without the rate flag.
					string text = Compound.GetResourceText(rec.name, rec.value * prod * freq, false, internalTemperature);
					if (sb.Length != 0) sb.Append("\n");
					GameTools.AppendLocalizedFormat(sb, "catalystStat", text);
				}
			}
		}
	}

	/// <summary>
	/// Power consumption multiplier.
	/// 1 for power plants, -1 for industrial structures.
	/// </summary>

	virtual public float consumption { get { return 1f; } }

	/// <summary>
	/// Power consumption multiplier when the object is out of range of the player.
	/// 1 for power plants, -1 for industrial structures.
	/// </summary>

	virtual public float passiveConsumption { get { return consumption; } }

	/// <summary>
	/// Power generation multiplier.
	/// 1 for power plants, -1 for industrial structures.
	/// </summary>

	virtual public float production
	{
		// Interpolates from 1 toward `pollutionMultiplier` by the pollution level. Example:
		// multiplier 0.6 and pollution 0.5 give 0.8; pollution 1 gives 0.6.
		get { return (pollutionMultiplier == 1f ? 1f : NGUIMath.Lerp(1f, pollutionMultiplier, pollutionLevel)); }
	}

	/// <summary>
	/// Power generation multiplier when the object is out of range of the player.
	/// 1 for power plants, -1 for industrial structures.
	/// </summary>

	virtual public float passiveProduction { get { return production; } }

	/// <summary>
	/// Amount of catalyst resources present, 0.0 if none.
	/// </summary>

	public double catalystPresence
	{
		get
		{
			// With no outpost the result is 0; with no catalysts it is 1, meaning fully present.
			FactionOutpost fo = outpost;
			if (fo == null) return 0f;
			if (catalysts == null) return 1.0;
			int len = catalysts.Length;
			if (len == 0) return 1.0;
			// Starts at 1, so the result is capped at 1 and becomes the smallest test result over
			// all catalysts. Example: tests of 0.4 and 0.9 give 0.4.
			double presence = 1.0;
			for (int i = 0; i < len; ++i)
			{
				CompoundRecord rec = catalysts[i];
				double testSpent = outpost.TestAdjustResource(rec.name, -rec.value);
				if (testSpent < presence) presence = testSpent;
			}
			return presence;
		}
	}

	/// <summary>
	/// Base power usage amount, used for generators.
	/// When less than zero, powers lower energy machinery.
	/// When greater than zero, is the amount of power generated per second.
	/// </summary>

	public double basePowerUsageAmount
	{
		get
		{
			if (mBasePower == double.MinValue)
			{
				// Early zero results are not cached, so a later call can still find and store the
				// Power value once the object becomes active or networked.
				if (resources == null) return 0.0;

				if (!isActive && (tno == null || !tno.enabled)) return 0.0;

				for (int i = 0, b = resources.Length; i < b; ++i)
				{
					if (resources[i].isValid && resources[i].name == "Power")
					{
						mBasePower = resources[i].value;
						return mBasePower;
					}
				}
				return 0.0;
			}
			return mBasePower;
		}
	}

	/// <summary>
	/// Adjusted base power usage amount, factoring in things such as temperature.
	/// </summary>

	virtual public double adjustedBasePowerUsageAmount { get { return basePowerUsageAmount; } }

	/// <summary>
	/// Built-in power storage amount as it shows up on tooltips.
	/// </summary>

	public double builtInPowerStorageAmount { get { return MathD.Abs(basePowerUsageAmount) * 10.0; } }

	/// <summary>
	/// Each consume slot N shows the Nth consumed non-Power resource from `GetRes`; its validator
	/// hides the slot when no such record exists, and its caption shows the compound's tagged name.
	/// </summary>
	[TNet.GameOption("captionCon0", -35, useKey = true)]
	[TNet.Validator("hasConsume0")]
	protected string consumeOption0 { get { return GetResChangeText(0, false); } }
	[TNet.DoNotObfuscate] protected bool hasConsume0 { get { return GetRes(0, false).isValid; } }
	[TNet.DoNotObfuscate] protected string captionCon0
	{
		get
		{
			CompoundRecord rec = GetRes(0, false);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionCon1", -34, useKey = true)]
	[TNet.Validator("hasConsume1")]
	protected string consumeOption1 { get { return GetResChangeText(1, false); } }
	[TNet.DoNotObfuscate] protected bool hasConsume1 { get { return GetRes(1, false).isValid; } }
	[TNet.DoNotObfuscate]
	protected string captionCon1
	{
		get
		{
			CompoundRecord rec = GetRes(1, false);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionCon2", -33, useKey = true)]
	[TNet.Validator("hasConsume2")]
	protected string consumeOption2 { get { return GetResChangeText(2, false); } }
	[TNet.DoNotObfuscate] protected bool hasConsume2 { get { return GetRes(2, false).isValid; } }
	[TNet.DoNotObfuscate]
	protected string captionCon2
	{
		get
		{
			CompoundRecord rec = GetRes(2, false);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionCon3", -32, useKey = true)]
	[TNet.Validator("hasConsume3")]
	protected string consumeOption3 { get { return GetResChangeText(3, false); } }
	[TNet.DoNotObfuscate] protected bool hasConsume3 { get { return GetRes(3, false).isValid; } }
	[TNet.DoNotObfuscate]
	protected string captionCon3
	{
		get
		{
			CompoundRecord rec = GetRes(3, false);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionCon4", -31, useKey = true)]
	[TNet.Validator("hasConsume4")]
	protected string consumeOption4 { get { return GetResChangeText(4, false); } }
	[TNet.DoNotObfuscate] protected bool hasConsume4 { get { return GetRes(4, false).isValid; } }
	[TNet.DoNotObfuscate]
	protected string captionCon4
	{
		get
		{
			CompoundRecord rec = GetRes(4, false);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionCon5", -30, useKey = true)]
	[TNet.Validator("hasConsume5")]
	protected string consumeOption5 { get { return GetResChangeText(5, false); } }
	[TNet.DoNotObfuscate] protected bool hasConsume5 { get { return GetRes(5, false).isValid; } }
	[TNet.DoNotObfuscate]
	protected string captionCon5
	{
		get
		{
			CompoundRecord rec = GetRes(5, false);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	/// <summary>
	/// Produce slots count produced non-Power resources first and then continue into catalysts, so
	/// the slot index runs across both arrays.
	/// </summary>
	[TNet.GameOption("captionPro0", -29, useKey = true)]
    [TNet.Validator("hasProduce0")]
    protected string produceOption0 { get { return GetResChangeText(0, true); } }
	[TNet.DoNotObfuscate] protected bool hasProduce0 { get { return GetRes(0, true).isValid; } }
	[TNet.DoNotObfuscate] protected string captionPro0
	{
		get
		{
			CompoundRecord rec = GetRes(0, true);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionPro1", -28, useKey = true)]
	[TNet.Validator("hasProduce1")]
	protected string produceOption1 { get { return GetResChangeText(1, true); } }
	[TNet.DoNotObfuscate] protected bool hasProduce1 { get { return GetRes(1, true).isValid; } }
	[TNet.DoNotObfuscate] protected string captionPro1
	{
		get
		{
			CompoundRecord rec = GetRes(1, true);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionPro2", -27, useKey = true)]
	[TNet.Validator("hasProduce2")]
	protected string produceOption2 { get { return GetResChangeText(2, true); } }
	[TNet.DoNotObfuscate] protected bool hasProduce2 { get { return GetRes(2, true).isValid; } }
	[TNet.DoNotObfuscate] protected string captionPro2
	{
		get
		{
			CompoundRecord rec = GetRes(2, true);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionPro3", -26, useKey = true)]
	[TNet.Validator("hasProduce3")]
	protected string produceOption3 { get { return GetResChangeText(3, true); } }
	[TNet.DoNotObfuscate] protected bool hasProduce3 { get { return GetRes(3, true).isValid; } }
	[TNet.DoNotObfuscate] protected string captionPro3
	{
		get
		{
			CompoundRecord rec = GetRes(3, true);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionPro4", -25, useKey = true)]
	[TNet.Validator("hasProduce4")]
	protected string produceOption4 { get { return GetResChangeText(4, true); } }
	[TNet.DoNotObfuscate] protected bool hasProduce4 { get { return GetRes(4, true).isValid; } }
	[TNet.DoNotObfuscate] protected string captionPro4
	{
		get
		{
			CompoundRecord rec = GetRes(4, true);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	[TNet.GameOption("captionPro5", -24, useKey = true)]
	[TNet.Validator("hasProduce5")]
	protected string produceOption5 { get { return GetResChangeText(5, true); } }
	[TNet.DoNotObfuscate] protected bool hasProduce5 { get { return GetRes(5, true).isValid; } }
	[TNet.DoNotObfuscate] protected string captionPro5
	{
		get
		{
			CompoundRecord rec = GetRes(5, true);
			return (rec.isValid ? Compound.GetTaggedText(rec.name, internalTemperature) : string.Empty);
		}
	}

	/// <summary>
	/// Shown only near the player and only when catalysts exist; the value is the minimum catalyst
	/// availability clamped to 0..1.
	/// </summary>
	[GameOption(-20), DoNotObfuscate, Clamp(0f, 1f), Validator("showCatPresence"), GameTooltip("catPresenceTooltip")]
	protected float catPresenceOption { get { return (float)catalystPresence; } }
	[DoNotObfuscate] protected bool showCatPresence { get { return isCloseToPlayer && catalysts != null && catalysts.Length > 0; } }

	protected double powerUsageAmount
	{
		get
		{
			if (resources == null) return 0.0;
			double power = adjustedBasePowerUsageAmount * activeUtilization;
			// Negative power (consumption) is scaled by `consumption`, positive power by
			// `production`. Example: base -20 at 0.5 utilization gives -10 times `consumption`.
			return power * (power < 0.0 ? consumption : production);
		}
	}

	// Power consumption option
	[TNet.DoNotObfuscate]
	protected override void SetPower(TNet.GameOption opt)
	{
		// Returns silently when the option's UI has no "Text" child with a UILabel, leaving the
		// label unchanged.
		Transform sub = opt.uiComponent.transform.Find("Text");
		if (sub == null) return;
		UILabel lbl = sub.GetComponent<UILabel>();
		if (lbl == null) return;
		lbl.text = Compound.GetResourceSymbol("Power", 293.15) + " " + Compound.GetPowerText(powerUsageAmount, true, false);
	}

	/// <summary>
	/// Convenience overload for callers that don't need to know whether the slot landed on a
	/// catalyst.
	/// </summary>
	protected CompoundRecord GetRes(int offset, bool gain)
	{
		bool dummy;
		return GetRes(offset, gain, out dummy);
	}

	protected virtual CompoundRecord GetRes(int offset, bool gain, out bool isCatalyst)
	{
		isCatalyst = false;

		// First produced or consumed resources
		for (int i = 0, b = resources.Length; i < b; ++i)
		{
			CompoundRecord rec = resources[i];
			if (!rec.isValid) continue;
			if (rec.value == 0.0) continue;
			// Power, zero values, invalid records and records with the wrong sign for `gain` are
			// skipped, so they never take a slot index.
			if (string.Equals(rec.name, "Power")) continue;
			if (gain && rec.value < 0.0) continue;
			if (!gain && rec.value > 0.0) continue;
			// Post-decrement counts matching records down to the requested slot. Example: [Power
			// 5, Water -2, Ore 3, Gas -1] with gain false and offset 1 returns Gas.
			if (offset-- == 0) return rec;
		}

		// Next, if we're requesting gain values only, then print the catalysts
		if (gain)
		{
			isCatalyst = true;

			for (int i = 0, b = catalysts.Length; i < b; ++i)
			{
				CompoundRecord rec = catalysts[i];
				if (!rec.isValid) continue;
				// `offset` keeps the value left after the resource loop. Example: with two
				// produced resources, offset 2 returns the first valid catalyst.
				if (offset-- == 0) return rec;
			}
		}
		// An empty default record reports invalid, which the `hasConsumeN`/`hasProduceN`
		// validators use to hide the slot.
		return default(CompoundRecord);
	}

	protected string GetResChangeText (int offset, bool gain)
	{
		bool isCatalyst = false;

		CompoundRecord rec = GetRes(offset, gain, out isCatalyst);

		if (!rec.isValid || rec.compound == null) return string.Empty;

		if (isCatalyst)
		{
			// Catalyst text is highlighted when the outpost's test adjustment for the catalyst
			// amount returns below 1.0.
			if (outpost != null && outpost.TestAdjustResource(rec.name, -rec.value) < 1.0)
			{
				return GameTools.HighlightText(Localization.Get("Catalyst") + " (" + Compound.GetAmountText(rec.name, rec.value, false) + ")", "ee5500");
			}
			return Localization.Get("Catalyst") + " (" + Compound.GetAmountText(rec.name, rec.value, false) + ")";
		}

		// Scales by frequency signal and by `consumption` or `production` according to the
		// record's sign, matching `powerUsageAmount`; the temperature comes from the outpost when
		// one exists.
		double val = rec.value * (frequencySignal) * (rec.value < 0f ? consumption : production);
		string text = Compound.GetAmountText(rec.name, val, true, outpost != null ? outpost.externalTemperature : 293);
		// Highlighted when the outpost's test adjustment for this amount returns below 1.0.
		if (outpost != null && outpost.TestAdjustResource(rec.name, val) < 1.0) text = GameTools.HighlightText(text, "ee5500");
		return text;
	}

	protected override void OnEnable ()
	{
		base.OnEnable();
		list.Add(this);
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		list.Remove(this);
	}
}

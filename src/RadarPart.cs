using System;
using UnityEngine;

/// <summary>
/// Vehicle radar has a range value modified by plugged-in modules.
/// </summary>

[RequireComponent(typeof(Radar))]
public class RadarPart : VehiclePart
{
	public UITweener tween;

	[NonSerialized] Radar mRadar;
	[NonSerialized] bool mIsScanning = false;
	[NonSerialized] double mNextScanStart = 0;
	[NonSerialized] Vector3 mBaseRange;

	/// <summary>
	/// Radar offered by this vehicle part.
	/// </summary>

	public Radar radar { get { return mRadar; } }

	/// <summary>
	/// How far this vehicle's radar can see units.
	/// </summary>

	public float unitRange { get { return mRadar != null && isActive ? mRadar.unitRange : 0f; } }

	/// <summary>
	/// How far this vehicle's radar can see resources.
	/// </summary>

	public float resourceRange { get { return mRadar != null && isActive ? mRadar.resourceRange : 0f; } }

	/// <summary>
	/// How far this vehicle's radar can identify resources.
	/// </summary>

	public float identifyRange { get { return mRadar != null && isActive ? mRadar.identifyRange : 0f; } }

	[TNet.DoNotObfuscate]
	protected bool isControlledByMe
	{
		get
		{
			var ent = entity;
			return ent != null && ent.isControlledByMe;
		}
	}

	/// <summary>
	/// Option, useful only if there is such a thing as a resource radar.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("isControlledByMe")]
	public bool scanResources
	{
		get { return Radar.scanResources; }
		set { Radar.scanResources = value; }
	}

	/// <summary>
	/// Option, useful only if there is such a thing as a container radar.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("isControlledByMe")]
	public bool scanContainers
	{
		get { return Radar.scanContainers; }
		set { Radar.scanContainers = value; }
	}

	/// <summary>
	/// Option, useful only if there is such a thing as a resource radar.
	/// </summary>

	[TNet.GameOption]
	[TNet.Validator("isControlledByMe")]
	[TNet.GameTooltip("farResInfo", true)]
	public bool scanFarResources
	{
		get { return Radar.scanFarResources; }
		set { Radar.scanFarResources = value; }
	}

	/// <summary>
	/// Text that will appear in the part's tooltip in the game.
	/// </summary>

	public override void AppendTooltipText (System.Text.StringBuilder sb)
	{
		// The radar and its base ranges are filled in by Cache, which may not have run yet when a
		// tooltip is asked for.
		if (mTrans == null) Cache();

		if (mRadar != null)
		{
			var entity = this.entity;

			// A zero base range means the radar lacks that kind of scan, so no line is shown and
			// modules cannot add one.
			if (mBaseRange.x > 0f)
			{
				float unitAmount = (entity != null) ? entity.moddedUnitScanRangeAmount : 0f;
				// Newline only between entries, so the tooltip never starts with a blank line.
				if (sb.Length > 0) sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "unitRangeStat", GameTools.HighlightText("(RDR) " + Localization.Format("metersX", Game.UnitsToMeters(mBaseRange.x + unitAmount).ToString("N1"))));
			}

			if (mBaseRange.y > 0f)
			{
				float resAmount = (entity != null) ? entity.moddedResourceScanRangeAmount : 0f;
				if (sb.Length > 0) sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "resourceRangeStat", GameTools.HighlightText("(RDR) " + Localization.Format("metersX", Game.UnitsToMeters(mBaseRange.y + resAmount).ToString("N1"))));
			}

			if (mBaseRange.z > 0f)
			{
				float ideAmount = (entity != null) ? entity.moddedResourceIdenRangeAmount : 0f;
				if (sb.Length > 0) sb.Append("\n");
				GameTools.AppendLocalizedFormat(sb, "identifyRangeStat", GameTools.HighlightText("(RDR) " + Localization.Format("metersX", Game.UnitsToMeters(mBaseRange.z + ideAmount).ToString("N1"))));
			}
		}
		base.AppendTooltipText(sb);
	}

	/// <summary>
	/// Disable the tween until scanning begins.
	/// </summary>

	protected override void Awake()
	{
		base.Awake();
		if (tween != null) tween.enabled = false;
	}

	/// <summary>
	/// Cache all references.
	/// </summary>

	protected override void Cache()
	{
		base.Cache();
		mRadar = GetComponent<Radar>();
		// Snapshot of the radar's authored ranges, taken before OnUpdate adds module bonuses; x is
		// unit, y is resource, z is identify range.
		mBaseRange.x = mRadar.unitRange;
		mBaseRange.y = mRadar.resourceRange;
		mBaseRange.z = mRadar.identifyRange;
	}

	/// <summary>
	/// Add stats for modules if we need to.
	/// </summary>

	public override void OnUpdate (ControllableEntity vehicle, float delta, bool isActiveAndPowered)
	{
		if (isActiveAndPowered)
		{
			// Always rebuilt from the base, never added to the current range, so bonuses do not
			// pile up frame after frame. A zero base stays zero.
			if (mBaseRange.x != 0f) mRadar.unitRange = mBaseRange.x + vehicle.moddedUnitScanRangeAmount;
			if (mBaseRange.y != 0f) mRadar.resourceRange = mBaseRange.y + vehicle.moddedResourceScanRangeAmount;
			if (mBaseRange.z != 0f) mRadar.identifyRange = mBaseRange.z + vehicle.moddedResourceIdenRangeAmount;
		}
	}

	/// <summary>
	/// Callback triggered on all remote clients when the radar scan is turned on or off.
	/// </summary>

	[TNet.RFC("uniqueID"), TNet.IgnoredByTNet]
	protected void OnSetScan (bool val, double time, float factor)
	{
		mIsScanning = val;

		if (tween != null)
		{
			// Moves the remote tween on by the time since the message was sent, wrapped to 0..1.
			// With factor 0.2, 1.5 s elapsed and a 2 s duration, it gives Fract(0.95) = 0.95.
			float curFactor = val ? (float)MathD.Fract(factor + (Game.time - time) / tween.duration) : factor;

			if (mIsScanning)
			{
				tween.PlayForward();
			}
			else tween.enabled = false;

			tween.tweenFactor = curFactor;
			tween.Sample(curFactor, false);
		}
	}

	/// <summary>
	/// When things are turned on and off, send the changes through.
	/// </summary>

	void Update()
	{
		if (isMine && !TNet.TNManager.isJoiningChannel && !UILoadingScreen.isVisible && tno.canSend)
		{
			double time = Game.time;
			// mNextScanStart holds back a restart for one second after any stop, so the state
			// cannot flip every frame.
			bool shouldRun = isActive && isFunctional && hasPower && mNextScanStart < time;

			// A vehicle tipped past upside down (up·world-up below -0.1) does not scan.
			if (shouldRun && Vector3.Dot(entity.trans.up, Game.upDirection) < -0.1f) shouldRun = false;

			if (mIsScanning != shouldRun)
			{
				// The one second delay begins at the moment of stopping.
				if (!shouldRun) mNextScanStart = (time + 1.0);
				mIsScanning = shouldRun;

				float factor = tween != null ? tween.tweenFactor : 0f;
				// Applied here first because OthersSaved leaves out the sender. The saved call
				// lets players who join later get the last state.
				OnSetScan(mIsScanning, time, factor);
				Send("OnSetScan", TNet.Target.OthersSaved, mIsScanning, time, factor);
			}
		}
	}
}

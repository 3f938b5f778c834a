using UnityEngine;
using TNet;

/// <summary>
/// Calculates the overall pollution level, affecting the environment's overall appearance.
/// </summary>

public class Pollution : MonoBehaviour
{
	/// <summary>
	/// Fallback limits used before any server data arrives; OnSetServerData overwrites both.
	/// </summary>
	[System.NonSerialized] static double mMaxPollution = 2000000.0;
	[System.NonSerialized] static double mDangerPollution = 1600000.0;

	/// <summary>
	/// Maximum level of pollution that the map can have.
	/// </summary>

	static public double maxPollution
	{
		get
		{
			// With no live instance, the config value is read directly, so callers get a limit
			// even when the component is disabled.
			return (mInst == null) ? GameServerConfig.maxPollution : mMaxPollution;
		}
	}

	/// <summary>
	/// Fraction of the maximum level of pollution that the map can have before giving out the warning message.
	/// </summary>

	static public double dangerPollution
	{
		get
		{
			return (mInst == null) ? maxPollution * GameServerConfig.dangerPollutionPercent : mDangerPollution;
		}
	}

	/// <summary>
	/// Only the most recently enabled instance is used by the static accessors.
	/// </summary>
	[System.NonSerialized] static Pollution mInst;
	[System.NonSerialized] float mTargetPollution, mCurrentPollution, mNextSample, mRadiation;
	[System.NonSerialized] static List<ResourceNode> mTemp = new List<ResourceNode>();

	void OnEnable ()
	{
		mInst = this;
		TNManager.onSetServerData += OnSetServerData;
		// Called once right away so the limits are filled before the first server data event.
		OnSetServerData(null, null);
	}

	void OnSetServerData (string path, DataNode node)
	{
		mMaxPollution = GameServerConfig.maxPollution;
		mDangerPollution = maxPollution * GameServerConfig.dangerPollutionPercent;
	}

	void OnDisable ()
	{
		// Only the current owner clears the singleton and unsubscribes, so disabling a stale
		// instance leaves the active one alone.
		if (mInst == this)
		{
			mInst = null;
			TNManager.onSetServerData -= OnSetServerData;
		}
	}

	/// <summary>
	/// Normalized current pollution level that ranges between 0 (not polluted) and 1 (max level).
	/// </summary>

	static public float amount { get { return (mInst != null) ? mInst.mCurrentPollution : 0f; } }

	/// <summary>
	/// Color used to tint the texture.
	/// </summary>

	static public Color tint { get { return (mInst != null) ? mInst.pollutionColor : Color.white; } }

	/// <summary>
	/// Color that the grass and trees get tinted by when the environment becomes polluted.
	/// </summary>

	[Tooltip("Color that the grass and trees get tinted by when the environment becomes polluted")]
	public Color pollutionColor = Color.white;

	[System.NonSerialized] int mPollutionKey = -1;

	/// <summary>
	/// Evaluate the pollution level.
	/// </summary>

	void Update ()
	{
		float t = Time.time;

		// Sampling resources is comparatively costly, so the target is refreshed once per second
		// while the displayed value eases toward it every frame.
		if (mNextSample < t)
		{
			mNextSample = t + 1f;
			mTargetPollution = (float)Sample(FloatingOrigin.truePosition);
			var ent = ControllableEntity.mine;

			if (ent != null)
			{
				// A radiation reading of 1 adds nothing; each unit above it adds 0.01 to the
				// target.
				mRadiation = (float)((ent.radiation.x - 1f) * 0.01f);
			}

			// Kept within 0 to 1: a radiation reading below 1 takes off no more than the sampled value.
			mTargetPollution = Mathf.Clamp01(mTargetPollution + mRadiation);
		}

		// While loading or disconnected, the value snaps to the target instead of easing.
		float f = (UILoadingScreen.isVisible || !TNManager.isConnected) ? 1f : Time.deltaTime * 0.25f;

		mCurrentPollution = Mathf.Lerp(mCurrentPollution, mTargetPollution, f);
		// The shader property ID is looked up lazily once and then reused.
		if (mPollutionKey == -1) mPollutionKey = Shader.PropertyToID("_Pollution");

		// Alpha carries the pollution strength, up to 0.75 at full pollution.
		pollutionColor.a = mCurrentPollution * 0.75f;
		Shader.SetGlobalColor( mPollutionKey, pollutionColor );
	}

	/// <summary>
	/// Falloff that is 1 at distance 0 and 0 at the range. For example, half range gives 1 - (0.25
	/// + 0.5) / 2 = 0.625. Beyond the range the result goes negative.
	/// </summary>
	static double GetDistanceFactor (double distance, double range)
	{
		double x = distance / range;
		x = (x*x + x) * 0.5;
		x = 1.0 - x;
		return x;
	}

	/// <summary>
	/// Calculate the current level of pollution by sampling all resources around the provided position.
	/// </summary>

	static public double Sample (Vector3D pos)
	{
		// Pollution is measured on the ground plane, so height is ignored.
		pos.y = 0.0;
		const double sampleRange = 250.0;
		int count = ResourceNode.Collect(pos.x, pos.z, mTemp, sampleRange, 0, false);
		double total = 0.0;

		for (int i = 0; i < count; ++i)
		{
			var node = mTemp.buffer[i];
			// Nodes that belong to an outpost are skipped here and counted through the outpost
			// pass below instead.
			if (node.resource == null || node.outpostID != 0) continue;

			if (node.resource.compound != null && node.resource.compound.pollution)
			{
				var dir = new Vector3D(node.truePosition.x, 0.0, node.truePosition.z);
				var dist = (dir - pos).magnitude;
				total += node.resource.value * GetDistanceFactor(dist, sampleRange);
			}
		}

		// Account for outposts
		double sampleRangeSq =400.0*400.0;

		// Each outpost within 400 units adds its full environment pollution, weighted by distance.
		for (int i = 0; i < FactionOutpost.list.size; ++i)
		{
			var outpost = FactionOutpost.list.buffer[i];
			double distanceSq = outpost.GetSqrDistanceTo(pos.x, pos.z);
			if (distanceSq > sampleRangeSq) continue;
			double factor = GetDistanceFactor(MathD.Sqrt(distanceSq), 400.0);
			total += Sample(outpost) * factor;
		}

		// Ensure that the scale is in the 0-1 range
		double outVal = MathD.Clamp01(total / maxPollution);
		// Inverting, squaring, and inverting again gives 1 - (1 - v)^2, which rises quickly at
		// first and flattens near 1. For example, v = 0.5 gives 0.75.
		outVal = 1.0 - outVal;
		outVal *= outVal; // start slow
		outVal = 1.0 - outVal;
		return outVal;
	}

	/// <summary>
	/// Calculate the pollution present within the specified outpost.
	/// </summary>

	static public double Sample (FactionOutpost outpost)
	{
		// A null outpost contributes nothing.
		if (outpost == null) return 0.0;
		double total = 0.0;

		for (int i = 0; i < outpost.environment.size; ++i)
		{
			var res = outpost.environment.buffer[i];
			var compound = res.compound;
			if (compound == null || !compound.pollution) continue;
			total += res.value;
		}
		return total;
	}
}

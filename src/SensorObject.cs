using UnityEngine;
using TNet;

/// <summary>
/// Outpost sensor: it sends a signal on its frequency to the buildings of its outpost listening to it,
/// one strength while it senses something (by default any unit within its range) and another while it doesn't.
/// </summary>

public class SensorObject : OutpostObject, IPoweredObject
{
	/// <summary>
	/// All active sensors.
	/// </summary>

	[System.NonSerialized] static public new List<SensorObject> list = new List<SensorObject>();

	[Tooltip("Distance within which the sensor notices units")]
	public float range = 30f;

	[System.NonSerialized] int mFrequency = 1;
	[System.NonSerialized] bool mOn = true;
	[System.NonSerialized] float mActiveSignal = 1f;
	[System.NonSerialized] float mInactiveSignal = 0f;

	/// <summary>
	/// Frequency the sensor sends on.
	/// </summary>

	[GameOption(-46, true), Validator("isInteractable"), DoNotObfuscate]
	public int frequency
	{
		get { return mFrequency; }
		set { if (mFrequency != value) { mFrequency = value; Set("freq", value); } }
	}

	/// <summary>
	/// Whether the sensor is switched on. A switched-off sensor sends nothing.
	/// </summary>

	[GameOption(-47, true), Validator("isInteractable"), DoNotObfuscate]
	public bool isOn
	{
		get { return mOn; }
		set { if (mOn != value) { mOn = value; Set("on", value); } }
	}

	/// <summary>
	/// Signal sent while the sensor senses something.
	/// </summary>

	[GameOption(-44, true), Clamp(0f, 1f), Steps(11), Validator("isInteractable"), DoNotObfuscate]
	public float activeSignalOption
	{
		get { return mActiveSignal; }
		set { if (mActiveSignal != value) { mActiveSignal = value; Set("sigA", value); } }
	}

	/// <summary>
	/// Signal sent while the sensor senses nothing.
	/// </summary>

	[GameOption(-43, true), Clamp(0f, 1f), Steps(11), Validator("isInteractable"), DoNotObfuscate]
	public float inactiveSignalOption
	{
		get { return mInactiveSignal; }
		set { if (mInactiveSignal != value) { mInactiveSignal = value; Set("sigI", value); } }
	}

	/// <summary>
	/// Signal the sensor sends right now.
	/// </summary>

	public virtual float activeOutput
	{
		get
		{
			if (!isOn) return 0f;
			float sqr = range * range;

			for (int i = 0; i < ControllableEntity.list.size; ++i)
			{
				var ce = ControllableEntity.list.buffer[i];
				if (ce.isActive && !(ce is OutpostTurret) && (ce.truePosition - truePosition).sqrMagnitude < sqr) return activeSignalOption;
			}
			return inactiveSignalOption;
		}
	}

	/// <summary>
	/// A working sensor draws its power fully; it either works or it doesn't.
	/// </summary>

	public float activeUtilization { get { return (isActive && isOn) ? 1f : 0f; } }

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			mFrequency = data.GetChild<int>("freq", mFrequency);
			mOn = data.GetChild<bool>("on", mOn);
			mActiveSignal = data.GetChild<float>("sigA", mActiveSignal);
			mInactiveSignal = data.GetChild<float>("sigI", mInactiveSignal);
		}
	}

	protected override void OnEnable () { base.OnEnable(); list.Add(this); }
	protected override void OnDisable () { list.Remove(this); base.OnDisable(); }
}

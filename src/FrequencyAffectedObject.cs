using UnityEngine;
using TNet;

/// <summary>
/// A powered building that can be switched by signals: set to a frequency, it runs as strongly as the
/// outpost's sensors on that frequency say, and jammers tuned to it can force it on or off.
/// Its outpost decides how much of what it asks for it actually gets (its active utilization).
/// </summary>

public class FrequencyAffectedObject : OutpostObject, IPoweredObject
{
	/// <summary>
	/// Frequency the object listens to; 0 means it isn't switched by signals.
	/// </summary>

	[System.NonSerialized] protected int mFrequency = 0;
	[System.NonSerialized] protected float mPower = 1f;
	[System.NonSerialized] float mActive = 0f;

	/// <summary>
	/// Whether the frequency can be chosen on this object.
	/// </summary>

	[DoNotObfuscate] public virtual bool showFrequency { get { return isInteractable; } }

	/// <summary>
	/// Frequency the object listens to.
	/// </summary>

	[GameOption(-42, true), Validator("showFrequency"), DoNotObfuscate]
	public int frequency
	{
		get { return mFrequency; }
		set { if (mFrequency != value) { mFrequency = value; Set("freq", value); } }
	}

	/// <summary>
	/// Share of its power the player wants the object to use.
	/// </summary>

	[GameOption(-38, true), Clamp(0f, 1f), Steps(11), OnUpdate("SetPower"), Validator("isInteractable"), DoNotObfuscate]
	public float power
	{
		get { return mPower; }
		set { if (mPower != value) { mPower = value; Set("power", value); } }
	}

	/// <summary>
	/// Strength of the signal on the object's frequency, from 0 (off) to 1 (full). An object on frequency 0,
	/// or on one no sensor of its outpost sends on, gets the full signal unless a jammer interferes.
	/// </summary>

	public float frequencySignal
	{
		get
		{
			if (mFrequency == 0) return 1f;
			float signal = -1f;
			var op = outpost;

			for (int i = 0; i < SensorObject.list.size; ++i)
			{
				var s = SensorObject.list.buffer[i];
				if (s.frequency != mFrequency || s.outpost != op || !s.isActive) continue;
				signal = Mathf.Max(signal, s.activeOutput);
			}
			if (signal < 0f) signal = 1f;
			return Mathf.Clamp01(signal + SensorJammer.GetJammedSignal(trans.position, mFrequency));
		}
	}

	/// <summary>
	/// How much of its power the object asks for: the player's setting times the signal, 0 when inactive.
	/// </summary>

	public float desiredUtilization { get { return isActive ? mPower * frequencySignal : 0f; } }

	/// <summary>
	/// How much of its power the object is actually getting, as its outpost last worked out.
	/// </summary>

	public float activeUtilization { get { return mActive; } set { mActive = value; } }

	/// <summary>
	/// Show the chosen power share on the power option's label.
	/// </summary>

	[DoNotObfuscate]
	protected virtual void SetPower (GameOption opt)
	{
		var t = opt.uiComponent.transform.Find("Text");
		if (t == null) return;
		var lbl = t.GetComponent<UILabel>();
		if (lbl != null) lbl.text = (mPower * 100f).ToString("N0") + "%";
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);

		if (data != null)
		{
			mFrequency = data.GetChild<int>("freq", mFrequency);
			mPower = data.GetChild<float>("power", mPower);
		}
	}
}

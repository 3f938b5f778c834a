using UnityEngine;
using System;
using System.IO;
using System.Text;
using TNet;

/// <summary>
/// Buffs are temporary in nature -- different from StatModifiers in that regard.
/// The buffs themselves are templates loaded from the "Buffs" configuration.
/// </summary>

public class Buff
{
	/// <summary>
	/// Buff name and buff type are different for parameterized buffs, such as "Resistance+kinetic".
	/// In that case, name would be "Resistance+kinetic" but the type would be just "Resistance".
	/// When finding a buff, you always want to use the name.
	/// </summary>

	[NonSerialized] public string name;
	[NonSerialized] public string type;

	/// <summary>
	/// Buff expiration time. 0 means it never expires.
	/// </summary>

	[NonSerialized] public long expiration;

	// Configuration values
	[NonSerialized] protected ulong mSourceID;
	[NonSerialized] protected ControllableEntity mEntity;
	[NonSerialized] protected ControllableEntity mSource;
	[NonSerialized] protected DataNode mData;

	// Elapsed time since the last frame, in seconds
	[NonSerialized] protected float mDelta;

	// Any child object this buff might instantiate
	[NonSerialized] protected GameObject mChild;

	// If not empty, effect should be put on the vehicle
	[NonSerialized] protected string mEffect;

	// Interval when the buff should be applied, in seconds
	[NonSerialized] protected float mInterval = 1f;

	/// <summary>
	/// Serializable buff state: name, expiration time and source.
	/// </summary>

	public struct CD : IBinarySerializable
	{
		public string name;
		public long expiration;
		public ulong source;

		/// <summary>
		/// The read order must match the write order in Serialize: name, then expiration, then
		/// source.
		/// </summary>
		public void Deserialize (System.IO.BinaryReader reader)
		{
			name = reader.ReadString();
			expiration = reader.ReadInt64();
			source = reader.ReadUInt64();
		}

		public void Serialize (System.IO.BinaryWriter writer)
		{
			writer.Write(name);
			writer.Write(expiration);
			writer.Write(source);
		}
	}

	/// <summary>
	/// Buff's source.
	/// </summary>

	public ControllableEntity source
	{
		get
		{
			// A source ID of zero means the buff is self-sourced, so the host entity is its
			// source.
			if (mSourceID == 0) return mEntity;
			// The source entity is looked up once and cached. A failed lookup stays null and is
			// retried on the next access.
			if (mSource == null) mSource = ControllableEntity.Find(mSourceID);
			return mSource;
		}
	}

	/// <summary>
	/// Visible name for the buff.
	/// </summary>

	public string visibleName
	{
		get { return Localization.Get(Get("title", name)); }
	}

	/// <summary>
	/// Visible name of the buff on the HUD's list of all logged triggers (buffs, debuffs, special effects).
	/// </summary>

	protected virtual string hudTextName
	{
		get { return visibleName; }
	}

	/// <summary>
	/// Returns 'true' if this buff is using the local player's entity.
	/// </summary>

	public bool isMine { get { return mEntity && mEntity.isMine; } }

	/// <summary>
	/// Buff application interval.
	/// </summary>

	public float interval { get { return mInterval; } }

	/// <summary>
	/// Get the Hierarchy for the skill.
	/// </summary>

	public DataNode Get (string key) { return (mData != null) ? mData.GetChild(key, false) : null; }

	/// <summary>
	/// Get the value of the specified key.
	/// </summary>

	public T Get<T> (string key) { return (mData != null) ? mData.GetChild<T>(key) : default(T); }

	/// <summary>
	/// Get the value of the specified key, or the default value if there is no data.
	/// </summary>

	public T Get<T> (string key, T defaultValue) { return (mData != null) ? mData.GetChild<T>(key, defaultValue) : defaultValue; }

	/// <summary>
	/// Human-readable yet unformatted string (no tags).
	/// </summary>

	public virtual string tooltipText
	{
		get
		{
			var sb = new StringBuilder();
			// This reads mSource directly instead of the source property, so the name stays empty
			// until source has been resolved.
			string srcName = (mSource != null) ? GameTools.HighlightText(mSource.visibleName) : string.Empty;
			sb.Append(Localization.Format(Get("title", name) + "Info", srcName));
			OnFillTooltipText(sb);

			// Time remaining on this buff
			if (expiration != 0)
			{
				// Expiration is in server milliseconds, so the 0.001 factor converts the
				// difference to whole seconds.
				int secs = MathD.RoundToInt((expiration - TNManager.serverTime) * 0.001);
				sb.Append("\n\n[i]");
				if (mSource != null)
				{
					GameTools.AppendLocalizedFormat(sb, "BuffSrc", srcName);
					sb.Append("\n");
				}
				GameTools.AppendLocalizedFormat(sb, "WillExpireIn", GameTools.HighlightText(secs.ToString("N0") + " (T)"));
				sb.Append("[/i]");
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// If the buff has an expiration time, reveals the time left in seconds.
	/// </summary>

	public int remainingDuration { get { return (expiration > 0) ? MathD.RoundToInt((expiration - TNManager.serverTime) * 0.001) : -1; } }

	/// <summary>
	/// Get the information stored in the buffs data file.
	/// </summary>

	static public DataNode GetData (string name)
	{
		DataNode config = Game.GetConfig("Buffs", false);
		return (config == null) ? null : config.GetChild(name, false);
	}

	/// <summary>
	/// Create a new buff by type, supplying all of the required parameters.
	/// </summary>

	static public Buff Create (string buffName)
	{
		DataNode data = GetData(buffName);
		if (data == null) return null;

		// Ability type
		string buffType = data.Get<string>(buffName);
		Type type = UnityTools.GetType(buffType);

		// Verify the type
		if (type == null || !type.IsSubclassOf(typeof(Buff)))
		{
			Debug.LogWarning("Unable to add skill '" + buffType + "'");
			return null;
		}

		// Create the new skill instance
		Buff b = type.Create() as Buff;

		if (b != null)
		{
			b.name = buffName;
			b.type = buffType;
			b.mData = data;
		}
		return b;
	}

	/// <summary>
	/// Fill the tooltip text.
	/// </summary>

	protected virtual void OnFillTooltipText (StringBuilder sb) { }

	/// <summary>
	/// Apply the buff.
	/// </summary>

	public virtual void Start (ControllableEntity v, ulong src)
	{
		CommonStart(v, src);
	}

	/// <summary>
	/// Apply the buff.
	/// </summary>

	protected void CommonStart (ControllableEntity v, ulong src)
	{
		mSourceID = src;
		mEntity = v;

		// The interval is clamped to 0–5 seconds. Any nonzero value below 0.1 is raised to 0.1, so
		// 0.05 becomes 0.1, while 0 means update every frame.
		mInterval = Mathf.Clamp(Get("interval", 1f), 0f, 5f);
		if (mInterval > 0f && mInterval < 0.1f) mInterval = 0.1f;

		// Notify the vehicle of the buff status
		if (!UILoadingScreen.isVisible && !Get<bool>("silent")) v.AddHUDText("+" + hudTextName, 0f, false);

		// If the vehicle is mine, buff status changed
		if (v.isControlledByMe) UIBuffBar.Refresh();

		// Attach an effect if set
		mEffect = Get<string>("effect");
		// A lifetime of -1 keeps the effect attached until OnDestroy removes it.
		if (!string.IsNullOrEmpty(mEffect)) v.AddEffect(mEffect, -1f);
	}

	/// <summary>
	/// Remove the buff.
	/// </summary>

	public virtual void OnDestroy ()
	{
		// Notify the vehicle of the buff status
		if (!UILoadingScreen.isVisible && !Get<bool>("silent")) mEntity.AddHUDText("-" + hudTextName, 0f, false);

		// If the vehicle is mine, buff status changed
		if (mEntity.isControlledByMe) UIBuffBar.Refresh();

		// Remove the effect
		if (!string.IsNullOrEmpty(mEffect))
		{
			// The effect lingers for the data's "delay" time, 3 seconds by default, before it is
			// removed.
			mEntity.RemoveEffect(mEffect, Get("delay", 3f));
			mEffect = null;
		}
	}

	/// <summary>
	/// Let the buff know that some time has passed (called by the VehicleBuff).
	/// </summary>

	internal void Update (float delta)
	{
		if (mInterval > 0f)
		{
			mDelta += delta;

			// Several ticks can fire in one frame after a long frame, and each tick receives
			// exactly mInterval. The leftover time carries over to the next frame.
			while (mDelta > mInterval)
			{
				mDelta -= mInterval;

				if (mEntity)
				{
					OnUpdate(mInterval);
				}
			}
		}
		else OnUpdate(delta);
	}

	/// <summary>
	/// Let the buff know that time has passed.
	/// </summary>

	protected virtual void OnUpdate (float delta) { }
}

/*
 * Enabled jammers register in a static list, and static queries combine every listed jammer's
 * effect on a position as Status bit flags. Within range.x a jammer always applies. Between
 * range.x and range.y it applies on a seeded roll that gets less likely with distance. The flags
 * depend on the jammer entity's reaction to the queried object and, when a matching nonzero
 * frequency is passed, on the jammer's action. frequency and action are player options stored
 * through Set and read back in OnSetData.
 */
using System.Text;
using UnityEngine;
using TNet;

/// <summary>
/// Jammer is capable of changing "detected" status for objects inside its radius.
/// </summary>

public class SensorJammer : VehiclePart
{
	[DoNotObfuscate]
	public enum Action
	{
		Disable,
		Activate,
	}

	[DoNotObfuscate]
	public enum Status
	{
		None		= 0,
		/// <summary>
		/// Flags from several jammers are combined with OR, so callers test bits instead of
		/// comparing values.
		/// </summary>
		Jammed		= 1 << 0,
		Disabled	= 1 << 1,
		Stealthed	= 1 << 2,
		ForcedOn	= 1 << 3,
	}

	[MinMaxRange(10f, 200f)]
	public Vector2 range = new Vector2(35, 100);

	int mFrequency;
	Action mAction;

	[TNet.GameOption(-41, true)]
	[TNet.Validator("isInteractable")]
	[TNet.DoNotObfuscate]
	public int frequency
	{
		get { return mFrequency; }
		set 
		{
			// Set only runs when the value actually changes.
			if (mFrequency != value)
			{
				mFrequency = value;
				Set("frequency", value);
			}
		}
	}

	[DoNotObfuscate]
	protected bool isInteractable
	{
		get
		{
			var ent = entity;
			return ent != null && ent.isInteractable;
		}
	}

	[TNet.GameOption(-40, true)]
	[TNet.Validator("isInteractable")]
	[TNet.DoNotObfuscate]
	public Action action
	{
		get { return mAction; }
		set
		{
			if (mAction != value)
			{
				mAction = value;
				Set("action", value);
			}
		}
	}

	public override void AppendTooltipText (StringBuilder sb)
	{
		if (sb.Length > 0) sb.Append("\n");
		GameTools.AppendLocalizedFormat(sb, "rangeStat", GameTools.HighlightText(Game.UnitsToMeters(range.x).ToString("N0") + "-" + Game.UnitsToMeters(range.y).ToString("N0")));
		base.AppendTooltipText(sb);
	}

	protected void OnEnable () { list.Add(this); }
	protected void OnDisable () { list.Remove(this); }

	public override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		if (data != null)
		{
			// Absent children keep the current values, and Set is not called here.
			mFrequency = data.GetChild<int>("frequency", mFrequency);
			mAction = data.GetChild<Action>("action", mAction);
		}
	}

	static public List<SensorJammer> list = new List<SensorJammer>();
	static RandomGenerator mRand = new RandomGenerator();

	static public int GetJammedStatus (FactionObject obj, int frequency = 0)
	{
		if (!obj) return 0;

		int status = 0;
		Vector3 pos = obj.trans.position;
		
		for (int i = 0; i < list.size; ++i)
		{
			var jammer = list.buffer[i];
			if (!jammer.isActivePoweredAndFunctional) continue;

			float dist = Vector3.Distance(pos, jammer.trans.position);
			if (dist > jammer.range.y) continue;

			if (dist < jammer.range.x)
			{
				status |= jammer.GetStatus(jammer.entity.GetReaction(obj), frequency);
			}
			else
			{
				// rval runs from 0 at range.x to 1 at range.y: range 35-100 and distance 67.5 give
				// 0.5, applied only when the roll exceeds it.
				float rval = (dist - jammer.range.x) / (jammer.range.y - jammer.range.x);
				// The seed combines serverUptime / 1000 with the object's uid modulo 10000, so the
				// same object and time step get the same roll.
				mRand.SetSeed((uint)(TNManager.serverUptime / 1000 + obj.tno.uid % 10000));

				if (rval < mRand.value)
				{
					status |= jammer.GetStatus(jammer.entity.GetReaction(obj), frequency);
				}
			}
		}
		return status;
	}

	/// <summary>
	/// Same as GetJammedStatus only this allows for custom 'from' location, rather than using the object's position.
	/// </summary>

	static public int GetJammedStatus (FactionObject src, Vector3 pos, int frequency = 0)
	{
		// src supplies the reaction and the seed, while pos replaces its position in the distance
		// tests.
		int status = 0;

		for (int i = 0; i < list.size; ++i)
		{
			var jammer = list.buffer[i];
			if (!jammer.isActivePoweredAndFunctional) continue;

			float dist = Vector3.Distance(pos, jammer.trans.position);
			if (dist > jammer.range.y) continue;

			if (dist < jammer.range.x)
			{
				status |= jammer.GetStatus(jammer.entity.GetReaction(src), frequency);
			}
			else
			{
				float rval = (dist - jammer.range.x) / (jammer.range.y - jammer.range.x);
				mRand.SetSeed((uint)(TNManager.serverUptime / 1000 + src.tno.uid % 10000));

				if (rval < mRand.value)
				{
					status |= jammer.GetStatus(jammer.entity.GetReaction(src), frequency);
				}
			}
		}
		return status;
	}

	int GetStatus (GameFaction.Reaction reaction, int frequency)
	{
		int status = 0;

		// A frequency of 0 means none; a match adds ForcedOn for Activate and Disabled otherwise.
		if (frequency != 0 && this.frequency == frequency)
		{
			if (mAction == Action.Activate) status |= (int)Status.ForcedOn;
			else status |= (int)Status.Disabled;
		}

		// The reaction is the jammer entity's toward the object: Neutral adds Stealthed, Hostile
		// adds Jammed, and other reactions add nothing.
		if (reaction == GameFaction.Reaction.Neutral)
		{
			status |= (int)Status.Stealthed;
		}
		else if (reaction == GameFaction.Reaction.Hostile)
		{
			status |= (int)Status.Jammed;
		}
		return status;
	}

	/// <summary>
	/// Get the ratio of influence (0-1) that the specified Jammer position and frequency has on the objects at the specified position.
	/// The returned value doesn't actually tell you if there is a jammer present, and is thus not the one you should use most of the times.
	/// It's meant to be used directly in the jammer radial view to show the visual area of influence.
	/// </summary>

	static public float GetJammedSignal (Vector3 pos, int frequency)
	{
		if (frequency == 0) return 0;
		float value = 0f;

		for (int i = 0; i < list.size; ++i)
		{
			var jammer = list.buffer[i];
			// Only isActive is checked here, not power or function.
			if (jammer.frequency != frequency || !jammer.isActive) continue;

			float dist = Vector3.Distance(pos, jammer.trans.position);
			if (dist > jammer.range.y) continue;

			// Activate adds and Disable subtracts: full weight inside range.x, then a linear fall
			// to 0 at range.y, so 67.5 in 35-100 adds 0.5. Overlapping jammers sum before the
			// clamp to -1..1.
			if (dist < jammer.range.x)
			{
				if (jammer.mAction == Action.Activate) ++value;
				else --value;
			}
			else
			{
				float rval = 1f - (dist - jammer.range.x) / (jammer.range.y - jammer.range.x);
				if (jammer.mAction == Action.Activate) value += rval;
				else value -= rval;
			}
		}
		return Mathf.Clamp(value, -1f, 1f);
	}

	static public bool MatchStatus (FactionObject obj, Status status, int frequency = 0)
	{
		int jammed = GetJammedStatus(obj, frequency);
		return (jammed & (int)status) != 0;
	}

	static public bool MatchStatus (int status, Status expected) { return (status & (int)expected) != 0; }

	/// <summary>
	/// Uses frequency 0, so only the reaction-based Jammed bit can match.
	/// </summary>
	static public bool IsJammed (FactionObject obj) { return (GetJammedStatus(obj) & (int)Status.Jammed) != 0; }
}

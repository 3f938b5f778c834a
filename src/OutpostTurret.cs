using UnityEngine;

/// <summary>
/// A turret built at an outpost: it defends the outpost in whose area it stands, and draws on its storage.
/// </summary>

public class OutpostTurret : ControllableEntity
{
	[Tooltip("Whether the turret marks a trading post rather than a defence")]
	public bool forTrade = false;

	/// <summary>
	/// Outpost the turret defends.
	/// </summary>

	public FactionOutpost outpost { get { return FactionOutpost.Find(truePosition); } }
}

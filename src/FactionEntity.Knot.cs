using UnityEngine;
using TNet;

/// <summary>
/// The faction side of a faction entity. (Kept apart from FactionEntity.cs only until GameFaction comes into the build.)
/// </summary>

public partial class FactionEntity
{
	/// <summary>
	/// Faction the entity belongs to, or null if it belongs to none.
	/// </summary>

	public virtual GameFaction faction { get { return GameFaction.Get(factionID); } }

	/// <summary>
	/// Name of the entity's faction, as the players see it.
	/// </summary>

	public string factionName { get { return GameFaction.FindName(factionID); } }

	/// <summary>
	/// Whether the entity belongs to one of the factions the game runs (raiders, traders...) rather than to players.
	/// </summary>

	public bool isNPCFaction { get { GameFaction fac = faction; return fac != null && !fac.isPlayerFaction; } }

	/// <summary>
	/// Whether the entity is on the players' side: in a players' faction or in none.
	/// </summary>

	public bool isPlayerFaction { get { return !isNPCFaction; } }
}

/// <summary>
/// A faction object that stands in the world on its own and can change sides: vehicles, turrets, wrecks and outposts, but not
/// an outpost's buildings. Weapons, projectiles, colour pickers and global entities work with it.
/// </summary>

public class FactionEntity : FactionObject
{
	/// <summary>
	/// Move the entity to the faction (0 for none).
	/// </summary>

	public void SetFaction (uint factionID) { if (this.factionID != factionID) Set("faction", factionID); }

	/// <summary>
	/// Move the entity to the faction (null for none).
	/// </summary>

	public void SetFaction (GameFaction fac) { SetFaction((fac != null) ? fac.uid : 0U); }
}

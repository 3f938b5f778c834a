/// <summary>
/// Game's link to Steam. (Kept apart from Game.cs only until Steam comes into the build.)
/// </summary>

public partial class Game
{
	static partial void UnlockOnSteam (string name, bool sync) { Steam.UnlockAchievement(name, sync); }
}

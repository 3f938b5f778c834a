/// <summary>
/// While this skill is active, the AI vehicles that follow the player stay passive.
/// </summary>

public class SkillPassive : ActiveSkill
{
}

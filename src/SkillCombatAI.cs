/// <summary>
/// While this skill is active, the vehicle's turrets aim and fire by themselves with the combat AI.
/// </summary>

public class SkillCombatAI : ActiveSkill
{
}

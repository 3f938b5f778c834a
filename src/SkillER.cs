/// <summary>
/// Emergency repairs: while this skill should be active, an aircraft's repairs go on while it flies.
/// </summary>

public class SkillER : ActiveSkill
{
}

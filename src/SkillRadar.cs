/// <summary>
/// The scanner's skill: a scan that runs for its duration, then waits out its cooldown.
/// </summary>

public class SkillRadar : ActiveSkill
{
}

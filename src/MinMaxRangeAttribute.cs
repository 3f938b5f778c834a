/// <summary>
/// Marks a Vector2 field as a min-max pair (x = min, y = max) limited to the given range in the editor.
/// </summary>

[System.AttributeUsage(System.AttributeTargets.Field)]
public class MinMaxRangeAttribute : System.Attribute
{
	public readonly float min;
	public readonly float max;

	public MinMaxRangeAttribute (float min, float max) { this.min = min; this.max = max; }
}

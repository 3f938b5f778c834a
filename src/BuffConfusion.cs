/// <summary>
/// Confusion buff.
/// </summary>

public class BuffConfusion : BuffStatModifier { }

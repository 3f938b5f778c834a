/// <summary>
/// A placed object whose crafting cost depends on how it is placed (a road costs by its length).
/// </summary>

public interface IVariableCostObject
{
	/// <summary>
	/// Multiplier applied to the object's crafting requirements.
	/// </summary>

	float resourceCostMultiplier { get; }
}

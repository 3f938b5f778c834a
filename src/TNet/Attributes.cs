using System;

namespace TNet
{
/// <summary>
/// BuildMode configurable option's clamp attribute helps display this property as a slider UI control.
/// </summary>

[AttributeUsage((AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public sealed class ClampAttribute : Attribute
{
    public float min;
    /// <summary>
    /// Default range 0..1, but the only constructor always overwrites both values.
    /// </summary>
    public float max = 1f;

    public ClampAttribute(float min, float max)
    {
        this.min = min;
        this.max = max;
    }
}

/// <summary>
/// Attribute indicating that an input field should be hidden.
/// Useful for passwords.
/// </summary>

[AttributeUsage((AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public sealed class PasswordAttribute : Attribute
{
    public PasswordAttribute() { }
}

/// <summary>
/// Derive from this attribute class to define a list of strings to be replaced with an index / popup in the UIOptionMenu.
/// </summary>

[AttributeUsage((AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public abstract class StringEnumAttribute : Attribute
{
    /// <summary>
    /// Get the list of values for the specified object.
    /// </summary>

    public abstract string[] GetValues(object target);
}

/// <summary>
/// Attribute that displays the integer as a string enumeration in the UI.
/// </summary>

[AttributeUsage((AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public sealed class PopupAttribute : StringEnumAttribute
{
    string[] mValues;

    public PopupAttribute(params string[] values) { mValues = values; }

    /// <summary>
    /// Get the list of values.
    /// </summary>

    public override string[] GetValues(object target) { return mValues; }
}

/// <summary>
/// Attribute that displays the value as a step-based slider.
/// </summary>

[AttributeUsage((AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public sealed class StepsAttribute : Attribute
{
    public int steps;

    public StepsAttribute(int steps) { this.steps = steps; }
}
}

// Stand-in for the engine's inspector and component attributes: markers; Range keeps its limits, which the options window reads.
using System;

namespace UnityEngine
{
/// <summary>
/// Tooltip shown for a field in the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class TooltipAttribute : Attribute
{
	public TooltipAttribute (string tooltip) { }
}

/// <summary>
/// Limits a numeric field to min..max in the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class RangeAttribute : Attribute
{
	public readonly float min;
	public readonly float max;
	public RangeAttribute (float min, float max) { this.min = min; this.max = max; }
}

/// <summary>
/// Header line shown above a field in the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
public class HeaderAttribute : Attribute
{
	public HeaderAttribute (string header) { }
}

/// <summary>
/// Adds a method to the component's context menu in the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class ContextMenuAttribute : Attribute
{
	public ContextMenuAttribute (string itemName) { }
}

/// <summary>
/// Hides a serialized field from the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Field, Inherited = true)]
public class HideInInspectorAttribute : Attribute { }

/// <summary>
/// Serializes a non-public field.
/// </summary>

[AttributeUsage(AttributeTargets.Field, Inherited = true)]
public class SerializeField : Attribute { }

/// <summary>
/// Components that must be on the same game object: adding the component adds those it lacks.
/// </summary>

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class RequireComponent : Attribute
{
	public readonly Type[] types;
	public RequireComponent (Type requiredComponent) { types = new Type[] { requiredComponent }; }
	public RequireComponent (Type requiredComponent, Type requiredComponent2) { types = new Type[] { requiredComponent, requiredComponent2 }; }
}

/// <summary>
/// Lets a script's messages run in the editor too.
/// </summary>

[AttributeUsage(AttributeTargets.Class)]
public class ExecuteInEditMode : Attribute { }

/// <summary>
/// Where the component is listed in the editor's Add Component menu.
/// </summary>

[AttributeUsage(AttributeTargets.Class)]
public class AddComponentMenu : Attribute
{
	public AddComponentMenu (string menuName) { }
}

/// <summary>
/// Allows only one component of this type on a game object.
/// </summary>

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class DisallowMultipleComponent : Attribute { }

/// <summary>
/// Marks an image effect that runs before transparent geometry is drawn.
/// </summary>

[AttributeUsage(AttributeTargets.Method)]
public class ImageEffectOpaque : Attribute { }
}

namespace UnityEngine.Serialization
{
/// <summary>
/// Old name of a renamed serialized field, so that saved data still finds it.
/// </summary>

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
public class FormerlySerializedAsAttribute : Attribute
{
	public FormerlySerializedAsAttribute (string oldName) { }
}
}

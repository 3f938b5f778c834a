// Stand-in for the engine's inspector and component attributes: they only carry their arguments.
using System;

namespace UnityEngine
{
/// <summary>
/// Tooltip shown for a field in the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class TooltipAttribute : Attribute
{
	public readonly string tooltip;
	public TooltipAttribute (string tooltip) { this.tooltip = tooltip; }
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
	public readonly string header;
	public HeaderAttribute (string header) { this.header = header; }
}

/// <summary>
/// Adds a method to the component's context menu in the editor.
/// </summary>

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class ContextMenuAttribute : Attribute
{
	public readonly string menuItem;
	public ContextMenuAttribute (string itemName) { menuItem = itemName; }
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
/// Components that must be on the same game object; the engine adds them when this one is added.
/// </summary>

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class RequireComponent : Attribute
{
	public Type m_Type0;
	public Type m_Type1;
	public Type m_Type2;
	public RequireComponent (Type requiredComponent) { m_Type0 = requiredComponent; }
	public RequireComponent (Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
	public RequireComponent (Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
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
	public readonly string componentMenu;
	public AddComponentMenu (string menuName) { componentMenu = menuName; }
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
	public readonly string oldName;
	public FormerlySerializedAsAttribute (string oldName) { this.oldName = oldName; }
}
}

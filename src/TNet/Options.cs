using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TNet
{
/// <summary>
/// GameOption attribute marks fields or methods that should be exposed to advanced configuration screens.
/// Has support for the UIConfigurableOption to generate corresponding UI controls.
/// If the configurable option is in fact a method, the method will be invoked when its value changes.
/// </summary>

[AttributeUsage((AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public class GameOption : Attribute
{
    /// <summary>
    /// Order in which options are sorted.
    /// </summary>

    public int sortingOrder;

    /// <summary>
    /// Optional name of the target's field or property that provides the caption text.
    /// </summary>

    public string captionProperty;

    /// <summary>
    /// Set per use from the list built by GetOptions; cleared again after cloning, so the cached
    /// attribute instance only has a target while a caller is working with it.
    /// </summary>
    [NonSerialized] public UnityEngine.MonoBehaviour target;
    [NonSerialized] public List<GameObject> gos = new List<GameObject>();
    [NonSerialized] public UIHoverTooltip tooltip;
    [NonSerialized] public List<MonoBehaviour> uiComponents = new List<MonoBehaviour>();

    /// <summary>
    /// The first game object is the primary control. Its UIHoverTooltip is fetched only when the
    /// list was empty, so replacing entry 0 later leaves the old tooltip reference in place.
    /// </summary>
    public GameObject go
    {
        get { return gos.size != 0 ? gos.buffer[0] : null; }
        set
        {
            if (gos.size == 0)
            {
                gos.Add(value);
                tooltip = value.GetComponent<UIHoverTooltip>();
            }
            else gos.buffer[0] = value;
        }
    }
    /// <summary>
    /// The first component is the primary UI control; InvokeOnUpdateUI runs only when it is set.
    /// </summary>
    public MonoBehaviour uiComponent
    {
        get { return uiComponents.size != 0 ? uiComponents.buffer[0] : null; }
        set
        {
            if (uiComponents.size == 0)
            {
                uiComponents.Add(value);
            }
            else uiComponents.buffer[0] = value;
        }
    }
    /// <summary>
    /// Whether the text should be looked up within the localization. True by default.
    /// </summary>

    public bool localized = true;

    /// <summary>
    /// Another name for 'localized': whether the caption is a key looked up within the localization.
    /// </summary>

    public bool useKey { get { return localized; } set { localized = value; } }
    /// <summary>
    /// Category identifier this option belong in. If you have more than one group of options, create multiple panels in the UIOptionMenu.
    /// </summary>

    public string category;

    /// <summary>
    /// Copies settings and resolved reflection data without calling the method or property setters,
    /// so the attribute arrays are shared rather than looked up again. uiComponents gets its own
    /// list, but gos and tooltip are not copied and start empty.
    /// </summary>
    public GameOption(GameOption other)
    {
        sortingOrder = other.sortingOrder;
        category = other.category;
        localized = other.localized;
        captionProperty = other.captionProperty;
        target = other.target;

        if (other.uiComponents != null)
        {
            uiComponents = new List<MonoBehaviour>();
            for (int i = 0; i < other.uiComponents.size; i++)
            {
                uiComponents.Add(other.uiComponents.buffer[i]);
            }
        }
        mProp = other.mProp;
        mMethod = other.mMethod;
        mValidators = other.mValidators;
        mReadOnly = other.mReadOnly;
        mOnUpdate = other.mOnUpdate;
        mTooltip = other.mTooltip;
    }

    public GameOption(int sortingOrder, bool localized = true, string category = null)
    {
        this.category = category;
        this.sortingOrder = sortingOrder;
        this.localized = localized;
    }

    public GameOption(OptionField field, bool localized = true, string category = null) : this((int)field, localized, category) { }

    public GameOption(string nameProperty = null, int sortingOrder = 0, bool localized = true, string category = null)
    {
        this.category = category;
        this.sortingOrder = sortingOrder;
        this.localized = localized;
        captionProperty = nameProperty;
    }

    public MethodInfo method
    {
        get { return mMethod; }
        set
        {
            // Setting the same method again skips the attribute lookups; any change clears the
            // property so only one of the two is ever active.
            if (mMethod != value)
            {
                mMethod = value;
                mProp = null;
                // mMethod must be assigned before these calls, because GetAttributes reads the
                // current member.
                mValidators = GetAttributes<ValidatorAttribute>();
                mReadOnly = GetAttributes<ReadOnlyAttribute>();
                mOnUpdate = GetAttributes<OnUpdateAttribute>();
                mTooltip = GetAttribute<GameTooltipAttribute>();
            }
        }
    }

    /// <summary>
    /// Property associated with this option, if any.
    /// </summary>

    public FieldOrProperty property
    {
        get { return mProp; }
        set
        {
            // Same as for method: assigning a property clears the method and reloads every
            // attribute from the new member.
            if (mProp != value)
            {
                mProp = value;
                mMethod = null;
                mValidators = GetAttributes<ValidatorAttribute>();
                mReadOnly = GetAttributes<ReadOnlyAttribute>();
                mOnUpdate = GetAttributes<OnUpdateAttribute>();
                mTooltip = GetAttribute<GameTooltipAttribute>();
            }
        }
    }

    private MethodInfo mMethod;
    private FieldOrProperty mProp;
    private ValidatorAttribute[] mValidators;
    private ReadOnlyAttribute[] mReadOnly;
    private OnUpdateAttribute[] mOnUpdate;
    private GameTooltipAttribute mTooltip;

    /// <summary>
    /// Option name: the name of the associated property or method.
    /// </summary>

    public virtual string name { get { return mProp != null ? mProp.name : (mMethod != null ? mMethod.Name : "Unnamed"); } }

    /// <summary>
    /// Whether this option is valid.
    /// </summary>

    public virtual bool isValid
    {
        get
        {
            // With no target there is nothing to evaluate validators against, so the option counts
            // as invalid. Every validator must pass; a missing array means valid.
            if (target == null) return false;
            if (mValidators == null) return true;
            for (int i = 0, imax = mValidators.Length; i < imax; ++i)
            {
                ValidatorAttribute val = mValidators[i];
                if (!val.Evaluate(target)) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Whether this option is read-only.
    /// </summary>

    public virtual bool isReadOnly
    {
        get
        {
            // Read-only when there is no target, when the property has no setter, or when any
            // ReadOnly attribute evaluates true.
            if (target == null) return true;
            if (mProp != null && !mProp.canWrite) return true;
            if (mReadOnly == null) return false;
            for (int i = 0, imax = mReadOnly.Length; i < imax; ++i)
            {
                ReadOnlyAttribute val = mReadOnly[i];
                if (val.Evaluate(target)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Tooltip text, if any.
    /// </summary>

    public virtual string tooltipText { get { return (target == null || mTooltip == null) ? null : mTooltip.Evaluate(target); } }

    /// <summary>
    /// Value associated with this configurable option.
    /// </summary>

    public virtual object value
    {
        get { return Get(target); }
        set { Set(target, value); }
    }

    /// <summary>
    /// Caption text.
    /// </summary>

    public virtual string captionText
    {
        get
        {
            // A captionProperty on the target takes precedence over the member name, and in that
            // case the text is not localized.
            if (!string.IsNullOrEmpty(captionProperty) && target != null) return target.GetFieldOrPropertyValue<string>(captionProperty);
            return localized ? Localization.Get(name, true) : name;
        }
    }

    /// <summary>
    /// Get the value for this option if the target is valid.
    /// </summary>

    public object Get(object target)
    {
        // Only fields and properties have a value; method options always return null here.
        if (target != null && mProp != null) return mProp.GetValue(target);
        return null;
    }

    public T Get<T>() { return Get<T>(target); }

    /// <summary>
    /// Get the value for this option if the target is valid.
    /// </summary>

    public T Get<T>(object target)
    {
        if (target != null && mProp != null) return mProp.GetValue<T>(target);
        return default(T);
    }

    /// <summary>
    /// Invoke the specified option if it's a method.
    /// </summary>

    public void Invoke(object target)
    {
        if (target == null || mMethod == null) return;
        // The target is swapped in temporarily so isValid, isReadOnly and the update callbacks see
        // the passed object, and it is restored afterwards. A target that is not a MonoBehaviour
        // becomes null, so the option then counts as invalid and nothing runs.
        var before = this.target;
        this.target = target as MonoBehaviour;

        if (isValid && !isReadOnly)
        {
            mMethod.Invoke(target, null);
            InvokeOnUpdateUI();
        }
        this.target = before;
    }

    /// <summary>
    /// Set the specified value. Assumes that some sort of an event has taken place, such
    /// as the slider or input field being moved, as opposed to the value being set by
    /// yourself.
    /// </summary>

    public virtual void Set(object target, object val)
    {
        if (target == null) return;
        var before = this.target;
        this.target = target as MonoBehaviour;

        if (isValid && !isReadOnly)
        {
            if (mProp != null)
            {
                mProp.SetValue(target, val, null);
            }
            else if (mMethod != null)
            {
                // A method option ignores val and is simply invoked with no arguments.
                mMethod.Invoke(target, null);
            }
            InvokeOnUpdateUI();
        }
        this.target = before;
    }

    public void InvokeOnUpdateUI()
    {
        // Callbacks receive this option and are invoked on the target by method name.
        if (mOnUpdate != null && target != null && uiComponent != null)
        {
            for (int i = 0, imax = mOnUpdate.Length; i < imax; ++i)
            {
                OnUpdateAttribute upd = mOnUpdate[i];
                if (!string.IsNullOrEmpty(upd.methodName)) TypeExtensions.Invoke(target, upd.methodName, this);
            }
        }
    }

#region Helper: Find Attributes

    /// <summary>
    /// Gets the first attribute of the specified type.
    /// </summary>

    public T GetAttribute<T>() where T : Attribute
    {
        // The property path returns its own result, even null, without falling back to the method.
        if (mProp != null) return mProp.GetAttribute<T>();

        if (mMethod != null && mMethod.IsDefined(typeof(T), true))
        {
            return (T)mMethod.GetCustomAttributes(typeof(T), true)[0];
        }
        return null;
    }

    /// <summary>
    /// Gets all attributes of the specified type found on the property.
    /// </summary>

    public T[] GetAttributes<T>() where T : Attribute
    {
        if (mProp != null) return mProp.GetAttributes<T>();

        // Goes through the method getter rather than the field directly; it returns the same
        // value.
        if (method != null && method.IsDefined(typeof(T), true))
        {
            return (T[])method.GetCustomAttributes(typeof(T), true);
        }
        return null;
    }

    /// <summary>
    /// Check to see whether the specified attribute is present.
    /// </summary>

    public bool HasAttribute<T>() where T : Attribute
    {
        if (mProp != null) return mProp.HasAttribute<T>();
        if (mMethod != null) return mMethod.IsDefined(typeof(T), true);
        return false;
    }
#endregion

    public virtual GameOption Clone() { return new GameOption(this); }
}

/// <summary>
/// BuildMode configurable option's read-only property. If the specified property is true,
/// nothing will happen when a UI control gets modified.
/// </summary>

[AttributeUsage((AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = true)]
public class ReadOnlyAttribute : Attribute
{
    public string property;
    public bool inverted;

    public ReadOnlyAttribute() {}
    public ReadOnlyAttribute(string property) { this.property = property; }
    public ReadOnlyAttribute(string property, bool inverted) { this.property = property; this.inverted = inverted; }

    /// <summary>
    /// Evaluate the property for the specified target object.
    /// </summary>

    public bool Evaluate(object target)
    {
        // With no property named, the attribute makes the option read-only unconditionally. A
        // missing property reads as false.
        if (string.IsNullOrEmpty(property)) return true;
        bool val = target.GetFieldOrPropertyValue<bool>(property, false);
        return inverted ? !val : val;
    }
}

/// <summary>
/// BuildMode configurable option's validator property. If the specified property is false,
/// nothing will happen when a UI control gets modified.
/// </summary>

[AttributeUsage((AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = true)]
public class ValidatorAttribute : Attribute
{
    public string property;
    public bool inverted;

    public ValidatorAttribute(string property) { this.property = property; }
    public ValidatorAttribute(string property, bool inverted) { this.property = property; this.inverted = inverted; }

    /// <summary>
    /// Evaluate the property for the specified target object.
    /// </summary>

    public bool Evaluate(object target)
    {
        // A missing property reads as true, so an unresolvable validator does not block the
        // option.
        if (string.IsNullOrEmpty(property)) return true;
        bool val = target.GetFieldOrPropertyValue(property, true);
        return inverted ? !val : val;
    }
}

/// <summary>
/// Tooltip to attach to the option.
/// </summary>

[AttributeUsage((AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = false)]
public class GameTooltipAttribute : Attribute
{
    public string property;
    public bool isLocalizationText = true;

    public GameTooltipAttribute(string property, bool isLocalizationText = true)
    {
        this.property = property;
        this.isLocalizationText = isLocalizationText;
    }

    /// <summary>
    /// Evaluate the property for the specified target object.
    /// </summary>

    public string Evaluate(object target)
    {
        // When localized, property is used as the localization key rather than read from the
        // target.
        if (isLocalizationText) return Localization.Get(property, true);
        if (string.IsNullOrEmpty(property)) return null;
        return target.GetFieldOrPropertyValue(property, (string)null);
    }
}

/// <summary>
/// Methods listed here will be triggered when the UILabel or UIInput is automatically updated with the option's value.
/// </summary>

[AttributeUsage((AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property), AllowMultiple = true)]
public class OnUpdateAttribute : Attribute
{
    public string methodName;
    public OnUpdateAttribute(string methodName) { this.methodName = methodName; }
}
}

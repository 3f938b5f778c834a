/*
 * Finds GameOption attributes on a type's fields, readable properties and methods through
 * reflection, and caches them per type. The GameObject and MonoBehaviour overloads then turn these
 * cached templates into option lists bound to live scripts. For each template, they briefly set
 * its target, filter by subtype, category and, if asked, isValid, add a Clone to the caller's
 * list, and clear the target again. The caller's list is then sorted by sortingOrder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TNet
{
public static class GameOptionExtensions
{
    /// <summary>
    /// The cached attribute instances are shared by every caller, so the overloads below hand out
    /// clones rather than the instances themselves.
    /// </summary>
    static Dictionary<Type, List<GameOption>> mOptions = new Dictionary<Type, List<GameOption>>();

    public static List<GameOption> GetOptions(this Type type)
    {
        List<GameOption> opts = null;

        if (!mOptions.TryGetValue(type, out opts))
        {
            opts = new List<GameOption>();
            mOptions[type] = opts;

            // Private and static members are included as well as public instance ones.
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            // Gather fields
            var fields = type.GetFields(flags);
            for (int i = 0, imax = fields.Length; i < imax; ++i)
            {
                var field = fields[i];
                if (field.IsDefined(typeof(GameOption), true))
                {
                    // GameOption does not allow multiple uses, so element 0 is the only one.
                    var opt = field.GetCustomAttributes(typeof(GameOption), true)[0] as GameOption;
                    // Assigning property also clears method and reloads the validator, read-only,
                    // on-update and tooltip attributes from the member.
                    opt.property = FieldOrProperty.Create(type, field);
                    opts.Add(opt);
                }
            }

            // Gather properties
            var props = type.GetProperties(flags);
            for (int i = 0, imax = props.Length; i < imax; ++i)
            {
                var prop = props[i];
                // Properties that cannot be read are skipped.
                if (!prop.CanRead) continue;

                if (prop.IsDefined(typeof(GameOption), true))
                {
                    var opt = prop.GetCustomAttributes(typeof(GameOption), true)[0] as GameOption;
                    opt.property = FieldOrProperty.Create(type, prop);
                    opts.Add(opt);
                }
            }

            // Gather methods
            var methods = type.GetCache().GetMethods(flags);

            for (int i = 0, imax = methods.Count; i < imax; ++i)
            {
                var method = methods.buffer[i];
                if (method.method.IsDefined(typeof(GameOption), true))
                {
                    var opt = method.method.GetCustomAttributes(typeof(GameOption), true)[0] as GameOption;
                    // Assigning method clears property and reloads the related attributes from the
                    // method.
                    opt.method = method.method;
                    opts.Add(opt);
                }
            }
        }
        return opts;
    }

    /// <summary>
    /// Get the options of the scripts attached to the specified game object.
    /// </summary>

    public static void GetOptions<T> (this GameObject go, List<T> list, string category = null, bool includeChildren = false, bool onlyValid = false) where T : GameOption
    {
        // When the object is null or destroyed, the method returns without adding to or sorting
        // the list.
        if (!go) return;

        try
        {
            var behaviours = includeChildren ? go.GetComponentsInChildren<MonoBehaviour>() : go.GetComponents<MonoBehaviour>();

            for (int h = 0, hmax = behaviours.Length; h < hmax; ++h)
            {
                var mb = behaviours[h];
                var opts = mb.GetType().GetOptions();

                for (int i = 0; i < opts.size; ++i)
                {
                    // The cast drops options that are not of the requested subtype T.
                    var opt = opts.buffer[i] as T;

                    if (opt != null)
                    {
                        // A null category accepts options in every category.
                        if (category == null || opt.category == category)
                        {
                            // The target is set on the shared template so that isValid can
                            // evaluate it and Clone copies it, which leaves the clone bound to
                            // this script.
                            opt.target = mb;
                            try
                            {
                                // The finally block clears the template's target on every path,
                                // including continue and exceptions.
                                if (onlyValid && !opt.isValid) { opt.target = null; continue; }
                                list.Add(opt.Clone() as T);
                            }
                            finally { opt.target = null; }
                        }
                    }
                }
            }
        }
        catch (Exception ex) { Debug.LogException(ex); }
        // This sorts the entire list, including any entries the caller added before the call.
        list.Sort(delegate (T a, T b) { return a.sortingOrder.CompareTo(b.sortingOrder); });
    }

    /// <summary>
    /// Get the options of the specified script.
    /// </summary>

    public static void GetOptions<T> (this MonoBehaviour mb, List<T> list, string category = null, bool includeChildren = false, bool onlyValid = false) where T : GameOption
    {
        // A null or destroyed script returns without changing the list.
        if (!mb) return;

        try
        {
            List<GameOption> opts = mb.GetType().GetOptions();

            for (int i = 0; i < opts.size; ++i)
            {
                var opt = opts.buffer[i] as T;

                if (opt != null)
                {
                    if (category == null || opt.category == category)
                    {
                        opt.target = mb;
                        try
                        {
                            // Each option is checked against this script's validators before it is
                            // cloned.
                            if (onlyValid && !opt.isValid) { opt.target = null; continue; }
                            list.Add(opt.Clone() as T);
                        }
                        finally { opt.target = null; }
                    }
                }
            }
        }
        catch (Exception ex) { Debug.LogException(ex); }
        // Exceptions caught above are logged, and whatever was added before the exception is still
        // sorted here.
        list.Sort(delegate (T a, T b) { return a.sortingOrder.CompareTo(b.sortingOrder); });
    }
}
}

/*
 * Finds attributes on a property or type by exact runtime type, so an attribute derived from T
 * never matches. Each method fetches all attributes through reflection, passing inherit on, and
 * filters them itself. The single-result methods return the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

public static class PropertyInfoEx
{
    public static T GetCustomAttribute<T>(this PropertyInfo p, bool inherit) where T : Attribute
    {
        var attributes = p.GetCustomAttributes(inherit);
        foreach (var attribute in attributes)
        {
            if (attribute.GetType() == typeof(T))
                return attribute as T;
        }
        return default(T);
    }

    public static List<T> GetCustomAttributes<T>(this PropertyInfo p, bool inherit) where T : Attribute
    {
        List<T> matches = new List<T>();

        var attributes = p.GetCustomAttributes(inherit);
        foreach (var attribute in attributes)
        {
            // Gathers every exact match in order, giving an empty list, never null, when none
            // match.
            if (attribute.GetType() == typeof(T))
                matches.Add(attribute as T);
        }
        return matches;
    }

    public static T GetCustomAttribute<T>(this Type p, bool inherit) where T : Attribute
    {
        var attributes = p.GetCustomAttributes(inherit);
        foreach (var attribute in attributes)
        {
            if (attribute.GetType() == typeof(T))
                return attribute as T;
        }
        return default(T);
    }
}

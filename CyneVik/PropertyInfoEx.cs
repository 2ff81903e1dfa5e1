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
        var _validations = p.GetCustomAttributes(inherit);
        foreach (var _validation in _validations)
        {
            if (_validation.GetType() == typeof(T))
                return _validation as T;
        }
        return default(T);
    }

    public static List<T> GetCustomAttributes<T>(this PropertyInfo p, bool inherit) where T : Attribute
    {
        List<T> _attrs = new List<T>();

        var _validations = p.GetCustomAttributes(inherit);
        foreach (var _validation in _validations)
        {
            // Gathers every exact match in order, giving an empty list, never null, when none
            // match.
            if (_validation.GetType() == typeof(T))
                _attrs.Add(_validation as T);
        }
        return _attrs;
    }

    public static T GetCustomAttribute<T>(this Type p, bool inherit) where T : Attribute
    {
        var _validations = p.GetCustomAttributes(inherit);
        foreach (var _validation in _validations)
        {
            if (_validation.GetType() == typeof(T))
                return _validation as T;
        }
        return default(T);
    }
}

/*
 * Static front over a single IniInstance that always uses the Config section. SetConfig must run
 * before any Get or Set to pick the file.
 */
using System;
using Nito.AsyncEx;

namespace CyneVik;

public class IniHelper
{
    private static IniInstance iniInstance;

    public static void SetConfig(string filename)
    {
        iniInstance = new IniInstance(filename);
    }

    public static string Get(string key)
    {
        return iniInstance.Get("Config", key, "");
    }

    public static string Get(string key, string def)
    {
        return iniInstance.Get("Config", key, def);
    }

    public static void Set(string key, string value)
    {
        iniInstance.Set("Config", key, value);
    }

    public static T? Get<T>(string key, T? def = default(T?))
    {
        try
        {
            var value = Get(key, null);
            if (value == null)
            {
                return def;
            }

            // Convert.ChangeType handles IConvertible targets such as int or bool. A failed
            // conversion, for example "abc" to int, returns def.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return def;
        }
    }
}

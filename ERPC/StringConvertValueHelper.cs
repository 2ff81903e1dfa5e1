/*
 * Converts between strings and typed values: strings pass through unchanged, enums and other value
 * types are parsed or rendered with ToString, and all other types go through JSON.
 */
using System;
using CyneVik;

namespace ERPC
{
    public class StringConvertValueHelper
    {
        public static Object To(Type type, string value)
        {
            if (type == typeof(string)) { return value; }

            if (type.IsValueType)
            {
                // Enum names are matched case-insensitively.
                if (type.IsEnum) { return Enum.Parse(type, value, true); }

                return Convert.ChangeType(value, type);
            }

            if (value == null) { return null; }
            return JsonHelper.Deserialize(type, value);
        }

        public static String To(Object obj)
        {
            // A null object yields null, and reference types other than string are serialized to
            // JSON.
            if (obj == null) { return null; }
            if (obj is string) { return obj.ToString(); }

            Type type = obj.GetType();
            if (type.IsValueType)
            {
                if (type.IsEnum && obj is int) { return ((int)obj).ToString(); }
                return obj.ToString();
            }

            return JsonHelper.Serialize(obj);
        }
    }
}

/*
 * Copies values from a form-style NameValueCollection or a Json.NET token onto the public
 * properties of an existing object by reflection, matching each property by name. Both overloads
 * walk the properties once and skip names that have no entry. They pick a conversion by property
 * type: bool, string, numeric types, DateTime (which also accepts numeric Unix timestamps) and
 * enums, with everything else going to a TypeDescriptor converter or to Json.NET. The JToken
 * overload recurses into nested JSON objects, filling the existing child instance or a newly
 * constructed one. A failed conversion or assignment stops the copy and is rethrown with the
 * property name and raw value, leaving earlier properties already assigned.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CyneVik
{
    public class JsonToObjectHelper
    {
        /// <summary>
        /// 匹配dictionary到对象属性
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="_obj"></param>
        public static void CopyToObj(NameValueCollection dictionary, object _obj)
        {
            // GetProperties() works on the runtime type, so public properties declared on a
            // derived class are included too. A property without a setter makes SetValue throw,
            // and the catch below turns that into the wrapped exception.
            var _props = _obj.GetType().GetProperties();
            foreach (var _prop in _props)
            {
                // Get returns null when the key is absent, so those properties keep their current
                // values. When a key holds several values, NameValueCollection joins them with
                // commas, which the numeric parsers below reject.
                if (dictionary.Get(_prop.Name) != null)
                {
                    try
                    {
                        if (_prop.PropertyType == typeof(bool))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                // bool.Parse accepts "true" or "false" in any letter case; text
                                // such as "1" or "on" throws and is reported through the catch.
                                _prop.SetValue(_obj, bool.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, string.Empty, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(string))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                _prop.SetValue(_obj, dictionary[_prop.Name].ToString(), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, false, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(double))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                // double.Parse uses the current thread culture, so whether a comma
                                // or a point is the decimal separator depends on that culture.
                                _prop.SetValue(_obj, double.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0.0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(int))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                // int.Parse rejects empty text and values outside Int32, such as
                                // "3000000000"; either surfaces as the wrapped exception.
                                _prop.SetValue(_obj, int.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(long))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                _prop.SetValue(_obj, long.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(short))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                _prop.SetValue(_obj, short.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(DateTime))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                var dateTimeValue = dictionary[_prop.Name].ToString();
                                // Digits-only text is taken as a Unix timestamp: exactly 13 digits
                                // means milliseconds, and any other digit count means seconds.
                                if (Regex.Match(dateTimeValue, @"^\d+$").Success)
                                {
                                    // The 1970-01-01 base is passed through the current time
                                    // zone's ToLocalTime, so the resulting DateTime is local time.
                                    var startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                                    // One millisecond is 10,000 ticks and one second is 10,000,000
                                    // ticks. For example, "1700000000" (10 digits) adds
                                    // 17,000,000,000,000,000 ticks, and "1700000000000" (13
                                    // digits) reaches the same span through the 10,000 factor.
                                    var ticksInterval = long.Parse(dateTimeValue) * (dateTimeValue.Length == 13 ? 10000: 10000000);
                                    var tick = new TimeSpan(ticksInterval);
                                    var dt = startTime.Add(tick);
                                    _prop.SetValue(_obj, dt, null);
                                }
                                else
                                {
                                    // Any other text, including digits with a sign or separators,
                                    // goes to DateTime.Parse under the current culture.
                                    _prop.SetValue(_obj, DateTime.Parse(dateTimeValue), null);
                                }
                            }
                            else
                            {
                                _prop.SetValue(_obj, DateTime.MinValue, null);
                            }
                        }
                        else if (_prop.PropertyType.IsEnum)
                        {
                            // Enums accept either a number or member text. Enum.Parse is
                            // case-sensitive and also accepts comma-separated member names.
                            var enumValue = dictionary[_prop.Name].ToString();
                            if (int.TryParse(enumValue, out int keyValue))
                            {
                                _prop.SetValue(_obj, keyValue, null);
                            }
                            else
                            {
                                var convertedValue = Enum.Parse(_prop.PropertyType, enumValue);
                                _prop.SetValue(_obj, convertedValue, null);
                            }
                        }
                        else if (_prop.PropertyType.IsAssignableFrom(typeof(string)))
                        {
                            // This branch is reached for property types a string can be assigned
                            // to, such as object or an interface that string implements; the raw
                            // text is stored unchanged.
                            _prop.SetValue(_obj, dictionary[_prop.Name], null);
                        }
                        else
                        {
                            // All remaining types, such as decimal, Guid or int?, go through their
                            // TypeDescriptor converter. A type whose converter cannot read strings
                            // throws, and the error is wrapped.
                            _prop.SetValue(_obj, TypeDescriptor.GetConverter(_prop.PropertyType).ConvertFromString(dictionary[_prop.Name]), null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrowing here ends the loop, so properties earlier in reflection order
                        // stay assigned and later ones are untouched. The original error is kept
                        // as the inner exception.
                        throw new Exception("赋值失败:Name=" + _prop.Name + " Value=" + dictionary[_prop.Name], ex);
                    }
                }
            }
        }

        /// <summary>
        /// 匹配json对象到对象属性
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="_obj"></param>
        public static void CopyToObj(JToken dictionary, object _obj)
        {
            // A missing token or a JSON null leaves the target unchanged; the recursive call
            // further down relies on this when a child token is null.
            if (dictionary == null || dictionary.Type == JTokenType.Null)
            {
                return;
            }
            var _props = _obj.GetType().GetProperties();
            foreach (var _prop in _props)
            {
                // On a JObject the string indexer yields null for an absent key, so that property
                // is skipped. A key present with a JSON null still yields a token of type Null and
                // goes through the branches below.
                if (dictionary[_prop.Name] != null)
                {
                    try
                    {
                        if (_prop.PropertyType == typeof(bool))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                _prop.SetValue(_obj, bool.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, string.Empty, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(string))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                // JValue.ToString gives a JSON string's text without quotes, and a
                                // JSON null gives an empty string. A nested object or array gives
                                // its JSON text.
                                _prop.SetValue(_obj, dictionary[_prop.Name].ToString(), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, false, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(double))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                _prop.SetValue(_obj, double.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0.0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(decimal))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                // Only this overload handles decimal explicitly; the collection
                                // overload reaches decimal through the type converter.
                                _prop.SetValue(_obj, decimal.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0.0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(int))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                // A JSON null yields empty text, which int.Parse rejects. The long
                                // branch below is the only one that tests for JTokenType.Null.
                                _prop.SetValue(_obj, int.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(long))
                        {
                            if (dictionary[_prop.Name] != null && dictionary[_prop.Name].Type != JTokenType.Null)
                            {
                                _prop.SetValue(_obj, long.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(short))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                _prop.SetValue(_obj, short.Parse(dictionary[_prop.Name].ToString()), null);
                            }
                            else
                            {
                                _prop.SetValue(_obj, 0, null);
                            }
                        }
                        else if (_prop.PropertyType == typeof(DateTime))
                        {
                            if (dictionary[_prop.Name] != null)
                            {
                                var dateTimeValue = dictionary[_prop.Name].ToString();
                                // The Unix-timestamp rule matches the collection overload. A JSON
                                // number prints without quotes and so can match the digits
                                // pattern. A JSON date value prints in current-culture form and
                                // goes to DateTime.Parse.
                                if (Regex.Match(dateTimeValue, @"^\d+$").Success)
                                {
                                    var startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                                    var ticksInterval = long.Parse(dateTimeValue) * (dateTimeValue.Length == 13 ? 10000 : 10000000);
                                    var tick = new TimeSpan(ticksInterval);
                                    var dt = startTime.Add(tick);
                                    _prop.SetValue(_obj, dt, null);
                                }
                                else
                                {
                                    _prop.SetValue(_obj, DateTime.Parse(dateTimeValue), null);
                                }
                            }
                            else
                            {
                                _prop.SetValue(_obj, DateTime.MinValue, null);
                            }
                        }
                        else if (_prop.PropertyType.IsEnum)
                        {
                            var enumValue = dictionary[_prop.Name].ToString();
                            if (int.TryParse(enumValue, out int keyValue))
                            {
                                _prop.SetValue(_obj, keyValue, null);
                            }
                            else
                            {
                                var convertedValue = Enum.Parse(_prop.PropertyType, enumValue);
                                _prop.SetValue(_obj, convertedValue, null);
                            }
                        }
                        else if (dictionary[_prop.Name].Type != JTokenType.Object && dictionary[_prop.Name].Type != JTokenType.Null)
                        {
                            // Arrays and other non-object tokens are converted to the property
                            // type by Json.NET's ToObject; for example, [1,2] becomes a List<int>.
                            _prop.SetValue(_obj, dictionary[_prop.Name].ToObject(_prop.PropertyType), null);
                        }
                        else
                        {
                            // JSON objects and JSON nulls end up here. The existing child instance
                            // is filled in place, or a new one is built with the parameterless
                            // constructor that Activator needs. For a class-typed property, a JSON
                            // null therefore leaves a child object rather than null, because the
                            // recursive call returns at once on a null token.
                            var newValue = _prop.GetValue(_obj);
                            if (newValue == null)
                            {
                                newValue = Activator.CreateInstance(_prop.PropertyType);
                            }
                            // The recursion applies the same name-matching rules one level down.
                            // The child is set back afterwards so that a newly created instance is
                            // attached to the parent.
                            CopyToObj(dictionary[_prop.Name], newValue);
                            _prop.SetValue(_obj, newValue, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same wrapping as the collection overload: the loop stops here, and the
                        // original error becomes the inner exception.
                        throw new Exception($"赋值失败:Name={_prop.Name} Value={dictionary[_prop.Name]}", ex);
                    }
                }
            }
        }


    }
}

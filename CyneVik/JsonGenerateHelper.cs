/*
 * Builds JSON text through a fluent wrapper around a Newtonsoft JObject. Add and AddArray attach
 * entries to the wrapped object, and ToString serializes it. AddChild and AddArray(key, action)
 * fill a fresh helper through a callback and nest its object. Adding a key that already exists
 * makes JObject.Add throw.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyneVik;

public class JsonGenerateHelper
{
    private JObject _rootObj = new JObject();

    public JsonGenerateHelper(JObject rootObj)
    {
        _rootObj = rootObj;
    }

    public JsonGenerateHelper()
    {
        _rootObj = new JObject();
    }

    public static JsonGenerateHelper GetInstance() => new JsonGenerateHelper();

    /// <summary>
    /// An exception from the callback or from serialization is passed to exAction and yields null.
    /// </summary>
    public static string? Generate(Action<JsonGenerateHelper>? action, Action<Exception>? exAction = null)
    {
        try
        {
            var jb = new JsonGenerateHelper();
            action?.Invoke(jb);

            return jb.ToString();
        }
        catch (Exception ex)
        {
            exAction?.Invoke(ex);
            return null;
        }
    }

    public static string Generate(string key, Action<JsonGenerateHelper> action)
    {
        var jb = new JsonGenerateHelper();
        jb.AddChild(key, action);
        return jb.ToString();
    }

    public JsonGenerateHelper Add(string key, JToken value)
    {
        _rootObj.Add(key, value);
        return this;
    }

    public JsonGenerateHelper AddArray(string key, object[] values)
    {
        _rootObj.Add(key, new JArray(values));
        return this;
    }

    public JsonGenerateHelper AddArray(string key, object value)
    {
        _rootObj.Add(key, new JArray(value));
        return this;
    }


    public JsonGenerateHelper AddArray(string key, Action<JsonGenerateHelper> action)
    {
        var jb = new JsonGenerateHelper();
        action?.Invoke(jb);
        // The callback's object becomes the only element of the array, so the result has the shape
        // "key":[{...}].
        _rootObj.Add(key, new JArray(jb._rootObj));
        return this;
    }

    public JsonGenerateHelper AddChild(string key, Action<JsonGenerateHelper>? action = null)
    {
        var jb = new JsonGenerateHelper();
        action?.Invoke(jb);
        _rootObj.Add(key, jb._rootObj);
        // Returns the child helper, not this one, so calls chained after AddChild add into the
        // nested object.
        return jb;
    }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(_rootObj);
    }
}

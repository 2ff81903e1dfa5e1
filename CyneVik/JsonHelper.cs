/*
 * Static JSON helpers over Newtonsoft.Json, plus binary serialization. Marshal produces a
 * canonical string: it serializes the object, parses it back into a token tree, then writes the
 * tree with two private converters. One converter orders object properties by name and the other
 * writes whole-number floats as integers, so equal data gives the same text. Serialize and the
 * generic Deserialize log failures and return null or default; the Type overload and JObjectParse
 * let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace CyneVik
{
    public class JsonHelper
    {
        private static ILogger log = LogManager.GetLogger("json");

        private class JObjectConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var obj = value as JObject;
                // OrderBy compares names with the current culture's default string comparer, not
                // ordinally. Values are written back through the serializer, so nested objects
                // pass through these converters too.
                var properties = obj.Properties().OrderBy(p => p.Name).ToList();

                writer.WriteStartObject();
                foreach (var property in properties)
                {
                    writer.WritePropertyName(property.Name);
                    serializer.Serialize(writer, property.Value);
                }

                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                throw new NotImplementedException();
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(JObject);
            }
        }

        private class JValueConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var jValue = value as JValue;
                if (jValue != null && jValue.Type == JTokenType.Float)
                {
                    double d = Convert.ToDouble(jValue.Value);
                    long l = (long)d;
                    // A whole number such as 3.0 is written as the integer 3, while 3.5 fails the
                    // test and is written unchanged.
                    if (Math.Abs(l - d) == 0) //小数部分等于0说明是整数，则按整数序列化
                    {
                        writer.WriteValue(l);
                        return;
                    }
                }

                writer.WriteValue(value);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                throw new NotImplementedException();
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(JValue);
            }
        }

        /// <summary>
        /// 排序序列化
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Marshal(object obj)
        {
            var str = JsonConvert.SerializeObject(obj);
            // Deserializing without a target type returns a token tree of JObject, JArray and
            // JValue nodes, which is what the two converters match on.
            var jsonObj = JsonConvert.DeserializeObject(str); // Convert to JSON tree
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Converters = new List<JsonConverter>()
                {
                    new JObjectConverter(),
                    new JValueConverter()
                },
            };

            return JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.None, settings);
        }

        public static string Serialize(object obj)
        {
            try
            {
                if (obj == null)
                {
                    // A null object gives null without logging.
                    return null;
                }

                return JsonConvert.SerializeObject(obj);
            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                return null;
            }
        }

        public static T? Deserialize<T>(string json)
        {
            try
            {
                // Whitespace input and the JSON empty-string literal "" both return default(T)
                // without parsing.
                if (string.IsNullOrWhiteSpace(json) || json == "\"\"")
                {
                    return default(T);
                }

                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                // Parse failures are logged with the raw input text and return default(T).
                log.Fatal(ex, json);
                return default(T);
            }
        }

        public static object Deserialize(Type type, string json)
        {
            // Unlike Deserialize<T>, only blank input is handled here; invalid JSON throws to the
            // caller.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            return JsonConvert.DeserializeObject(json, type);
        }

        public static Byte[] ObjectSerialze(Object obj)
        {
            // BinaryFormatter requires the object graph to be marked serializable. The stream's
            // whole contents are copied into an array of the stream's length.
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(ms, obj);
            Byte[] arrayByte = new Byte[ms.Length];
            ms.Position = 0;
            ms.Read(arrayByte, 0, (int)ms.Length);
            ms.Close();
            return arrayByte;
        }

        public static Object ArrayDeserialize(Byte[] array)
        {
            // Rebuilds the object graph from bytes produced by ObjectSerialze.
            MemoryStream ms = new MemoryStream(array);
            BinaryFormatter bf = new BinaryFormatter();
            Object obj = bf.Deserialize(ms);
            ms.Close();
            return obj;
        }


        /// <summary>
        /// 预判数据格式是否合法
        /// </summary>
        /// <exception cref="Exception"></exception>
        public static JObject JObjectParse(string json)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch (Exception ex)
            {
                // The new exception's message embeds the full input and the parser's message, but
                // the original exception is not attached as InnerException.
                throw new Exception($"数据格式不合法,数据 => {json},错误 => {ex.Message}");
            }
        }
    }
}

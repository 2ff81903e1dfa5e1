/*
 * Newtonsoft.Json converter that reads whatever type it is attached to as TConcrete, so an
 * interface-typed member can hold a concrete class. Writing uses the serializer's normal output.
 */
using System;
using Newtonsoft.Json;

namespace CyneVik;

public class InterfaceJsonConverter<TConcrete> : JsonConverter
{
    public override bool CanConvert(Type objectType) => true;

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        => serializer.Deserialize<TConcrete>(reader);

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => serializer.Serialize(writer, value);
}

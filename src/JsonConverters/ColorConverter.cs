/*
 * Newtonsoft JSON converter for Unity Color that writes and reads an object holding only r, g and
 * b, so alpha is not kept.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Versus.JsonConverters
{
    public class ColorConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Color c = (Color)value;
            var inner = new { r = c.r, g = c.g, b = c.b };
            serializer.Serialize(writer, inner);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load the reader into a JObject
            if (reader.TokenType == JsonToken.Null)
            {
                // A JSON null becomes default(Color), with all channels zero.
                return default(Color);
            }

            JObject jcolor = JObject.Load(reader);
            // The three-argument Color constructor sets alpha to 1, whatever alpha was written.
            return new Color(jcolor.Value<float>("r"), jcolor.Value<float>("g"), jcolor.Value<float>("b"));
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact Color type.
            return objectType == typeof(Color);
        }
    }
}

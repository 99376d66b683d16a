using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.Objects.Converters
{
    // A string that holds JSON text is written as that JSON (not as a quoted string); any JSON read back becomes its text.
    public class StringToJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var json = value as string;
            // Null and empty strings are both written as JSON null, so "" reads back as null.
            if (string.IsNullOrEmpty(json))
            {
                writer.WriteNull();
            }
            else
            {
                // Written as is: the string must already be valid JSON, or the output is not.
                writer.WriteRawValue(json);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            // Compact text, so "{ "a": 1 }" reads back as "{"a":1}".
            return token.Type == JTokenType.Null ? null : token.ToString(Formatting.None);
        }
    }
}

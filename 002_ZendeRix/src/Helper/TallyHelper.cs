/*
 * Holds a localhost base address constant and a Json.NET converter that reads int and int? values
 * leniently from numbers, numeric strings and nulls, and writes them back as plain integers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace ZendeRix.Helper
{
    public class TallyHelper
    {
        public const string BaseUrl = "http://localhost:9000";
    }

    public sealed class TolerantIntJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
            => objectType == typeof(int) || objectType == typeof(int?);

        public override object ReadJson(
            JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);

            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    // The double-to-int cast truncates toward zero, so 3.9 becomes 3 and -2.7
                    // becomes -2.
                    return (int)token.ToObject<double>();

                case JTokenType.String:
                    var str = (string)token;
                    // With NumberStyles.Any and invariant culture, "1,234.5" parses and yields
                    // 1234; unparsable text gives 0 rather than an error.
                    return double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
                        ? (int)n
                        : 0;

                case JTokenType.Null:
                case JTokenType.Undefined:
                    // Null survives only for int? targets; a plain int receives 0.
                    return objectType == typeof(int?) ? (int?)null : 0;

                default:
                    return 0;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => writer.WriteValue(value == null ? (object)null : Convert.ToInt32(value));
    }
}

using Newtonsoft.Json;
using System.Globalization;

namespace ZendeRix.Models;

/// <summary>
/// Writes a date as "yyyy-MM-dd" text and reads it back from that form (or any form the
/// invariant culture reads); an empty value is null.
/// </summary>
public class DateTimeToDateStringConverter : JsonConverter<DateTime?>
{
    public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.Value == null) return null;
        if (reader.Value is DateTime dt) return dt;
        string text = reader.Value.ToString();
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;
    }

    public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
    {
        if (value == null) { writer.WriteValue(""); return; }
        writer.WriteValue(value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}

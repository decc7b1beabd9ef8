/*
 * Converts nullable DateTime values to and from JSON for Newtonsoft.Json. On reading, blank values
 * become null, values the reader already parsed as dates pass through unchanged, and other strings
 * must match one of two dash-separated formats. On writing, only the date is kept, in year-first
 * form.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace ZendeRix.Models;

public class CustomDateTimeConverter : JsonConverter<DateTime?>
{
    private readonly string[] dateFormats = new[]
{
            "dd-MM-yyyy",
            "yyyy-MM-dd"
        };

    public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.Value == null || string.IsNullOrWhiteSpace(reader.Value.ToString()))
        {
            return null;
        }

        if (reader.Value is DateTime dt)
        {
            return dt;
        }

        string dateString = reader.Value.ToString();
        // The formats are tried in turn with invariant culture. Strings with a time part, slashes
        // or other separators match neither format and reach the throw.
        if (DateTime.TryParseExact(dateString, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
        {
            return parsedDate;
        }

        throw new JsonException("Invalid date format: " + dateString);
    }

    public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
    {
        if (value.HasValue)
        {
            // The time of day is dropped, so a value read back from this output comes back as
            // midnight.
            writer.WriteValue(value.Value.ToString("yyyy-MM-dd"));
        }
        else
        {
            writer.WriteNull();
        }
    }
}

using Newtonsoft.Json;
using System;
using System.Globalization;

namespace ZendeRix.Models;

public class CustomDateTimeConverter : JsonConverter<DateTime?>
{
    private readonly string[] dateFormats = ["dd-MM-yyyy", "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm",   // Matches "2025-12-22T13:54"
        "yyyy-MM-dd'T'HH:mm:ss", // Matches "2025-12-22T13:54:00"
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", // Up to 7 digits of fractional seconds
        "dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss"];

    public override DateTime? ReadJson(JsonReader reader, Type? objectType, DateTime? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // Handle cases where the value is null or empty
        if (reader.Value == null || string.IsNullOrWhiteSpace(reader.Value.ToString()))
            return null;

        // If it's already a DateTime, return it
        if (reader.Value is DateTime dateTimeValue)
            return dateTimeValue;

        var value = reader.Value.ToString();
        if (value == null) return null;
        // Try parsing with specific formats
        if (DateTime.TryParseExact(value, dateFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var parsedDate))
            return parsedDate;

        // If not, try universal parsing
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsedDate))
            return parsedDate;

        // A non-empty unparseable value fails the whole deserialization.
        throw new JsonException($"Invalid date format: {value}");
    }

    public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
    {
        // Only the date is written, so any time part is lost on a round trip.
        if (value.HasValue)
            writer.WriteValue(value.Value.ToString("yyyy-MM-dd"));
        else
            writer.WriteNull();
    }
}

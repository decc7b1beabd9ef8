/*
 * Newtonsoft converter for nullable dates. Reading returns a token that is already a DateTime as
 * it is; a string is tried against the listed formats, then against general invariant-culture
 * parsing. Writing keeps only the date part. A nested converter reads a Date token as its time of
 * day.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace ZendeRix.Models;

public class CustomNullableDateTimeConverter : JsonConverter<DateTime?>
{
    private readonly string[] dateFormats = ["dd-MM-yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:sszzz"];

    public override DateTime? ReadJson(JsonReader reader, Type? objectType, DateTime? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // Null or an empty string gives null. A whitespace-only string is not empty, so it goes on
        // to parsing.
        if (reader.Value == null || string.IsNullOrEmpty(reader.Value.ToString()))
            return null;
        // The reader may already have turned the JSON string into a DateTime, and that value is
        // returned unchanged.
        if (reader.Value is DateTime dt)
        {
            return dt;
        }
        var value = reader.Value.ToString();
        if (value == null) return null;
        // The exact formats are tried first, so "05-03-2024" reads as 5 March 2024. General
        // parsing runs only if none of them match. If both fail, a JsonException naming the value
        // is thrown.
        if (!DateTime.TryParseExact(value, dateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsedDate) && !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            throw new JsonException($"Invalid date format: {value}");
        return parsedDate;
    }

    public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // The time is dropped: 2024-03-05 14:30 is written as "2024-03-05", so writing and then
        // reading back loses the time.
        writer.WriteValue(value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Only Date tokens are read, and they give their TimeOfDay. Any other token, a string
    /// included, gives null.
    /// </summary>
    public class DateTimeToTimeSpanConverter : JsonConverter<TimeSpan?>
    {
        public override TimeSpan? ReadJson(JsonReader reader, Type? objectType, TimeSpan? existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Date)
                return ((DateTime)reader.Value!).TimeOfDay;

            return null;
        }

        public override void WriteJson(JsonWriter writer, TimeSpan? value, JsonSerializer serializer)
        {
            // The "c" format writes 14:30 as "14:30:00".
            if (value.HasValue)
                writer.WriteValue(value.Value.ToString("c"));
            else
                writer.WriteNull();
        }
    }
}

using System;
using System.Globalization;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// When the licence of the version file ends, in this machine's local time.
    /// </summary>
    public static class LicenceExpiry
    {
        /// <summary>
        /// The end of the licence as local time: exp_at (a full date-time, with its offset when it has one)
        /// when given, else exp_date with exp_time (start of the day when no time), read in exp_timezone
        /// (an offset such as +05:30 / UTC+05:30, or a time-zone id) when given, else in local time.
        /// Null when the file holds no expiry. An unreadable date reads as long past (see StringToDate).
        /// </summary>
        public static DateTime? EndLocal(PelbeVanVersionFileData? data)
        {
            if (data == null) return null;

            string at = (data.exp_at ?? "").Trim();
            if (at.Length > 0 && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var atOffset)
                && HasOffset(at))
                return atOffset.LocalDateTime;

            DateTime end;
            if (at.Length > 0)
                end = PelbeVanHelper1.StringToDate(at, false);
            else
            {
                string date = (data.exp_date ?? "").Trim();
                if (date.Length == 0) return null;
                end = PelbeVanHelper1.StringToDate(date, false);
                if (end == DateTime.MinValue) return end;
                string time = (data.exp_time ?? "").Trim();
                if (time.Length > 0)
                {
                    if (TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var ts))
                        end = end.Date + ts;
                    else if (DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var t))
                        end = end.Date + t.TimeOfDay;
                }
            }
            if (end == DateTime.MinValue) return end;

            var zone = ParseZoneOffset(data.exp_timezone, end);
            if (zone == null) return DateTime.SpecifyKind(end, DateTimeKind.Local);
            return new DateTimeOffset(DateTime.SpecifyKind(end, DateTimeKind.Unspecified), zone.Value).LocalDateTime;
        }

        private static bool HasOffset(string text)
            => text.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
               || System.Text.RegularExpressions.Regex.IsMatch(text, @"[+-]\d{2}:?\d{2}$");

        /// <summary>The UTC offset a time-zone text names at that moment; null when none or unreadable.</summary>
        private static TimeSpan? ParseZoneOffset(string? zone, DateTime at)
        {
            string z = (zone ?? "").Trim();
            if (z.Length == 0) return null;
            string o = z;
            if (o.StartsWith("UTC", StringComparison.OrdinalIgnoreCase) || o.StartsWith("GMT", StringComparison.OrdinalIgnoreCase))
                o = o.Substring(3).Trim();
            if (o.Length == 0) return TimeSpan.Zero;
            if (o[0] == '+' || o[0] == '-')
            {
                bool neg = o[0] == '-';
                string digits = o.Substring(1);
                if (!digits.Contains(':') && digits.Length == 4) digits = digits.Substring(0, 2) + ":" + digits.Substring(2);
                if (!digits.Contains(':')) digits += ":00";
                if (TimeSpan.TryParse(digits, CultureInfo.InvariantCulture, out var off))
                    return neg ? -off : off;
                return null;
            }
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(z).GetUtcOffset(at);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

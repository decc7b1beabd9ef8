using System;
using System.Collections.Generic;
using System.Globalization;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>Resolves a DatePreset into the concrete date range it represents. Everything here
    /// leans on DateTime directly. The "this financial year" start is read from the GovRules block
    /// (FYStartM/FYStartD).</summary>
    public static class DateRangePresets
    {
        private const DatePresets SingleDefault = DatePresets.Today | DatePresets.Yesterday | DatePresets.LastWeek | DatePresets.LastMonth | DatePresets.LastYear;

        public static readonly DatePreset[] Ordered = new[]
        {
            DatePreset.Today,
            DatePreset.Yesterday,
            DatePreset.ThisWeek,
            DatePreset.LastWeek,
            DatePreset.ThisMonth,
            DatePreset.LastMonth,
            DatePreset.Last3Months,
            DatePreset.Last6Months,
            DatePreset.ThisYear,
            DatePreset.LastYear,
            DatePreset.ThisFinancialYear,
        };

        /// <summary>Flag for a single preset.</summary>
        public static DatePresets Flag(DatePreset preset) => preset == DatePreset.Custom
            ? DatePresets.Auto
            : (DatePresets)(1 << ((int)preset - 1));

        /// <summary>Presets in the given set, in Ordered order. An empty set falls back to the
        /// short list for Single and the full list otherwise.</summary>
        public static IEnumerable<DatePreset> Enabled(DatePresets set, DateSelectMode mode)
        {
            // A zero set means nothing was chosen, so the result is never empty.
            if (set == 0)
                set = mode == DateSelectMode.Single
                    ? SingleDefault
                    : DatePresets.Today | DatePresets.Yesterday | DatePresets.ThisWeek | DatePresets.LastWeek | DatePresets.ThisMonth | DatePresets.LastMonth | DatePresets.Last3Months | DatePresets.Last6Months | DatePresets.ThisYear | DatePresets.LastYear | DatePresets.ThisFinancialYear;
            foreach (var preset in Ordered)
                if ((set & Flag(preset)) != 0) yield return preset;
        }

        public static (DateTime From, DateTime To) Resolve(DatePreset preset, DateSelectMode mode, DateTime today)
        {
            // Drops the time of day so every bound is midnight and the equality test in Match can
            // line up.
            today = today.Date;
            var weekStart = StartOfWeek(today);
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var yearStart = new DateTime(today.Year, 1, 1);

            // Last3Months and Last6Months end today and start the day after the same date N months
            // back, so 15 May gives 16 Feb to 15 May. Custom and any unlisted preset resolve to
            // today only.
            var (from, to) = preset switch
            {
                DatePreset.Today => (today, today),
                DatePreset.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
                DatePreset.ThisWeek => (weekStart, today),
                DatePreset.LastWeek => (weekStart.AddDays(-7), weekStart.AddDays(-1)),
                DatePreset.ThisMonth => (monthStart, today),
                DatePreset.LastMonth => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
                DatePreset.Last3Months => (today.AddMonths(-3).AddDays(1), today),
                DatePreset.Last6Months => (today.AddMonths(-6).AddDays(1), today),
                DatePreset.ThisYear => (yearStart, today),
                DatePreset.LastYear => (yearStart.AddYears(-1), yearStart.AddDays(-1)),
                DatePreset.ThisFinancialYear => (FinancialYearStart(today), today),
                _ => (today, today),
            };

            // Single mode collapses every range to its end day, so LastMonth gives the last day of
            // the previous month.
            return mode == DateSelectMode.Single ? (to, to) : (from, to);
        }

        /// <summary>The preset whose range matches [from..to] - compared as raw DateTimes - or Custom
        /// when none does. Returns the first match in Ordered order, so a narrower preset wins when
        /// several coincide.</summary>
        public static DatePreset Match(DateTime from, DateTime to, DatePresets set, DateSelectMode mode, DateTime today)
        {
            from = from.Date;
            // In Single mode only the from date is compared, against each preset's collapsed end
            // day, and the to value is ignored.
            to = mode == DateSelectMode.Single ? from : to.Date;
            foreach (var preset in Enabled(set, mode))
            {
                var (presetFrom, presetTo) = Resolve(preset, mode, today);
                if (presetFrom == from && presetTo == to) return preset;
            }
            return DatePreset.Custom;
        }

        /// <summary>Start of the current financial year, read from GovRules (FY Start month/day of
        /// month - default 1 April). If this year's start is still ahead of today, the previous
        /// year's start is used.</summary>
        public static DateTime FinancialYearStart(DateTime today)
        {
            var rules = PelbevanPref._govRules;
            // A month that is missing or outside 1..12 falls back to April. The day is not
            // range-checked here because Start clamps it.
            var startMonth = rules?.FYStartM is >= 1 and <= 12 ? rules.FYStartM : 4;
            var startDay = rules?.FYStartD ?? 1;

            // Clamps the configured day to the length of the month, so a start day of 31 in a
            // 30-day month lands on the 30th. A day below 1 becomes 1.
            DateTime Start(int year) => new(year, startMonth, Math.Clamp(startDay, 1, DateTime.DaysInMonth(year, startMonth)));

            var start = Start(today.Year);
            // A start that falls on today counts as already begun. For example, with a 1 April
            // start and today 15 March 2025, the result is 1 April 2024.
            return start <= today ? start : Start(today.Year - 1);
        }

        private static DateTime StartOfWeek(DateTime day)
        {
            var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            // The +7 keeps the difference non-negative before the modulo. For example, a Sunday
            // (0) with a Monday (1) first day gives (0 - 1 + 7) % 7 = 6, so the week began six
            // days earlier.
            var offset = ((int)day.DayOfWeek - (int)firstDay + 7) % 7;
            return day.AddDays(-offset);
        }
    }
}

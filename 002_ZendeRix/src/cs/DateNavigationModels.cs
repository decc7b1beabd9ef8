using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZendeRix.cs;

/// <summary>Complete date-period selector on the left (standalone date pickers, lower priority).</summary>
[Flags]
public enum DatePresets
{
  /// <summary>No-filter reports default to All (since data exists); period reports default to Today.</summary>
  Auto = 0,
  /// <summary>
  /// Each preset is one bit; combine with | and test with HasFlag. HasFlag(Auto) is always true, as
  /// Auto is 0.
  /// </summary>
  Today = 1 << 0,
  Yesterday = 1 << 1,
  ThisWeek = 1 << 2,
  LastWeek = 1 << 3,
  ThisMonth = 1 << 4,
  LastMonth = 1 << 5,
  Last3Months = 1 << 6,
  Last6Months = 1 << 7,
  ThisYear = 1 << 8,
  LastYear = 1 << 9,
  ThisFinancialYear = 1 << 10,
  /// <summary>Every preset above.</summary>
  All = Today | Yesterday | ThisWeek | LastWeek | ThisMonth | LastMonth
        | Last3Months | Last6Months | ThisYear | LastYear | ThisFinancialYear
}
/// <summary>
/// Sequential, not bits: ThisWeek is 3 here but 4 in DatePresets, so don't cast between them.
/// </summary>
public enum DatePreset {
  Custom,
  Today,
  Yesterday,
  ThisWeek,
  LastWeek,
  ThisMonth,
  LastMonth,
  Last3Months,
  Last6Months,
  ThisYear,
  LastYear,
  ThisFinancialYear
}
/// <summary>
/// From and To, or day only - In stead of from and to - Event horizon window shows only one date optioin.
/// </summary>
public enum DateSelectMode
{
  Range = 0,
  Single = 1
}

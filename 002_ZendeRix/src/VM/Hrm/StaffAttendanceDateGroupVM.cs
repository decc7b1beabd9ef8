using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm;

/// <summary>
/// One calendar day of the attendance report table: the date heading and that day's rows.
/// </summary>
public sealed class StaffAttendanceDateGroupVM : IDisposable
{
    public StaffAttendanceDateGroupVM(DateTime date, List<StaffAttModel> items)
    {
        Date = date.Date;
        Items = new ObservableCollection<StaffAttModel>(items ?? new List<StaffAttModel>());
    }

    public DateTime Date { get; }

    /// <summary>Heading of the day, e.g. "Monday, 05 Feb 2024".</summary>
    public string DateText => Date.ToString("dddd, dd MMM yyyy");

    public ObservableCollection<StaffAttModel> Items { get; }

    public int Count => Items.Count;

    /// <summary>Drops the rows when the report rebuilds its groups.</summary>
    public void Dispose() => Items.Clear();
}

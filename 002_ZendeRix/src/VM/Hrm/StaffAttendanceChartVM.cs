using System;
using System.Collections.Generic;

namespace ZendeRix.VM.Hrm;

/// <summary>
/// Colours of the attendance codes, the same as the chart legend: P present, A absent, L paid
/// leave, HD half day, WFH work from home, H holiday, WO week off.
/// </summary>
internal static class AttendanceChartColors
{
    public static string ForCode(string code) => code switch
    {
        "P" => "#16A34A",
        "A" => "#EF4444",
        "L" => "#0EA5E9",
        "HD" => "#F59E0B",
        "WFH" => "#1976D2",
        "H" => "#8B5CF6",
        "WO" => "#64748B",
        _ => "#94A3B8"
    };

    /// <summary>Green from 90 %, amber from 60 %, red below.</summary>
    public static string ForRate(double pct) => pct >= 90 ? "#16A34A" : pct >= 60 ? "#F59E0B" : "#EF4444";
}

/// <summary>One date column of the attendance chart, with the column's present rate.</summary>
public class ChartDateHeaderVM
{
    public DateTime Date { get; set; }

    /// <summary>Day of month, two digits ("05").</summary>
    public string DayNum => Date.ToString("dd");

    /// <summary>Two-letter weekday ("Mo").</summary>
    public string DayName2
    {
        get
        {
            var name = Date.ToString("ddd");
            return name.Length > 2 ? name.Substring(0, 2) : name;
        }
    }

    /// <summary>Every listed staff member has a week off or holiday on this date.</summary>
    public bool IsOff { get; set; }

    /// <summary>At least one staff member has a working-day code on this date.</summary>
    public bool HasData { get; set; }

    /// <summary>Present rate of the column, half days counting half.</summary>
    public double PresentPct { get; set; }
}

/// <summary>One staff member's day in the attendance chart.</summary>
public class ChartDayCellVM
{
    public DateTime Date { get; set; }

    /// <summary>Status as shown in the list report ("Present", "Half Day", "Absent" ...).</summary>
    public string Status { get; set; } = "";

    public double OvertimeHours { get; set; }

    /// <summary>Code letter of the day (P, A, L, HD, WFH, H, WO) or empty when nothing applies.</summary>
    public string Code { get; set; } = "";

    /// <summary>The leave mode behind an L code ("Annual Leave" ...).</summary>
    public string LeaveMode { get; set; } = "";

    public bool HasCode => !string.IsNullOrEmpty(Code);

    public string CodeColor => AttendanceChartColors.ForCode(Code);

    /// <summary>
    /// Short mark of the status for printed reports: empty when the day has no status, "?" for a
    /// status the report does not know.
    /// </summary>
    public string StatusLetter => Status switch
    {
        null or "" => "",
        "Present" => "P",
        "Half Day" => "HD",
        "WorkFromHome" => "WH",
        "Absent" => "A",
        "Public Holiday" => "H",
        "Weekend" => "WO",
        _ => "?"
    };
}

/// <summary>One staff member's row of the attendance chart with the row totals.</summary>
public class ChartStaffRowVM
{
    public string StaffId { get; set; } = "";
    public string StaffName { get; set; } = "";
    public string Designation { get; set; } = "";

    /// <summary>One cell per chart date, in the order of the date headers.</summary>
    public List<ChartDayCellVM> Cells { get; } = new();

    public int PresentTotal { get; set; }
    public int AbsentTotal { get; set; }
    public int LeaveTotal { get; set; }
    public int HalfDayTotal { get; set; }
    public int OtMinutes { get; set; }
    public double LateMinutes { get; set; }

    /// <summary>Attendance rate in percent over the working days of the range.</summary>
    public double RatePct { get; set; }

    public string RateDisplay => $"{RatePct:0}%";

    public string RateColor => AttendanceChartColors.ForRate(RatePct);
}

/*
 * Wraps one fixed-asset schedule row for display, passing each code, name and cost or depreciation
 * figure straight through and adding a flag that marks a totals row.
 */
using static ZendeRix.cs.PelbeVanFixedAssets;

namespace ZendeRix.VM.Finance;

/// <summary>A printable row in the fixed-asset schedule display.</summary>
public sealed class FaScheduleLine
{
    private readonly ScheduleRow _r;

    /// <summary>
    /// Leaving out total gives an ordinary asset row.
    /// </summary>
    public FaScheduleLine(ScheduleRow r, bool total = false)
    {
        _r = r;
        IsTotal = total;
    }

    public bool IsTotal { get; }
    public string Code => _r.Code;
    public string Asset => _r.Asset;
    public string Category => _r.Category;
    public string Method => _r.Method;
    /// <summary>
    /// Totals rows show a blank rate; others use up to two decimals, so 12.5 shows "12.5" and 10
    /// shows "10".
    /// </summary>
    public string RateText => IsTotal ? "" : _r.Rate.ToString("0.##");
    public double OpeningCost => _r.OpeningCost;
    public double Additions => _r.Additions;
    public double Disposals => _r.Disposals;
    public double ClosingCost => _r.ClosingCost;
    public double OpeningDep => _r.OpeningDep;
    public double DepForPeriod => _r.DepForPeriod;
    public double DepOnDisposals => _r.DepOnDisposals;
    public double ClosingDep => _r.ClosingDep;
    public double OpeningBook => _r.OpeningBook;
    public double ClosingBook => _r.ClosingBook;
}

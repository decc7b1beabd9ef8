/*
 * Supplies default column layouts for report types, plus name-matching predicates used to total
 * payroll earnings by allowance kind. GetDefaultTwoColumns and GetDefaultFourColumns build new
 * lists on every call, so a caller can change the returned layout without altering later defaults.
 * Report types without a layout get empty lists, never null. Each allowance predicate lower-cases
 * a component name and tests it for a keyword or an exact abbreviation. EarningsMatching takes one
 * of these predicates and sums a staff member's matching earned amounts.
 */
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.Helper;

public class PelbeVanReportsHelper
{
    /// <summary>
    /// Returns sensible two-column defaults for a given report type.
    /// </summary>
    public static (List<ReportDataNode> col1, List<ReportDataNode> col2)
        GetDefaultTwoColumns(PelbeVanReports reportType)
    {
        // Balance sheet, payment-receipt and income-expenditure all get the same pair of sides: a
        // Particulars column bound to Name and an Amount column bound to balance. Each side is its
        // own list instance, so editing one side does not change the other.
        switch (reportType)
        {
            case PelbeVanReports.BalanceSheet:
                return (
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    },
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    });

            case PelbeVanReports.PaymentReceipt:
                return (
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    },
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    });

            case PelbeVanReports.IncomeExpenditure:
                return (
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    },
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    });

            // Any other report type gets two empty lists rather than null, so callers can iterate
            // the result without a null check.
            default:
                return (new List<ReportDataNode>(), new List<ReportDataNode>());
        }
    }

    /// <summary>
    /// Returns the four default column lists for four-column reports.
    /// </summary>
    public static (List<ReportDataNode> captDebit, List<ReportDataNode> dataDebit,
                   List<ReportDataNode> captCredit, List<ReportDataNode> dataCredit)
        GetDefaultFourColumns(PelbeVanReports reportType)
    {
        // Only profit-and-loss has a four-column default. The four lists are identical
        // Particulars/Amount pairs for the debit and credit caption and data parts, each a
        // separate instance.
        if (reportType == PelbeVanReports.ProfitAndLoss)
        {
            return (
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                },
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                },
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                },
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                });
        }
        // Every other report type gets four empty lists.
        return (new(), new(), new(), new());
    }

    // Sums employee earnings whose component name satisfies the given predicate.
    internal static double EarningsMatching(Models.HrmModel.StaffDb item, Func<string, bool> match)
    {
        // With no matching components the sum is 0.0. Example: earnings "HRA" 5000 and "Basic"
        // 20000 with IsHouseRentAllowance give 5000, because only "hra" matches.
        return item.PayrollEarnings
            .Where(e => match(e.ComponentName))
            .Sum(e => e.EarnedAmount);
    }

    internal static bool IsDearnessAllowance(string n)
    {
        // Invariant lower-casing makes the match ignore case and the current culture. The name
        // must not be null, since it is dereferenced here.
        var s = n.ToLowerInvariant();
        // A name matches if it contains "dearness" anywhere or equals "da" exactly. The exact test
        // keeps names that merely contain those two letters from matching.
        return s.Contains("dearness") || s == "da";
    }

    internal static bool IsTravelAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        // Matches any name containing "travel", or exactly "ta". For example, "Travel Allowance"
        // and "TA" match, but "Data Pack" does not.
        return s.Contains("travel") || s == "ta";
    }

    internal static bool IsSpecialAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        // Matches any name containing "special", or exactly "sa".
        return s.Contains("special") || s == "sa";
    }

    internal static bool IsHouseRentAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        // Matches "house rent" anywhere or any name containing "hra". For example, "HRA Arrears"
        // also counts toward house rent.
        return s.Contains("house rent") || s.Contains("hra") || s == "hra";
    }

    internal static bool IsConveyanceAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        // Any name containing "convey" matches, such as "Conveyance". No short abbreviation is
        // accepted for this kind.
        return s.Contains("convey") || s.Contains("conveyance");
    }
}

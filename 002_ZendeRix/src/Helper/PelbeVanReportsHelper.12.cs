/*
 * Supplies default column layouts for two-sided and four-sided financial reports, flattens an item
 * and an optional stock breakdown line into a flat export row, and sums staff payroll earnings
 * whose component name passes a predicate. Each layout call builds new lists and nodes, so a
 * caller can change one side without touching another or a later call's result. FromItem is the
 * single entry point for export rows: it picks between stock-line values and the item's own stock
 * totals, and decides which identifying columns to blank. The allowance predicates are meant to be
 * passed as the match argument of SumEarnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Returns one column list per side of a two-sided report, with a Particulars column and an
        /// Amount column on each side. The two sides are separate instances even where their
        /// definitions are identical.
        /// </summary>
        public static (List<ReportDataNode>, List<ReportDataNode>) GetDefaultTwoColumns(PelbeVanReports reportType)
        {
            switch (reportType)
            {
                // BalanceSheet, PaymentReceipt and IncomeExpenditure share the same layout; a type
                // that needs different columns needs its own case.
                case PelbeVanReports.BalanceSheet:
                    return (
                    new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Particulars", "Name", 10, false, true),
                        new ReportDataNode(6, "Amount", "balance", 10, true, true)
                    },
                    new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Particulars", "Name", 10, false, true),
                        new ReportDataNode(6, "Amount", "balance", 10, true, true)
                    }
                );
                case PelbeVanReports.PaymentReceipt:
                    return (
                    new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Particulars", "Name", 10, false, true),
                        new ReportDataNode(6, "Amount", "balance", 10, true, true)
                    },
                    new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Particulars", "Name", 10, false, true),
                        new ReportDataNode(6, "Amount", "balance", 10, true, true)
                    }
                );
                case PelbeVanReports.IncomeExpenditure:
                    return (
                    new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Particulars", "Name", 10, false, true),
                        new ReportDataNode(6, "Amount", "balance", 10, true, true)
                    },
                    new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Particulars", "Name", 10, false, true),
                        new ReportDataNode(6, "Amount", "balance", 10, true, true)
                    }
                );
                // An unlisted report type gets two empty lists rather than null, so callers can
                // iterate the result without a check.
                default:
                    return (new List<ReportDataNode>(), new List<ReportDataNode>());
            }
        }
        /// <summary>
        /// Four-list counterpart of GetDefaultTwoColumns.
        /// </summary>
        public static (List<ReportDataNode>, List<ReportDataNode>, List<ReportDataNode>, List<ReportDataNode>)
       GetDefaultFourColumns(PelbeVanReports reportType)
        {
            // Only ProfitAndLoss has defaults here; each of its four lists holds its own
            // Particulars and Amount nodes.
            if (reportType == PelbeVanReports.ProfitAndLoss)
            {
                return (
                new List<ReportDataNode>
                {
            new ReportDataNode(1, "Particulars", "Name", 10, false, true),
            new ReportDataNode(6, "Amount", "balance", 10, true, true)
                },
                new List<ReportDataNode>
                {
            new ReportDataNode(1, "Particulars", "Name", 10, false, true),
            new ReportDataNode(6, "Amount", "balance", 10, true, true)
                },
                new List<ReportDataNode>
                {
            new ReportDataNode(1, "Particulars", "Name", 10, false, true),
            new ReportDataNode(6, "Amount", "balance", 10, true, true)
                },
                new List<ReportDataNode>
                {
            new ReportDataNode(1, "Particulars", "Name", 10, false, true),
            new ReportDataNode(6, "Amount", "balance", 10, true, true)
                }
            );
            }
            else
            {
                // Any other type yields four empty lists, never null.
                return (new List<ReportDataNode>(), new List<ReportDataNode>(),
                        new List<ReportDataNode>(), new List<ReportDataNode>());
            }
        }

        #region Payroll summary calculation
        /// <summary>
        /// One variant, location and batch slice of an item's stock; FromItem derives the available
        /// quantity from StockIn and StockOut.
        /// </summary>
        private sealed record StockExportLine(string Variant, string Location, string Batch, double StockIn, double StockOut);
        /// <summary>
        /// Export row whose setters are init-only, so it is filled once in FromItem and not changed
        /// afterwards. String columns start as empty strings, not null.
        /// </summary>
        sealed class StockReportExportRow
        {
            public string UID { get; init; } = "";
            public string Name { get; init; } = "";
            public string code { get; init; } = "";
            public string NameAli { get; init; } = "";
            public string Category { get; init; } = "";
            public string company { get; init; } = "";
            public string Brand { get; init; } = "";
            public double MRP { get; init; }
            public string size { get; init; } = "";
            public string Part { get; init; } = "";
            public double SellingPrice { get; init; }
            public double cost { get; init; }
            public double BuyingPrice { get; init; }
            public double BuyingPriceWtax { get; init; }
            public string Location { get; init; } = "";
            public string Variant { get; init; } = "";
            public string BatchNo { get; init; } = "";
            public double TempStockAvailableStockIn { get; init; }
            public double TempStockAvailableStockOut { get; init; }
            public double TempStockAvailableStock { get; init; }

            /// <summary>
            /// When stock is null, Location and the three stock figures come from the item itself.
            /// The two flags only decide whether UID and Name are filled.
            /// </summary>
            public static StockReportExportRow FromItem(
                ItemsMain item,
                StockExportLine? stock,
                bool isItemFirstRow = true,
                bool isSubRow = false)
            {
                // A missing stock line or a null variant both become an empty string, so the later
                // checks only need to test for empty.
                var variant = stock?.Variant ?? "";

                // Sub-rows with neither a variant nor a batch get an explicit placeholder.
                if (isSubRow && string.IsNullOrEmpty(variant) && stock is not null)
                    variant = string.IsNullOrWhiteSpace(stock.Batch) ? "(No variant)" : "";

                // A sub-row with no variant but a batch number keeps an empty variant here, so its
                // Variant column stays blank and the batch carries the row.
                var showFullData = !string.IsNullOrEmpty(variant);

                // Worked cases: a main row with no variant gives showBase true; a main row with a
                // variant gives showBase true only when isItemFirstRow is true; any sub-row gives
                // false. Later rows of a multi-variant item therefore leave UID and Name blank
                // under the first row.
                var showBase = !isSubRow && (!showFullData || isItemFirstRow);
                // UID falls back from UID to uidx to an empty string. Available stock is rounded
                // to six decimals so binary float noise does not reach the export: StockIn 0.3 and
                // StockOut 0.1 give 0.2 rather than 0.19999999999999998.
                return new StockReportExportRow
                {
                    UID = showBase ? (item.UID ?? item.uidx ?? "") : "",
                    Name = showBase ? (item.Name ?? "") : "",
                    code = item.code ?? "",
                    NameAli = item.NameAli ?? "",
                    Category = item.Category ?? "",
                    company = item.company ?? "",
                    Brand = item.Brand ?? "",
                    MRP = item.MRP,
                    size = item.size ?? "",
                    Part = item.moredetails?.StockDetails?.Part ?? "",
                    SellingPrice = item.SellingPrice,
                    cost = item.cost,
                    BuyingPrice = item.BuyingPrice,
                    BuyingPriceWtax = item.BuyingPriceWtax,
                    Location = stock is null ? (item.Location ?? "") : stock.Location,
                    Variant = showFullData ? variant : "",
                    BatchNo = stock?.Batch ?? "",
                    TempStockAvailableStockIn = stock?.StockIn ?? item.TempStockAvailableStockIn,
                    TempStockAvailableStockOut = stock?.StockOut ?? item.TempStockAvailableStockOut,
                    TempStockAvailableStock = stock is not null
                        ? Math.Round(stock.StockIn - stock.StockOut, 6)
                        : item.TempStockAvailableStock,
                };
            }
        }




        /// <summary>
        /// Sums payroll earning lines whose component name matches the given predicate.
        /// Used to extract allowance amounts (DA, TA, SA, HRA, Conveyance) from the
        /// staff member's payroll earnings.
        /// </summary>
        internal static double SumEarnings(ZendeRix.Models.HrmModel.StaffDb item, Func<string, bool> match)
            => item.PayrollEarnings.Where(e => match(e.ComponentName)).Sum(e => e.EarnedAmount);

        // Variable-pay allowance predicates (case-insensitive)
        internal static bool IsDearnessAllowance(string n) { var x = n.ToLowerInvariant(); return x.Contains("dearness") || x == "da"; }
        /// <summary>
        /// Long names match as substrings, while the abbreviation must equal the whole lowercased
        /// name. "Travel Allowance" and "TA" match, but "Total" does not.
        /// </summary>
        internal static bool IsTravelAllowance(string n) { var x = n.ToLowerInvariant(); return x.Contains("travel") || x == "ta"; }
        internal static bool IsSpecialAllowance(string n) { var x = n.ToLowerInvariant(); return x.Contains("special") || x == "sa"; }
        /// <summary>
        /// Any name containing "hra" matches, in any case and anywhere in the string.
        /// </summary>
        internal static bool IsHouseRentAllowance(string n) { var x = n.ToLowerInvariant(); return x.Contains("house rent") || x.Contains("hra") || x == "hra"; }
        /// <summary>
        /// Any name containing "convey" matches, which includes every name containing "conveyance".
        /// </summary>
        internal static bool IsConveyanceAllowance(string n) { var x = n.ToLowerInvariant(); return x.Contains("convey") || x.Contains("conveyance"); }


        #endregion
    }
}

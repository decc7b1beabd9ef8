using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// An item of plant or equipment, what it cost, and how much of that cost has been used up.
    ///
    /// The register is kept like a ledger book kept by hand: one sheet per item, the cost at the top,
    /// a line struck off through it for every time depreciation is charged, and what is left at the
    /// end. <see cref="Compute"/> works the lines out; <see cref="PostRunAsync"/> writes them to the
    /// books; <see cref="ScheduleAsync"/> lays the year out the way the register does, with the
    /// position at the start, the change during the period and the position at the end.
    /// </summary>
    public static partial class PelbeVanFixedAssets
    {
        public const string AssetTable = "pelbevan_fixed_asset";
        public const string DepTable = "pelbevan_fixed_asset_dep";

        /// <summary>
        /// One row of the register, with the ledger names and the depreciation posted so far joined
        /// in by ListAsync.
        /// </summary>
        public sealed class Asset
        {
            public int Id { get; set; }
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Category { get; set; } = "";
            public string AssetAccountId { get; set; } = "";
            public string AssetAccount { get; set; } = "";
            public string AccumAccountId { get; set; } = "";
            public string AccumAccount { get; set; } = "";
            public string DepAccountId { get; set; } = "";
            public string DepAccount { get; set; } = "";
            public DateTime? PurchaseDate { get; set; }
            public DateTime? UseDate { get; set; }
            public double Cost { get; set; }
            public double Salvage { get; set; }
            /// <summary>
            /// SaveAsync accepts only "SLM" or "WDV"; Compute treats anything but "WDV" as straight
            /// line.
            /// </summary>
            public string Method { get; set; } = "SLM";
            /// <summary>
            /// A percentage a year, 0 to 100. At zero Compute never charges anything.
            /// </summary>
            public double Rate { get; set; }
            public double OpeningDep { get; set; }
            /// <summary>
            /// When no run has been posted, Compute starts the day after this date, so the years
            /// covered by OpeningDep are not charged again.
            /// </summary>
            public DateTime? OpeningDepUpto { get; set; }
            public DateTime? DisposedOn { get; set; }
            public double DisposalValue { get; set; }
            public string DisposalJvno { get; set; } = "";
            /// <summary>
            /// "active" or "disposed". Only active assets are depreciated, deleted or disposed of.
            /// </summary>
            public string Status { get; set; } = "active";
            public string Notes { get; set; } = "";
            public int OutletId { get; set; }
            public string CostCentreId { get; set; } = "";

            // How the asset was acquired, and the journal and stock entry that record it. The item
            // list is kept only for an asset taken from stock; for one journalled separately this
            // application posts nothing, otherwise it made the entry.
            public string AcqMode { get; set; } = "books";
            public string AcqAccountId { get; set; } = "";
            public string AcqAccount { get; set; } = "";
            public List<StockLine> AcqItems { get; set; } = new();
            public string AcqJvno { get; set; } = "";
            public string AcqDoc { get; set; } = "";

            /// <summary>What this application has charged so far, on top of <see cref="OpeningDep"/>.</summary>
            public double PostedDep { get; set; }
            /// <summary>
            /// The latest date a posted line runs to; null when nothing has been posted.
            /// </summary>
            public DateTime? DepreciatedTo { get; set; }
            /// <summary>Everything taken off the cost so far: what was said to be charged before the books came over, and what has been run since.</summary>
            public double AccumulatedDep => Math.Round(OpeningDep + PostedDep, 2);
            /// <summary>
            /// For example, cost 10000, opening 1500 and posted 2000 give a book value of 6500.
            /// Salvage is not taken off here.
            /// </summary>
            public double BookValue => Math.Round(Cost - AccumulatedDep, 2);
        }

        /// <summary>
        /// One asset's charge for a span, worked out by Compute. Days counts both ends, so 1 April
        /// to 30 April is 30.
        /// </summary>
        public sealed class DepLine
        {
            public int AssetId { get; set; }
            public string Asset { get; set; } = "";
            public string Method { get; set; } = "";
            public double Rate { get; set; }
            public DateTime From { get; set; }
            public DateTime To { get; set; }
            public int Days { get; set; }
            public double BookValueBefore { get; set; }
            public double Amount { get; set; }
            public double BookValueAfter => Math.Round(BookValueBefore - Amount, 2);
        }

        /// <summary>
        /// StockItemsAsync rounds the quantity to three places and the average cost to four.
        /// </summary>
        public sealed record StockItem(string Uid, string Name, double Qty, double AvgCost, DateTime? LastPurchase = null);

        /// <summary>One fixed asset's row in the year's schedule.</summary>
        public sealed class ScheduleRow
        {
            public int AssetId { get; set; }
            public string Code { get; set; } = "";
            public string Asset { get; set; } = "";
            public string Category { get; set; } = "";
            public string Method { get; set; } = "";
            public double Rate { get; set; }
            public double OpeningCost { get; set; }
            public double Additions { get; set; }
            public double Disposals { get; set; }
            public double ClosingCost { get; set; }
            public double OpeningDep { get; set; }
            public double DepForPeriod { get; set; }
            public double DepOnDisposals { get; set; }
            public double ClosingDep { get; set; }
            public double OpeningBook => Math.Round(OpeningCost - OpeningDep, 2);
            public double ClosingBook => Math.Round(ClosingCost - ClosingDep, 2);
        }

        /// <summary>One item taken from stock for an asset.</summary>
        public sealed class StockLine
        {
            public string Uid { get; set; } = "";
            public string Name { get; set; } = "";
            public double Qty { get; set; }
            public double UnitCost { get; set; }
            /// <summary>
            /// Rounded per line, and a stock asset's cost is the sum of these figures: 3 at
            /// 1250.3333 is 3751.00.
            /// </summary>
            public double Amount => Math.Round(Qty * UnitCost, 2);
        }

        /// <summary>How an asset came into the books, which is exactly one of these.</summary>
        public static class Acquisition
        {
            public const string Paid = "paid";     // bought with cash, on credit or from a loan
            public const string Stock = "stock";   // taken out of the goods in stock
            public const string Opening = "opening"; // already in the books when PelbeVan took over
            public const string Books = "books";   // journalled separately; this app posts nothing
        }

        /// <summary>Marks the stock lines written for an asset taken from stock.</summary>
        public const string FromStockMark = "FixedAsset";

        /// <summary>The ledger credited for a fixed asset taken from stock.</summary>
        public const string StockCapitalisedLedger = "Stock Capitalised to Fixed Assets";

        /// <summary>
        /// The ledger credited when an asset comes in as an Opening balance.
        /// </summary>
        private const string OpeningEquityId = "-10";
    }
}

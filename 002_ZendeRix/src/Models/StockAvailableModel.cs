/*
 * Holds stock figures of one item for a location, variant and batch. Received, issued and held
 * quantities give actual and forecast stock. A unit-of-measure breakdown set by
 * UpdateUomStockLines decides how a location row is displayed. Derived and display members are
 * marked JsonIgnore, so only the stored figures and ids are serialized. ShallowCopy duplicates a
 * row, and Dispose blanks its ids and quantities.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.Models
{
    /// <summary>
    /// One unit-of-measure line of a stock report, holding in, out and actual stock in that unit
    /// plus a conversion text.
    /// </summary>
    public class StockReportUomStockLine
    {
        public bool IsBaseUnit { get; init; }
        public string Unit { get; init; } = string.Empty;
        public double StockIn { get; init; }
        public double StockOut { get; init; }
        public double StockActual { get; init; }
        public string ConversionLabel { get; init; } = string.Empty;
    }

    public partial class StockAvailableModel : IDisposable
    {
        [DefaultValue("")] public string CentralSyncId { get; set; } = string.Empty;  //for Central Database sync
        [DefaultValue("")] public string UID { get; set; } = string.Empty;
        [DefaultValue("")] public string Loc_id { get; set; } = string.Empty;
        [DefaultValue("")] public string CSLocation { get; set; } = string.Empty; //for Central Database sync
        [DefaultValue("")] public string Variant_id { get; set; } = string.Empty;
        [DefaultValue("")] public string CSVariant { get; set; } = string.Empty;//for Central Database sync
        [DefaultValue("")] public string Batch_id { get; set; } = string.Empty;
        public string VName { get; set; } = string.Empty;
        public string VCode { get; set; } = string.Empty;
        [JsonIgnore] public string LocationName => PelbeVanItemHelper.GetLocalLocationName(Loc_id);
        [DefaultValue(0)] public double Stock_in { get; set; } = 0;
        [DefaultValue(0)] public double Stock_out { get; set; } = 0;
        /// <summary>
        /// Actual stock is receipts minus issues. For example, 50 in and 12 out gives 38. The value
        /// goes negative when more has been issued than received.
        /// </summary>
        [JsonIgnore] public double StockActual => Stock_in - Stock_out;
        [DefaultValue(0)] public double Stock_in_hold { get; set; } = 0;
        [DefaultValue(0)] public double Stock_out_hold { get; set; } = 0;
        /// <summary>
        /// Adds pending incoming holds and subtracts pending outgoing ones. For example, 38 actual,
        /// 10 in hold and 5 out hold gives 43.
        /// </summary>
        [JsonIgnore] public double Stock_ForeCast => StockActual + Stock_in_hold - Stock_out_hold;
        
        [JsonIgnore] public IReadOnlyList<StockReportUomStockLine> UomStockLines { get; private set; } =
            Array.Empty<StockReportUomStockLine>();
        [JsonIgnore] public bool ShowLocationBaseUnitOnly { get; private set; }
        [JsonIgnore] public bool ShowLocationSingleAlternateUom { get; private set; }
        [JsonIgnore] public bool ShowLocationUomExpander { get; private set; }
        [JsonIgnore] public StockReportUomStockLine? PrimaryAlternateUomLine { get; private set; }
        [JsonIgnore] public int LocationUomExtraCount { get; private set; }
        /// <summary>
        /// Uses the base unit's name first, then the first line's unit. Returns an empty string
        /// when no lines are set.
        /// </summary>
        [JsonIgnore] public string LocationBaseUnitLabel =>
            UomStockLines.FirstOrDefault(x => x.IsBaseUnit)?.Unit ??
            UomStockLines.FirstOrDefault()?.Unit ??
            string.Empty;
        /// <summary>
        /// The three Show flags come from alternateUomCount, not from the lines, and at most one is
        /// true. A count of 0 shows the base unit only, 1 shows one alternate, and 2 or more shows
        /// an expander. For example, 3 alternates gives LocationUomExtraCount 2. A negative count
        /// sets no flag and 0 extras.
        /// </summary>
        public void UpdateUomStockLines(IReadOnlyList<StockReportUomStockLine> lines, int alternateUomCount)
        {
            // A null list becomes empty, so the label and PrimaryAlternateUomLine still work.
            UomStockLines = lines ?? Array.Empty<StockReportUomStockLine>();
            ShowLocationBaseUnitOnly = alternateUomCount == 0;
            ShowLocationSingleAlternateUom = alternateUomCount == 1;
            ShowLocationUomExpander = alternateUomCount > 1;
            // Null when there are no lines or every line is a base unit.
            PrimaryAlternateUomLine = UomStockLines.FirstOrDefault(x => !x.IsBaseUnit);
            LocationUomExtraCount = Math.Max(0, alternateUomCount - 1);
        }
        /// <summary>
        /// The copy shares the same UomStockLines list instead of getting its own.
        /// </summary>
        public StockAvailableModel ShallowCopy()
        {
            return (StockAvailableModel)this.MemberwiseClone();
        }

        /// <summary>
        /// Resets ids, quantities and variant name and code. CentralSyncId, CSLocation, CSVariant,
        /// mseq, Available, FutreFree, ReOrder and the UOM lines and flags keep their values.
        /// </summary>
        public void Dispose()
        {
            UID = string.Empty;
            Loc_id = string.Empty;
            Variant_id = string.Empty;
            Batch_id = string.Empty;
            Stock_in = 0;
            Stock_out = 0;
            Stock_in_hold = 0;
            Stock_out_hold = 0;
            VName = string.Empty;
            VCode = string.Empty;
        }

        /// <summary>
        /// The branch the stock row belongs to, compared with SettingsModel.order_id when a bill
        /// picks its location; "" for a row of this branch.
        /// </summary>
        public string mseq { get; set; } = string.Empty;

        /// <summary>The stock available of the item (cs/PelbeVanItemHelper.GetItemsAvailable).</summary>
        public double Available { get; set; }

        /// <summary>The stock still free after the pending orders.</summary>
        public double FutreFree { get; set; }

        /// <summary>The item's reorder level the figures were taken with.</summary>
        public double ReOrder { get; set; }
    }
}

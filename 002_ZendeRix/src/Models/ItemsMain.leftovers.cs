using System.Globalization;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            /// <summary>The barcode of the item's single piece, matched by the stock-audit scan; no screen
            /// of this program sets one, so it is empty unless stored with the item.</summary>
            public string? piecebarcode { get; set; }

            /// <summary>The code stamped on the tags of a memberised item, matched by the price scan;
            /// empty unless stored with the item.</summary>
            public string? MemberishCode { get; set; }

            /// <summary>Selling price with the item's VAT and cess added (the price the counter charges).</summary>
            [JsonIgnore]
            public double SellingPriceIncCess =>
                ZendeRixHelper.TaxCalc(SellingPrice, VAT + (moredetails?.moreDetials?.Cess ?? 0), isIndividual: true);

            /// <summary>The last purchase cost with purchase tax.</summary>
            [JsonIgnore]
            public double LastPurchaseCostWithTax => ZendeRixHelper.TaxCalc(LastPurchaseCost, PurchaseTaxPercent, isIndividual: true);

            /// <summary>
            /// Reads the stored last purchase cost (moredetails.LastPurchaseCost of the item's `items`
            /// row) into LastPurchaseCost and moredetails. An item not stored keeps the cost its
            /// details hold.
            /// </summary>
            public async Task LoadLastPurchaseCostAsync()
            {
                double last = moredetails?.LastPurchaseCost ?? 0;
                if (!string.IsNullOrEmpty(uidx) && !IsTempUID)
                {
                    string stored = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COALESCE(CAST(`moredetails`->>'$.LastPurchaseCost' AS DECIMAL(18,6)), 0) FROM `items` WHERE `UID` = @uid LIMIT 1;",
                        new Dictionary<string, object?> { ["@uid"] = uidx });
                    if (double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        last = v;
                }
                LastPurchaseCost = last;
                if (moredetails != null) moredetails.LastPurchaseCost = last;
                OnPropertyChanged(nameof(LastPurchaseCostWithTax));
            }
        }
    }
}

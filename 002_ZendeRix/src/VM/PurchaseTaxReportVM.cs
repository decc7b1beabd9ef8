using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM
{
    /// <summary>
    /// The purchase tax report: the purchased lines of DateFrom..DateTo (and the purchase returns
    /// when IsReturn is set) with their taxable value and tax split (CGST/SGST inside the state,
    /// IGST across states), optionally merged per date or per item (GroupByDate, GroupByItem), and
    /// the totals the screen and the export footer show. Sales tax reporting reads the rows too.
    /// </summary>
    public partial class PurchaseTaxReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>Also list the purchase returns (Type "Return").</summary>
        [ObservableProperty] public partial bool IsReturn { get; set; }
        [ObservableProperty] public partial bool GroupByDate { get; set; }
        [ObservableProperty] public partial bool GroupByItem { get; set; }
        /// <summary>Opens the page's column settings panel.</summary>
        [ObservableProperty] public partial bool IsColumnSettingsOpen { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        /// <summary>The tax is split into CGST/SGST/IGST (GST countries).</summary>
        public bool GstWiseShow => PelbevanPref._govRules?.TaxTypeGSTIN ?? false;
        /// <summary>The tax is a VAT (no GST split).</summary>
        public bool VatWiseShow => !GstWiseShow;

        /// <summary>The purchased lines as loaded.</summary>
        public List<PurchaseTaxReportSingle> PurchaseLines { get; set; } = new();

        /// <summary>The lines as shown: merged per date or per item by the GroupBy flags.</summary>
        public List<PurchaseTaxReportSingle> PurchaseReportList
        {
            get
            {
                if (GroupByDate)
                    return Merge(PurchaseLines.GroupBy(x => x.Date.Date), g => new PurchaseTaxReportSingle { Date = g.Key });
                if (GroupByItem)
                    return Merge(PurchaseLines.GroupBy(x => x.UID), g => new PurchaseTaxReportSingle
                    {
                        UID = g.Key,
                        ItemName = g.First().ItemName,
                        HSNCODE = g.First().HSNCODE,
                        UnitOfMeasurement = g.First().UnitOfMeasurement
                    });
                return PurchaseLines;
            }
        }

        private static List<PurchaseTaxReportSingle> Merge<TKey>(IEnumerable<IGrouping<TKey, PurchaseTaxReportSingle>> groups,
            Func<IGrouping<TKey, PurchaseTaxReportSingle>, PurchaseTaxReportSingle> head)
            => groups.Select(g =>
            {
                var row = head(g);
                row.Type = "Purchase";
                row.IsTaxPurchase = g.Any(x => x.IsTaxPurchase == true);
                row.Quantity = g.Sum(x => x.Quantity);
                row.Free = g.Sum(x => x.Free);
                row.DiscountAmount = g.Sum(x => x.DiscountAmount ?? 0);
                row.Discount = g.Sum(x => x.Discount);
                row.Taxable = g.Sum(x => x.Taxable);
                row.SGST = g.Sum(x => x.SGST);
                row.CGST = g.Sum(x => x.CGST);
                row.IGST = g.Sum(x => x.IGST);
                row.Cessamount = g.Sum(x => x.Cessamount);
                row.FreightCharge = g.Sum(x => x.FreightCharge);
                return row;
            }).ToList();

        private double Round(double v) => Math.Round(v, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        public double TotalQty => Math.Round(PurchaseLines.Sum(x => x.Quantity), 3);
        public double TotalDiscount => Round(PurchaseLines.Sum(x => x.Discount));
        public double TotalTaxable => Round(PurchaseLines.Sum(x => x.Taxable));
        public double TotalCGST => Round(PurchaseLines.Sum(x => x.CGST));
        public double TotalSGST => Round(PurchaseLines.Sum(x => x.SGST));
        public double TotalIGST => Round(PurchaseLines.Sum(x => x.IGST));
        public double TotalGST => Round(PurchaseLines.Sum(x => x.TotalGST));
        public double TotalSubtotal => Round(PurchaseLines.Sum(x => x.SubTotal));
        public double TotalFreightCharge => Round(PurchaseLines.Sum(x => x.FreightCharge));
        public double TotalWithFreight => Round(PurchaseLines.Sum(x => x.TotalWithFreight));

        partial void OnGroupByDateChanged(bool value) => OnPropertyChanged(nameof(PurchaseReportList));
        partial void OnGroupByItemChanged(bool value) => OnPropertyChanged(nameof(PurchaseReportList));

        /// <summary>
        /// Loads the purchase lines of the period (not disabled, not damage or opening stock), and
        /// the returns when IsReturn is set.
        /// </summary>
        public async Task LoadPurchaseTaxReport()
        {
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                var parameters = new Dictionary<string, object?>
                {
                    ["@from"] = DateFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["@to"] = DateTo.ToString("yyyy-MM-dd HH:mm:ss")
                };
                string modes = IsReturn ? "('Purchase','Return','')" : "('Purchase','')";
                string sql = "SELECT i.`Date` AS 'Date', CAST(i.`InvId` AS CHAR) AS 'InvId', i.`InvNo` AS 'InvNo', i.`BillNo` AS 'BillNo', "
                    + "i.`Supplier` AS 'Supplier', i.`Itemname` AS 'ItemName', i.`uid` AS 'UID', COALESCE(s.`GST`,'') AS 'TaxNo', "
                    + "i.`Qty` AS 'Quantity', i.`free` AS 'Free', i.`ItemBuyingPrice` AS 'Price', i.`itemDiscount` AS 'Discount', i.`Tax` AS 'TaxPercent', "
                    + "i.`Cess` AS 'CessPercent', i.`intersate` AS 'Interstate', IF(i.`Mode` = 'Return', 'Return', 'Purchase') AS 'Type', "
                    + "COALESCE(CASE WHEN JSON_VALID(i.`moredetails`) THEN JSON_UNQUOTE(JSON_EXTRACT(i.`moredetails`, '$.Freight')) END, 0) AS 'FreightCharge' "
                    + "FROM `inventory` i LEFT JOIN `supplier` s ON s.`SupplierId` = i.`SupplierId` "
                    + "WHERE i.`Ref` != 'Disable' AND i.`Mode` IN " + modes + " AND i.`Date` BETWEEN @from AND @to "
                    + "ORDER BY i.`Date`, i.`InvId`, i.`slno`;";

                var rows = new List<PurchaseTaxReportSingle>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, PelbeVanDb.ReadRow<PurchaseTaxReportSingle>, parameters: parameters))
                {
                    var item = ItemsModel._itemList.GetItemByUid(row.UID);
                    if (item != null)
                    {
                        row.HSNCODE = item.NameAli ?? "";
                        row.UnitOfMeasurement = item.Quantityin ?? "";
                    }
                    row.Compute();
                    rows.Add(row);
                }
                PurchaseLines = rows;
                OnPropertyChanged(nameof(PurchaseLines));
                OnPropertyChanged(nameof(PurchaseReportList));
                foreach (var name in new[] { nameof(TotalQty), nameof(TotalDiscount), nameof(TotalTaxable), nameof(TotalCGST), nameof(TotalSGST),
                    nameof(TotalIGST), nameof(TotalGST), nameof(TotalSubtotal), nameof(TotalFreightCharge), nameof(TotalWithFreight) })
                    OnPropertyChanged(name);
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Purchase tax report");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// One purchased line (or a merged group of lines) of the purchase tax report. A line is a tax
    /// purchase when it carries tax; Discount is the amount taken off the line (DiscountAmount the
    /// same, nullable for the sales tax sums).
    /// </summary>
    public class PurchaseTaxReportSingle
    {
        public DateTime Date { get; set; }
        public string InvId { get; set; } = "";
        public string InvNo { get; set; } = "";
        public string BillNo { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string UID { get; set; } = "";
        public string HSNCODE { get; set; } = "";
        public string UnitOfMeasurement { get; set; } = "";
        public double Quantity { get; set; }
        /// <summary>The free quantity of the line (not charged).</summary>
        public double Free { get; set; }
        public string TaxNo { get; set; } = "";
        public double Price { get; set; }
        /// <summary>The discount taken off the line (an amount).</summary>
        public double Discount { get; set; }
        public double? DiscountAmount { get; set; }
        public double TaxPercent { get; set; }
        public double CessPercent { get; set; }
        public string Interstate { get; set; } = "";
        public string Type { get; set; } = "Purchase";
        public bool? IsTaxPurchase { get; set; }
        public double Taxable { get; set; }
        public double SGST { get; set; }
        public double CGST { get; set; }
        public double IGST { get; set; }
        public double Cessamount { get; set; }
        public double TotalGST => SGST + CGST + IGST + Cessamount;
        public double SubTotal => Taxable + TotalGST;
        public double FreightCharge { get; set; }
        public double TotalWithFreight => SubTotal + FreightCharge;

        /// <summary>Works the amounts out from quantity, price, the line discount and the tax rates.</summary>
        public void Compute()
        {
            DiscountAmount = Discount;
            Taxable = Price * (Quantity - Free) - Discount;
            double tax = Taxable * TaxPercent / 100;
            // intersate is 0 for a purchase inside the state (CGST + SGST), else across states (IGST).
            string inter0 = (Interstate ?? "").Trim();
            bool inter = inter0.Length > 0 && inter0 != "0";
            IGST = inter ? tax : 0;
            CGST = inter ? 0 : tax / 2;
            SGST = inter ? 0 : tax / 2;
            Cessamount = Taxable * CessPercent / 100;
            IsTaxPurchase = TaxPercent > 0;
        }
    }
}
